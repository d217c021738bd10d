/*
 * Checks SettingsProvider three ways: local settings saved to settings.json and read back as after
 * a restart, cloud settings parsed from JSON text, and batch notifications buffered and filtered
 * by log level. Properties is one shared static object, so each test starts from
 * SettingsProvider.Clear and puts back what it changes.
 */
extern alias app;
using System.IO;
using System.Threading.Tasks;
using app::Daldelia;
using app::Daldelia.MyUtility;
using Xunit;
using SubtitleLanguage = app::Daldelia.Types.SubtitleLanguage;

namespace Daldelia.Tests.App
{
    [Collection("App")]
    public class SettingsTests
    {
        private readonly AppDataFixture _data;

        public SettingsTests(AppDataFixture data)
        {
            _data = data;
        }

        [Fact]
        public async Task LocalSettings_SurviveARestartThroughSettingsJson()
        {
            // Clear drops the settings in memory, so the load below reads settings.json the way a
            // fresh start would.
            SettingsProvider.Clear();
            await SettingsProvider.TryEnsureLocalSettingsLoadedAsync();
            SettingsProvider.Properties.BatchFolders = new[] { "/videos/b", "/videos/A" };
            // The ';' in the value is the separator of list settings such as
            // UserSubtitleLanguages, so the password must not be split on it.
            SettingsProvider.Properties.Password = "pa;ss";
            SettingsProvider.SaveLocalSafe();
            // The file must not hold the password as typed, yet the reload below gives it back
            // unchanged.
            Assert.DoesNotContain("pa;ss", File.ReadAllText(Path.Combine(_data.Folder, "settings.json")));

            SettingsProvider.Clear();
            await SettingsProvider.TryEnsureLocalSettingsLoadedAsync();
            // The folders come back sorted, "/videos/A" before "/videos/b", and not in the order
            // they were saved.
            Assert.Equal(new[] { "/videos/A", "/videos/b" }, SettingsProvider.Properties.BatchFolders);
            Assert.Equal("pa;ss", SettingsProvider.Properties.Password);
        }

        [Fact]
        public void CloudSettings_ParseLanguagesAndFallBackOnABadTimeout()
        {
            SettingsProvider.Clear();
            // Lists are ';'-ended strings; the unknown name "Bogus" is dropped.
            SettingsProvider.LoadCloudSafe("{\"UserSubtitleLanguages\":\"English;Bogus;Slovenian;\",\"LanguagePriority\":\"Slovenian;German;\",\"PluginTimeout-v2\":\"-3\"}");

            Assert.Equal(new[] { SubtitleLanguage.English, SubtitleLanguage.Slovenian }, SettingsProvider.Properties.UserSubtitleLanguages);
            // German is not a user language, so it is dropped from the priority, and English, a
            // user language missing from the priority, is added after Slovenian.
            Assert.Equal(new[] { SubtitleLanguage.Slovenian, SubtitleLanguage.English }, SettingsProvider.Properties.LanguagePriority);
            // -3 is not accepted, so the timeout falls back to 5000, while the valid 1500 set
            // below reads back unchanged.
            Assert.Equal(5000, SettingsProvider.Properties.PluginTimeout);

            SettingsProvider.Properties.PluginTimeout = 1500;
            Assert.Equal(1500, SettingsProvider.Properties.PluginTimeout);
        }

        [Fact]
        public void BatchNotifications_WaitForTheOutputAndShowFromTheLogLevelUp()
        {
            AppEvents.ClearBufferedBatchNotifications();
            var tip = new AppEvents.BatchNotificationArgs("tip", AppEvents.BatchNotificationLevel.Tip, AppEvents.Source.Batch);
            Globals.Instance.Events.OnBatchNotification(tip);
            // Raising the event puts the very same args object in the buffer.
            Assert.Same(tip, Assert.Single(AppEvents.BufferedBatchNotifications));

            // BatchLogLevel is held as a level name: a Tip is hidden at StartStop and shown once
            // the level is Tip.
            SettingsProvider.Properties.BatchLogLevel = "StartStop";
            Assert.False(AppEvents.IsShownInBatchOutput(tip));
            SettingsProvider.Properties.BatchLogLevel = "Tip";
            Assert.True(AppEvents.IsShownInBatchOutput(tip));
            // Empties the shared static buffer so later tests start without this notification.
            AppEvents.ClearBufferedBatchNotifications();
        }
    }
}
