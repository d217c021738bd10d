/*
 * Derives from BaseSubtitleProvider so the tests can call its helpers directly: filter matching,
 * timeout lookup, title and HTML cleanup. ZIP output from ByteFile lists is read back with
 * SharpZipLib.
 */
using System.IO;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Daldelia.Tests.SubtitleProvider
{
    public class BaseSubtitleProviderTests : BaseSubtitleProvider
    {
        [Fact]
        public void DoesMatchFilter_NeedsTheLanguageAndEveryGivenValue()
        {
            var subtitle = new SubtitleInfo { Language = Language.Dutch, Year = 2010, Season = 2, Episode = 5, MediaCount = 1 };
            SearchFilter dutch = new SearchFilterLanguage(Language.Dutch);

            // With two language filters, a match on either one is enough.
            Assert.True(DoesMatchFilter(subtitle, new[] { new SearchFilterLanguage(Language.English), dutch }));
            // A list with no language filter still matches on the year alone.
            Assert.True(DoesMatchFilter(subtitle, new SearchFilter[] { new SearchFilterYear(2010) }));
            Assert.True(DoesMatchFilter(subtitle, new[] { dutch, new SearchFilterYear(2010), new SearchFilterSeason(2), new SearchFilterEpisode(5), new SearchFilterDiscs(1) }));
            // Once the language matches, each other value given must equal the subtitle's own.
            Assert.False(DoesMatchFilter(subtitle, new[] { dutch, new SearchFilterYear(2011) }));
            Assert.False(DoesMatchFilter(subtitle, new[] { dutch, new SearchFilterSeason(1) }));
            Assert.False(DoesMatchFilter(subtitle, new[] { dutch, new SearchFilterEpisode(4) }));
            Assert.False(DoesMatchFilter(subtitle, new[] { dutch, new SearchFilterDiscs(2) }));
            // A SubtitleBasicInfo given no year here fails a year filter.
            Assert.False(DoesMatchFilter(new SubtitleBasicInfo { Language = Language.Dutch }, new[] { dutch, new SearchFilterYear(2010) }));
        }

        [Fact]
        public void Helpers_ReadTheTimeoutAndCleanTitlesAndHtml()
        {
            // GetTimeout reads the SubtitleMaxWait entry among the filters and gives null when
            // there is none.
            Assert.Equal(2500, GetTimeout(new SearchFilter[] { new SearchFilterYear(2010), new SubtitleMaxWait(2500) }));
            Assert.Null(GetTimeout(new SearchFilter[] { new SearchFilterYear(2010) }));
            // The apostrophe, colon and trailing dot go, the underscore becomes a space, runs of
            // spaces shrink to one and the ends are trimmed.
            Assert.Equal("Greys Anatomy Part II", NormalizeTitle(" Grey's Anatomy:  Part_II. "));
            // Tags are stripped, &amp; is decoded and the carriage return removed, while the
            // Chinese text is kept.
            Assert.Equal("简 & 繁", CleanHtml("<span class=\"x\">简</span> &amp; <b>繁</b>\r"));
        }

        [Fact]
        public void ZipCompress_HoldsEveryFile()
        {
            // A file with no bytes still gets its own entry, of size 0.
            byte[] zip = Compression.Zip.Compress(new[] { new ByteFile("a.srt", new byte[] { 1, 2, 3 }), new ByteFile("b.srt", new byte[0]) });

            using (var archive = new ZipFile(new MemoryStream(zip)))
            {
                Assert.Equal(2, archive.Count);
                var data = new MemoryStream();
                archive.GetInputStream(archive.GetEntry("a.srt")).CopyTo(data);
                Assert.Equal(new byte[] { 1, 2, 3 }, data.ToArray());
                Assert.Equal(0, archive.GetEntry("b.srt").Size);
            }
        }
    }
}
