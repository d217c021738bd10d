/*
 * Writes a language pack with German and French texts into a Translations folder next to the
 * program, loads German through TranslationManager, and checks the texts it looks up. Keys missing
 * from the pack, and a language code missing from it, fall back to English texts. The folder is
 * deleted in finally so no later test reads this pack.
 */
extern alias app;
using System.IO;
using app::Daldelia;
using app::Daldelia.MyUtility;
using Xunit;
using SubtitleLanguage = app::Daldelia.Types.SubtitleLanguage;

namespace Daldelia.Tests.App
{
    [Collection("App")]
    public class TranslationTests
    {
        [Fact]
        public void LanguagePack_TranslatesItsKeysAndFallsBackToEnglish()
        {
            // A program outside the local data folder is portable and reads the pack beside itself.
            Assert.True(Globals.IsPortable);
            var folder = Path.Combine(Globals.ApplicationPath, "Translations");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "languagePack.json"),
                "{\"Languages\":[{\"Code\":\"de\",\"Texts\":{\"Common_Language_Unknown\":{\"text\":\"unbekannt\"},\"Multi\":{\"text\":\"a\\nb\"}}}," +
                "{\"Code\":\"fr\",\"Texts\":{\"Common_Language_Unknown\":{\"text\":\"inconnu\"}}}]}");
            try
            {
                var manager = new TranslationManager();
                manager.TrySmartLoadTranslation("de");
                Assert.Equal("unbekannt", manager.GetText(SubtitleLanguage.Unknown));
                // A "\n" in the pack comes back as the platform's Environment.NewLine.
                Assert.Equal("a" + System.Environment.NewLine + "b", manager.GetText("Multi", "x"));
                // German's own name is not in the pack but is still given in German.
                Assert.Equal("Deutsch", manager.GetText(SubtitleLanguage.German));
                // A key this pack lacks gives the English text.
                Assert.Equal("(no release info)", manager.GetTextNoReleaseInfo());

                // "xx" is not in the pack, so the texts go back to English.
                manager.TrySmartLoadTranslation("xx");
                Assert.Equal("unknown", manager.GetText(SubtitleLanguage.Unknown));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
