/*
 * Runs each built-in provider's search and download through three helpers. One creates a provider
 * by name, one searches with filters and fails on any error message, and one opens a downloaded
 * ZIP and looks for a line in a named subtitle file. The Ondertitel test also shows that a
 * download by id works only on an instance that has searched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;
using Xunit;

namespace Daldelia.Tests.SubtitleProvider
{
    /// <summary>
    /// Search and download of each built-in provider against stubs/SubtitleSites, which test.sh starts and
    /// hands to the plug-ins as their web proxy (http_proxy).
    /// </summary>
    [Collection("DefaultWebProxy")]
    public class ProviderSiteTests
    {
        static ISubtitleProvider Provider(string name)
        {
            return PluginManager.CreateInstance(PluginManagerTests.PluginDir, name);
        }

        static SubtitleInfo[] Search(ISubtitleProvider provider, string title, params SearchFilter[] filter)
        {
            string error;
            // Providers report failure through error, so a non-null error fails the test before
            // the results are used.
            SubtitleBasicInfo[] found = provider.Search(title, filter, out error);
            Assert.Null(error);
            // Cast throws if any result is only a SubtitleBasicInfo, so every provider must return
            // full SubtitleInfo items.
            return found.Cast<SubtitleInfo>().ToArray();
        }

        static void AssertZipHolds(byte[] zip, string file, string line)
        {
            // Single fails unless exactly one entry has that file name; StreamReader decodes the
            // text as UTF-8 unless a byte order mark says otherwise.
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            using (var reader = new StreamReader(archive.Entries.Single(e => e.Name == file).Open()))
            {
                Assert.Contains(line, reader.ReadToEnd());
            }
        }

        [Fact]
        public void Ondertitel_FindsDutchMoviesAndDownloadsOnTheSearchingInstance()
        {
            ISubtitleProvider provider = Provider("Ondertitel");
            SubtitleInfo[] found = Search(provider, "Inception", new SearchFilterLanguage(Language.Dutch), new SearchFilterYear(2010));

            Assert.Equal(new[] { "10421", "10388" }, found.Select(s => s.Id));
            // The second result is the two-disc release, so its MediaCount is 2.
            SubtitleInfo twoDiscs = found[1];
            Assert.Equal("Inception", twoDiscs.Title);
            Assert.Equal(new[] { "Inception.2010.DVDRip.XviD-AMIABLE" }, twoDiscs.Releases);
            Assert.Equal(2, twoDiscs.MediaCount);
            Assert.Equal(1877, twoDiscs.Downloads);
            Assert.Equal("tt1375666", twoDiscs.Imdb);
            Assert.Equal(2010, twoDiscs.Year);
            // A title with no match gives an empty array, not null or an error.
            Assert.Empty(Search(provider, "Nothing Like It", new SearchFilterLanguage(Language.Dutch)));

            // A new instance that has not searched gets null for the same id; after the first
            // instance searches again, its download works.
            Assert.Null(Provider("Ondertitel").DownloadById("10388"));
            Search(provider, "Inception", new SearchFilterLanguage(Language.Dutch));
            AssertZipHolds(provider.DownloadById("10388"), "inception.nl.srt", "Een idee.");
        }

        [Fact]
        public void SubSynchro_FindsFrenchByTitleAndYear()
        {
            ISubtitleProvider provider = Provider("SubSynchro");
            // No French Amélie is from 2011, so the year filter leaves nothing; without it two are
            // found, the second from 2001.
            Assert.Empty(Search(provider, "Amélie", new SearchFilterLanguage(Language.French), new SearchFilterYear(2011)));
            SubtitleInfo[] found = Search(provider, "Amélie", new SearchFilterLanguage(Language.French));

            Assert.Equal(new[] { "31877", "31902" }, found.Select(s => s.Id));
            Assert.Equal("Amélie", found[1].Title);
            Assert.Equal(2001, found[1].Year);
            Assert.Equal(new[] { "Amelie.2001.720p.BluRay.x264-CiNEFiLE" }, found[1].Releases);
            AssertZipHolds(provider.DownloadById("31902"), "amelie.fr.srt", "Le 3 septembre 1973");
        }

        [Fact]
        public void Subom_FindsChineseAndJapaneseAndSkipsOtherLanguages()
        {
            ISubtitleProvider provider = Provider("Subom");
            SubtitleInfo[] found = Search(provider, "Spirited Away", new SearchFilterLanguage(Language.Chinese));

            // A Chinese filter still brings back one Chinese and one Japanese entry, in that
            // order.
            Assert.Equal(new[] { Language.Chinese, Language.Japanese }, found.Select(s => s.Language).ToArray());
            // One entry can list several release names.
            Assert.Equal(new[] { "Spirited.Away.2001.DVDRip.XviD", "Spirited.Away.2001.BluRay.720p.x264" }, found[0].Releases);
            Assert.Equal("人人影视", found[0].Publisher);
            Assert.Equal(8803, found[0].Downloads);
            Assert.Equal(new DateTime(2010, 5, 3), found[0].PublishDate);

            // Season and episode filters narrow the series search to exactly one entry.
            SubtitleInfo episode = Search(provider, "Lost", new SearchFilterLanguage(Language.Japanese), new SearchFilterSeason(1), new SearchFilterEpisode(5)).Single();
            Assert.Equal("80211", episode.Id);
            Assert.Equal(1, episode.Season);
            Assert.Equal(5, episode.Episode);
            // The id of the Japanese entry from the first search is used for the download.
            AssertZipHolds(provider.DownloadById(found[1].Id), "spiritedaway.ja.srt", "千尋、千尋");
        }

        [Fact]
        public void SubsComRu_FindsTheWholeTitleAndDownloadsWithTheSessionCookie()
        {
            ISubtitleProvider provider = Provider("SubsComRu");
            SubtitleInfo[] found = Search(provider, "Brother", new SearchFilterLanguage(Language.Russian));

            Assert.Equal(new[] { "188240", "188377" }, found.Select(s => s.Id));
            // Every result carries the full searched title.
            Assert.All(found, s => Assert.Equal("Brother", s.Title));
            Assert.Equal(new DateTime(2009, 11, 3), found[0].PublishDate);
            // The download is made on the instance that did the search.
            AssertZipHolds(provider.DownloadById("188377"), "brother.ru.srt", "В чём сила, брат?");
        }

        [Fact]
        public void TvSubtitles_FollowsShowSeasonAndEpisodePages()
        {
            ISubtitleProvider provider = Provider("TvSubtitles");
            SubtitleInfo[] found = Search(provider, "Lost", new SearchFilterLanguage(Language.English), new SearchFilterSeason(1), new SearchFilterEpisode(5));

            // Searching season 1 episode 5 with an English filter gives an English and a French
            // entry, in that order.
            Assert.Equal(new[] { Language.English, Language.French }, found.Select(s => s.Language).ToArray());
            SubtitleInfo english = found[0];
            Assert.Equal("30155", english.Id);
            Assert.Equal(1, english.Season);
            Assert.Equal(5, english.Episode);
            Assert.Equal(new[] { "HDTV.XviD-LOL" }, english.Releases);
            Assert.Equal(5710, english.Downloads);
            // Rating.Value throws if no rating was read; comparing to three decimals absorbs the
            // float rounding of 4.2.
            Assert.Equal(4.2f, english.Rating.Value, 3);
            Assert.Equal("cpuhunter", english.Publisher);
            Assert.Equal(new DateTime(2004, 10, 21), english.PublishDate);
            AssertZipHolds(provider.DownloadById("30155"), "lost.s01e05.en.srt", "Jack, you have to decide.");
        }

        [Fact]
        public void Undertexter_FindsSwedishByImdbIdInLatin1()
        {
            ISubtitleProvider provider = Provider("Undertexter");
            SubtitleInfo[] found = Search(provider, "Inception", new SearchFilterLanguage(Language.Swedish), new SearchFilterImdb("tt1375666"));

            Assert.Equal(new[] { "20501", "20502" }, found.Select(s => s.Id));
            // The ö in the release name checks that non-ASCII text on the page decodes correctly.
            Assert.Equal(new[] { "Inception.2010.BDRip.XviD-Försök" }, found[0].Releases);
            Assert.Equal(3312, found[0].Downloads);
            // The second result is split over two discs.
            Assert.Equal(2, found[1].MediaCount);

            // A series IMDb id gives one entry for season 1, episode 1.
            SubtitleInfo series = Search(provider, "Mad Men", new SearchFilterLanguage(Language.Swedish), new SearchFilterImdb("tt0804503")).Single();
            Assert.Equal("Mad Men", series.Title);
            Assert.Equal(1, series.Season);
            Assert.Equal(1, series.Episode);
            AssertZipHolds(provider.DownloadById("20501"), "inception.sv.srt", "En idé.");
        }
    }
}
