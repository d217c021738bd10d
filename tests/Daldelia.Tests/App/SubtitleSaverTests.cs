/*
 * Checks how SubtitleSaver names and places the files of a download: next to each part of a
 * multi-disc video, or numbered in the default download folder when there is no video. It also
 * checks the Levenshtein distance helper that compares names such as "Film CD1.avi" and "Film
 * CD2.avi". Saving goes through reflection to the private TrySaveToDisc on the saver's static
 * singleton. Each test writes into its own new folder under the fixture's folder.
 */
extern alias app;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using app::Daldelia.MyUtility;
using app::Daldelia.Types;
using Xunit;

namespace Daldelia.Tests.App
{
    [Collection("App")]
    public class SubtitleSaverTests
    {
        private readonly AppDataFixture _data;

        public SubtitleSaverTests(AppDataFixture data)
        {
            _data = data;
        }

        private static SubtitleDownloaderBase.DownloadCompletedArgs Downloaded(SubtitleLanguage language, params string[] fileNames)
        {
            // A successful completion for one subtitle in the given language, with one one-byte
            // file per name, so the saver has something to write for each.
            return new SubtitleDownloaderBase.DownloadCompletedArgs(null, true, new Subtitle { Language = language }, fileNames,
                fileNames.Select(n => new byte[] { 1 }).ToArray(), Guid.NewGuid(), guiUserSearch: false);
        }

        /// <summary>
        /// SaveToDisc without its fallback warning, which needs the WPF main window that Mono cannot load.
        /// </summary>
        private static SubtitleSaver.SaveInfo[] Save(string videoPath, SubtitleDownloaderBase.DownloadCompletedArgs args)
        {
            // Static and Instance together let one set of flags find both the static _singleton
            // field and the instance method TrySaveToDisc.
            var flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // The field is static, so GetValue takes null; the object it returns is the target of
            // the Invoke below.
            var saver = typeof(SubtitleSaver).GetField("_singleton", flags).GetValue(null);
            return (SubtitleSaver.SaveInfo[])typeof(SubtitleSaver).GetMethod("TrySaveToDisc", flags).Invoke(saver, new object[] { videoPath, args, false });
        }

        private string NewFolder(params string[] files)
        {
            // A new folder for each call keeps the files of one test out of another's folder.
            var folder = Path.Combine(_data.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in files)
                File.WriteAllText(Path.Combine(folder, file), string.Empty);
            return folder;
        }

        [Fact]
        public void MultiDisc_SubtitlesTakeEachPartsNameAndTheLanguageCode()
        {
            var folder = NewFolder("Film CD1.avi", "Film CD2.avi", "Other.avi");
            // The setting is shared static state, so finally puts it back to false for the tests
            // that follow.
            SettingsProvider.Properties.SubtitleNamingAppendLanguageName = true;
            try
            {
                // Given CD1 and two files, the saver pairs the second file with Film CD2.avi and
                // ignores Other.avi; each file takes its part's name plus "pt-br", the code for
                // PortugueseBrazil.
                var saved = Save(Path.Combine(folder, "Film CD1.avi"), Downloaded(SubtitleLanguage.PortugueseBrazil, "x1.srt", "x2.srt"));

                Assert.Equal(new[] { "Film CD1.pt-br.srt", "Film CD2.pt-br.srt" }, saved.Select(s => Path.GetFileName(s.SubtitlePath)));
                Assert.Equal(new[] { "Film CD1.avi", "Film CD2.avi" }, saved.Select(s => Path.GetFileName(s.VideoPath)));
                Assert.All(saved, s => Assert.True(File.Exists(s.SubtitlePath)));
                string found;
                // The lookup for CD2 finds the second saved file, so the saved names are ones the
                // app finds again.
                Assert.True(SubtitleUtil.IsSubtitleAvailable(Path.Combine(folder, "Film CD2.avi"), out found));
                Assert.Equal(saved[1].SubtitlePath, found);
            }
            finally
            {
                SettingsProvider.Properties.SubtitleNamingAppendLanguageName = false;
            }
        }

        [Fact]
        public void RepeatedNamesWithoutAVideo_AreNumberedInTheDownloadFolder()
        {
            SettingsProvider.Properties.DefaultDownloadDir = NewFolder();

            // With no video the files go to DefaultDownloadDir; the two names count as repeated
            // even though they differ in case, and each is numbered while keeping its own case.
            var saved = Save(null, Downloaded(SubtitleLanguage.English, "sub.srt", "SUB.srt"));

            Assert.Equal(new[] { "sub.1.srt", "SUB.2.srt" }, saved.Select(s => Path.GetFileName(s.SubtitlePath)));
            Assert.Equal(SettingsProvider.Properties.DefaultDownloadDir, Path.GetDirectoryName(saved[0].SubtitlePath));
        }

        [Fact]
        public void LevenshteinDistance_CountsEditsBetweenNames()
        {
            // One substitution turns "CD1" into "CD2"; kitten to sitting takes k→s, e→i and an
            // added g, so 3; null counts as empty, so the distance is the 4 letters of "abcd".
            Assert.Equal(1, StringUtil.ComputeLevenshteinDistance("Film CD1.avi", "Film CD2.avi"));
            Assert.Equal(3, StringUtil.ComputeLevenshteinDistance("kitten", "sitting"));
            Assert.Equal(4, StringUtil.ComputeLevenshteinDistance(null, "abcd"));
        }
    }
}
