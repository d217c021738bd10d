/*
 * Runs the app's third-party subtitle search through the built-in provider plugins, checks how the
 * providers' languages map onto the app's own, and checks title suggestions read from the titles
 * cache file. Both search tests share one helper that loads three plugins from a settings string
 * and searches for one film in Dutch and Swedish. The first test checks the order, language and
 * provider of each result, then downloads one result back through its provider. SuggestTitleTests
 * joins the "App" collection, so it shares the AppDataFixture data folder with the other app
 * tests.
 */
extern alias app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using app::Daldelia.MyTypes;
using app::Daldelia.MyUtility;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;
using Daldelia.Tests.SubtitleProvider;
using Xunit;
using SubtitleLanguage = app::Daldelia.Types.SubtitleLanguage;

namespace Daldelia.Tests.App
{
    /// <summary>The search page's third-party search (Plugin) with the built-in providers, against stubs/SubtitleSites.</summary>
    [Collection("DefaultWebProxy")]
    public class ThirdPartySearchTests
    {
        static Task<List<app::Daldelia.Controls.SuperListItem.Data>> Search(CancellationToken token)
        {
            // The test below expects results from Undertexter and Ondertitel only, with
            // Undertexter's first, so the entry marked 0 is not searched and the order in this
            // string sets the order of the results.
            Type[] plugins = PluginManager.GetPlugins(PluginManagerTests.PluginDir, "Subom=0;Undertexter=1;Ondertitel=1;");
            // Builds the filters from the two languages, the year and the IMDb id; the final 30000
            // is the same value passed to SearchAsync below.
            SearchFilter[] filter = Plugin.GetSearchFilter(new[] { SubtitleLanguage.Dutch, SubtitleLanguage.Swedish }, "2010", "", "x", "tt1375666", null, 30000);
            // The context carries a video's release name, which lets a found release be flagged as
            // matching it (found[3] below).
            return Plugin.SearchAsync(plugins, "Inception", filter, new VideoSearchContext("Inception.2010.DVDRip.XviD-AMIABLE.avi"), 30000, token);
        }

        [Fact]
        public async Task FindsInTheSavedOrderAndDownloadsOnTheFindingInstance()
        {
            var found = await Search(CancellationToken.None);

            // Both Swedish results come before both Dutch ones, which follows the plugin order and
            // not the order the languages were given in.
            Assert.Equal(new[] { "20501", "20502", "10421", "10388" }, found.Select(d => d.Subtitle.ExternalId));
            Assert.Equal(new[] { "Swedish", "Swedish", "Dutch", "Dutch" }, found.Select(d => d.Subtitle.Language.ToString()));
            Assert.Equal(new[] { "Undertexter", "Undertexter", "Ondertitel", "Ondertitel" }, found.Select(d => d.SubtitleProvider.GetType().Name));
            Assert.True(found[3].Releases.Single().FlagReleaseMatch);
            Assert.Equal(2, found[3].Subtitle.NumberOfDiscs);

            Plugin.DownloadResult result;
            // Downloads through the provider object kept on the found item, which is the instance
            // that made the find, not a new one.
            byte[] zip = Plugin.DownloadSubtitleById(SubtitleDownloaderBase.Action.Download, found[3].SubtitleProvider, found[3].Subtitle, out result);
            Assert.Equal(Plugin.DownloadResult.Success, result);
            Assert.NotEmpty(zip);
        }

        [Fact]
        public async Task ACanceledSearchAddsNothing()
        {
            var canceled = new CancellationTokenSource();
            // Canceled before the search starts: the awaited search must finish with an empty list
            // rather than throw.
            canceled.Cancel();

            Assert.Empty(await Search(canceled.Token));
        }
    }

    public class ProviderLanguageTests
    {
        [Fact]
        public void EachLanguageGoesToTheProvidersOneOfItsName()
        {
            // Every app language must survive a round trip through the provider's Language, so the
            // two enums must change together.
            foreach (SubtitleLanguage language in Enum.GetValues(typeof(SubtitleLanguage)))
                Assert.Equal(language, Plugin.ToSubtitleLanguage(Plugin.ToProviderLanguage(language)));
            Assert.Equal(Language.PortugueseBrazil, Plugin.ToProviderLanguage(SubtitleLanguage.PortugueseBrazil));
            Assert.Equal(SubtitleLanguage.Unknown, Plugin.ToSubtitleLanguage(Language.Invalid));
            // Both Invalid and an arbitrary cast value map to Unknown instead of throwing.
            Assert.Equal(SubtitleLanguage.Unknown, Plugin.ToSubtitleLanguage((Language)99));
        }
    }

    [Collection("App")]
    public class SuggestTitleTests
    {
        private readonly AppDataFixture _data;

        public SuggestTitleTests(AppDataFixture data)
        {
            _data = data;
        }

        [Fact]
        public void SuggestsTitlesWithWordsStartingAsTyped_ShortestFirst()
        {
            Directory.CreateDirectory(Path.Combine(_data.Folder, "App"));
            // One title per line; the quoted title is matched without its quotes.
            File.WriteAllLines(Path.Combine(_data.Folder, "App", "Daldelia.TitlesCache.dat"),
                new[] { "\"The Alien Legacy\"", "Sandalien", "Aliens vs. Predator", "Alien", "Amélie", "Predator" });
            var suggest = new SuggestTitle();
            List<string> titles = null;
            // The handler keeps only the last list sent, and the asserts read it straight after
            // each Search, so the event has been raised by the time Search returns.
            suggest.SuggestedTitles += (sender, found) => titles = found.ToList();

            // Only titles with a word starting "alien" match, shortest first: Alien (5 chars), The
            // Alien Legacy (16), Aliens vs. Predator (19); Sandalien is left out because "alien"
            // sits inside that word.
            suggest.Search("alien");
            Assert.Equal(new[] { "Alien", "The Alien Legacy", "Aliens vs. Predator" }, titles);
            // Every typed word must start some word of the title, so only one title has both
            // "alien" and "pred".
            suggest.Search("alien pred");
            Assert.Equal(new[] { "Aliens vs. Predator" }, titles);
            // Accents are ignored: "amelie" finds "Amélie".
            suggest.Search("amelie");
            Assert.Equal(new[] { "Amélie" }, titles);
            // Two letters are too few to search, and the event still sends an empty list rather
            // than keeping the last one.
            suggest.Search("al");
            Assert.Empty(titles);
        }
    }
}
