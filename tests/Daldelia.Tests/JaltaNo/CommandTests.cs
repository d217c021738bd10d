/*
 * Runs JaltaNo's commands end to end: batch and downloadbatch, download, detect, watch,
 * CalculateHash, info, the login failures, and the IJaltaNo interface that an embedding host
 * loads. Most tests copy sample videos into a new folder with JaltaNoRunner.Videos, run
 * JaltaNo.exe as a separate process through JaltaNoRunner.Run, and then check the exit code, the
 * console text and the subtitle files written. Login and BigMovie are shared with
 * DownloadRuleTests, and Files lists what a run added to a folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Daldelia.Lib.Interfaces;
using Daldelia.Tests.Lib;
using Utility.Video;
using Xunit;

namespace Daldelia.Tests.JaltaNo
{
    /// <summary>
    /// Each JaltaNo command against the DaldeliaServer stand-in and its sample data.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Starts with a space so it can be appended straight to a command line.
        /// </summary>
        internal const string Login = " /username:alice /password:secret";
        internal const string BigMovie = "The.Big.Movie.2009.DVDRip.avi";

        internal static string[] Files(string folder)
        {
            // Leaves out the video copies and sorts the rest, so a test can compare the folder
            // with one fixed array.
            return Directory.GetFiles(folder).Select(Path.GetFileName).Where(f => !f.EndsWith(".avi")).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void Batch_WritesSubtitlesBesideTheVideosAndSkipsThemNextTime()
        {
            var folder = JaltaNoRunner.Videos(BigMovie, "Another.Film.2011.avi");

            // The quotes keep the ';'-separated pattern list as a single argument, and "en+sl"
            // asks for two languages.
            var result = JaltaNoRunner.Run("batch " + folder + " \"*.avi;*.mkv\" en+sl /-smartDownload" + Login);

            // The exit code is the number of subtitle files written, here 4: English and two
            // Slovenian discs for The Big Movie plus English for Another.Film (downloads below
            // give 1 for one file, DownloadRuleTests 2 for two).
            Assert.Equal(4, result.ExitCode);
            // With two languages asked for, every name gets its language code, and the disc number
            // comes before the code.
            Assert.Equal(new[] { "Another.Film.2011.en.srt", "The.Big.Movie.2009.DVDRip.1.sl.sub", "The.Big.Movie.2009.DVDRip.2.sl.sub", "The.Big.Movie.2009.DVDRip.en.srt" }, Files(folder));
            Assert.Contains("English A.", File.ReadAllText(Path.Combine(folder, "The.Big.Movie.2009.DVDRip.en.srt")));
            Assert.Contains("Some of downloaded subtitles were not linked", result.Output);

            // Both videos now have subtitles, so this run writes nothing, exits 0 and logs one
            // skip line per video.
            result = JaltaNoRunner.Run("downloadbatch " + folder + " *.avi en+sl" + Login);
            Assert.Equal(0, result.ExitCode);
            Assert.Equal(2, result.Output.Split('\n').Count(l => l.Contains("Skipping subtitle download because subtitle(s) already exist")));
        }

        [Fact]
        public void Download_FindsAnEpisodeByHashOrByItsTitleSeasonAndEpisode()
        {
            var folder = JaltaNoRunner.Videos("Show.Name.S01E02.HDTV.avi", "Show.Name.S01E03.HDTV.avi");

            // This episode is found by its hash; with one language and no switch, the name has no
            // language code.
            var result = JaltaNoRunner.Run("download " + Path.Combine(folder, "Show.Name.S01E02.HDTV.avi") + " en /-smartDownload" + Login);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Show Name S01E02, English.", File.ReadAllText(Path.Combine(folder, "Show.Name.S01E02.HDTV.srt")));

            // This episode is found by title, season and episode instead;
            // /alwaysAppendLanguageCode adds ".en" even though only one language was asked for.
            result = JaltaNoRunner.Run("download " + Path.Combine(folder, "Show.Name.S01E03.HDTV.avi") + " en /alwaysAppendLanguageCode /-smartDownload" + Login);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Found by title, season and episode.", File.ReadAllText(Path.Combine(folder, "Show.Name.S01E03.HDTV.en.srt")));
        }

        [Fact]
        public void Detect_PrintsTheImdbIdOrTitleOfLinkedVideosOnly()
        {
            // detect only reads, so it runs on the sample videos where they are, without copies.
            var videos = System.Environment.GetEnvironmentVariable("DALDELIA_VIDEOS");

            Assert.Equal("tt0000101", JaltaNoRunner.Run("detect IMDb " + Path.Combine(videos, BigMovie)).Output.Trim());
            Assert.Equal("Show Name (2005), S01E02", JaltaNoRunner.Run("detect title " + Path.Combine(videos, "Show.Name.S01E02.HDTV.avi")).Output.Trim());
            // "title" and "Title" both work, so the mode word is matched without regard to case.
            var result = JaltaNoRunner.Run("detect Title " + Path.Combine(videos, "Show.Name.S01E03.HDTV.avi"));
            Assert.Equal("File is not linked (please use Daldelia)", result.Output.Trim());
            // An unlinked video is not an error: the message goes to output and the exit code
            // stays 0.
            Assert.Equal(0, result.ExitCode);
        }

        [Fact]
        public void Watch_DownloadsForVideosMovedOrRenamedInUntilEnter()
        {
            const string episodeName = "Show.Name.S01E02.HDTV.avi";
            var source = JaltaNoRunner.Videos(BigMovie, episodeName);
            var folder = JaltaNoRunner.Videos();
            var video = Path.Combine(folder, BigMovie);
            var subtitle = Path.Combine(folder, "The.Big.Movie.2009.DVDRip.srt");
            var episode = Path.Combine(folder, episodeName);
            var episodeSubtitle = Path.ChangeExtension(episode, ".srt");

            // watch runs until ENTER; Run calls this action first and sends ENTER once it returns.
            var result = JaltaNoRunner.Run("watch " + folder + " *.avi en" + Login, () =>
            {
                // Gives the watcher time to start before any file shows up.
                Thread.Sleep(2000);
                // Moved in whole (a copy could be read half-written), afresh on a second run.
                File.Delete(video);
                File.Delete(subtitle);
                File.Delete(episode);
                File.Delete(episodeSubtitle);
                // The copy is made in the source folder, outside the watched one, so the watcher
                // sees only the rename.
                File.Copy(Path.Combine(source, BigMovie), Path.Combine(source, "staged"), true);
                File.Move(Path.Combine(source, "staged"), video);
                // A download that ends by renaming its temporary file in the watched folder.
                File.Copy(Path.Combine(source, episodeName), episode + ".part", true);
                File.Move(episode + ".part", episode);
                // Polls up to 100 times at 200 ms, about 20 s, for both subtitles; if they never
                // appear, ReadAllText below throws.
                for (int i = 0; i < 100 && !(File.Exists(subtitle) && File.Exists(episodeSubtitle)); i++)
                    Thread.Sleep(200);
                // A short margin after both files exist before ENTER stops the watcher.
                Thread.Sleep(500);
            });

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Monitoring files in:", result.Output);
            Assert.Contains("English A.", File.ReadAllText(subtitle));
            Assert.Contains("Show Name S01E02, English.", File.ReadAllText(episodeSubtitle));
        }

        [Fact]
        public void CalculateHash_PrintsTheVideoHash()
        {
            // A file one byte over 5 MiB; the printed hash must equal what Checksum.Compute gives
            // for the same file.
            var video = ChecksumTests.MakeFile(5 * 1024 * 1024 + 1, 9);

            var result = JaltaNoRunner.Run("CalculateHash \"" + video + "\"");
            // The assert message shows stderr when the run fails.
            Assert.True(result.ExitCode == 0, result.Error);
            Assert.Equal(Checksum.Compute(video), result.Output.Trim());
        }

        [Fact]
        public void Info_PrintsTheVersion()
        {
            Assert.Equal("JaltaNo 1.0.0", JaltaNoRunner.Run("info /version").Output.Trim());
        }

        [Fact]
        public void BatchAndWatch_StopWithoutUsernameOrOnAWrongPassword()
        {
            var folder = JaltaNoRunner.Videos(BigMovie);

            var result = JaltaNoRunner.Run("batch " + folder + " *.avi en /username:alice /password:wrong");
            // An exit code of -1 reads as 255, since only the low eight bits of the exit code
            // reach the parent process.
            Assert.Equal(255, result.ExitCode);
            Assert.Equal("Error occured. Login failed: Wrong username or password", result.Error.Trim());

            result = JaltaNoRunner.Run("batch " + folder + " *.avi en");
            Assert.Equal(255, result.ExitCode);
            Assert.Equal("Error occured. Missing parameter: username", result.Error.Trim());
            // The run stops before any download, so the folder has no subtitles.
            Assert.Empty(Files(folder));

            result = JaltaNoRunner.Run("watch " + folder + " \"*.avi\" en /-recursive");
            // watch gives the same message without the "Error occured." prefix.
            Assert.Equal("Missing parameter: username", result.Error.Trim());
        }

        [Fact]
        public void IJaltaNo_DownloadsForAnEmbeddingHostOnItsSession()
        {
            // An embedding host loads JaltaNo's IJaltaNo and points Daldelia.Lib's service setting at its server.
            var settings = (ApplicationSettingsBase)typeof(Daldelia.Lib.DaldeliaSoap).Assembly.GetType("Daldelia.Lib.Properties.Settings").GetProperty("Default").GetValue(null);
            // Set before the login below, so that the session is made against the server that the
            // runs above use.
            settings["Daldelia_Lib_SubtitlesAPI_SubtitlesAPI2"] = Environment.GetEnvironmentVariable("DALDELIA_SERVER_URL");
            // The true argument lets Activator use a non-public constructor of Program.
            var jaltaNo = (IJaltaNo)Activator.CreateInstance(Assembly.LoadFrom(JaltaNoRunner.Exe).GetType("JaltaNo.Program"), true);
            var folder = JaltaNoRunner.Videos(BigMovie);
            var session = Daldelia.Lib.Session.Util.LogIn("alice", "secret");

            var log = new StringBuilder();
            // Download returns the number of files written and sends its log lines through the
            // callback.
            var written = jaltaNo.Download(session, Path.Combine(folder, BigMovie), new[] { "en" }, Encoding.UTF8, (sender, message) => log.AppendLine(message));

            Assert.Equal(1, written);
            Assert.Contains("English A.", File.ReadAllText(Path.Combine(folder, "The.Big.Movie.2009.DVDRip.en.srt")));
            Assert.NotEqual(0, log.Length);
            Daldelia.Lib.Session.Util.LogOut(session);
        }
    }
}
