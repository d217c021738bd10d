/*
 * Runs JaltaNo's download command on one sample video at a time with different switches and checks
 * which subtitle it picks and how it writes it. Every run goes through Download, which copies the
 * video into a new folder, adds the login and /-smartDownload, and hands back the folder to read.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Daldelia.Tests.JaltaNo
{
    /// <summary>
    /// The choices JaltaNo makes among the sample subtitles of The Big Movie: English A is linked
    /// and best rated, B most downloaded, C least reported, D newest; Slovenian is linked, two discs.
    /// </summary>
    public class DownloadRuleTests
    {
        private const string Login = CommandTests.Login + " /-smartDownload";

        private static JaltaNoRunner.Result Download(string video, string switches, out string folder)
        {
            folder = JaltaNoRunner.Videos(video);
            return JaltaNoRunner.Run("download " + Path.Combine(folder, video) + " " + switches + Login);
        }

        [Theory]
        [InlineData("MaxDownloads", false, "English B.")]
        [InlineData("MaxRate", false, "English A.")]
        [InlineData("MinReports", false, "English C.")]
        [InlineData("Newest", false, "English D.")]
        [InlineData("MaxDownloads", true, "English A.")]
        public void Priority_PicksOneSubtitleAndLinkedOnesFirst(string priority, bool linkedFirst, string expected)
        {
            string folder;
            // The bool goes into the switch as "True" or "False"; with the linked rule on,
            // MaxDownloads gives the linked English A instead of the most downloaded English B.
            Download(CommandTests.BigMovie, "en /priority:" + priority + " /linkedSubtitlesHavePriority:" + linkedFirst, out folder);

            // One language, so the name has no language code.
            Assert.Contains(expected, File.ReadAllText(Path.Combine(folder, "The.Big.Movie.2009.DVDRip.srt")));
        }

        [Fact]
        public void ReduceLanguageDownloads_KeepsTheFirstLanguageFound()
        {
            string folder;
            // No German exists and Slovenian is found before English, so only the two Slovenian
            // discs are written and the exit code is their count, 2.
            var result = Download(CommandTests.BigMovie, "de+sl+en /reduceLanguageDownloads", out folder);

            Assert.Equal(2, result.ExitCode);
            Assert.Equal(new[] { "The.Big.Movie.2009.DVDRip.1.sl.sub", "The.Big.Movie.2009.DVDRip.2.sl.sub" }, CommandTests.Files(folder));
        }

        [Fact]
        public void DownloadOnlyLinked_LeavesUnlinkedSubtitles()
        {
            string folder;
            // Another.Film's English subtitle is not linked, so nothing is written and the exit
            // code is 0.
            var result = Download("Another.Film.2011.avi", "en /downloadOnlyLinked", out folder);

            Assert.Equal(0, result.ExitCode);
            Assert.Empty(CommandTests.Files(folder));
        }

        [Fact]
        public void Encoding_AsksTheSubtitleInThatCodePage()
        {
            string folder;
            Download(CommandTests.BigMovie, "sl /encoding:windows-1250", out folder);

            // Comparing bytes checks the encoding itself: the text must arrive in code page 1250,
            // not only read the same.
            var expected = Encoding.GetEncoding(1250).GetBytes("{25}{100}Veliki film, drugi disk.|Žalost in čas.\n");
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(folder, "The.Big.Movie.2009.DVDRip.2.sub")));
        }

        [Fact]
        public void QuotaReached_EndsTheRunWithMinusOne()
        {
            var result = JaltaNoRunner.Run("batch " + JaltaNoRunner.Videos(CommandTests.BigMovie) + " *.avi en /username:quota /password:quota");

            // -1 read back as 255.
            Assert.Equal(255, result.ExitCode);
            Assert.Contains("quota was reached", result.Error);
        }
    }
}
