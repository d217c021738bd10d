/*
 * Calls JaltaNo's private static DetectTitleSeasonEpisode by reflection and checks, for sample
 * paths, whether it found a season and episode, together with the title, season and episode it
 * gives back through its out parameters.
 */
using System.Reflection;
using Xunit;

namespace Daldelia.Tests.JaltaNo
{
    public class TitleDetectionTests
    {
        private static object[] Detect(string path)
        {
            var method = Assembly.Load("JaltaNo").GetType("JaltaNo.Program").GetMethod("DetectTitleSeasonEpisode", BindingFlags.Static | BindingFlags.NonPublic);
            // After Invoke the array holds the out values at indexes 1 to 3; index 0 is the path.
            var args = new object[] { path, null, null, null };
            var found = (bool)method.Invoke(null, args);
            return new object[] { found, args[1], args[2], args[3] };
        }

        /// <summary>
        /// A name with no season and episode right after the title gives false but still a title,
        /// and a title cut before the year keeps its trailing space.
        /// </summary>
        [Theory]
        [InlineData("/v/The.Office.S02E05.HDTV.XviD.avi", true, "The Office", (byte)2, 5)]
        [InlineData("/v/Lost_1x02_[FUM].mkv", true, "Lost", (byte)1, 2)]
        [InlineData("/v/Show.Name.HDTV.S01E01.avi", false, "Show Name", null, null)]
        [InlineData("/v/The.Big.Movie.2009.DVDRip.XviD.avi", false, "The Big Movie ", null, null)]
        public void NamesGiveTitleSeasonAndEpisode(string path, bool found, string title, byte? season, int? episode)
        {
            Assert.Equal(new object[] { found, title, season, episode }, Detect(path));
        }
    }
}
