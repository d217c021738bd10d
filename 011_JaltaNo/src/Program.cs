/*
 * Command-line client that finds and downloads subtitles for video files through the referenced
 * subtitle library, with NConsoler routing the arguments from Main to one static [Action] method.
 * Batch, DownloadBatch, Download and the instance IJaltaNo.Download all funnel into
 * DownloadBatchInternal. That method logs in or reuses a session, lists the files and skips videos
 * that already have subtitles or were searched recently. It then searches by video checksum,
 * optionally with a title, season and episode guessed from the file name, filters the results and
 * writes the subtitle files. Watch stores its options in static fields and attaches
 * FileSystemWatchers whose handlers call FileHandler, which waits until a file is readable and
 * retries hourly under a lock. Search history is loaded per run by SearchHistory and written back
 * in DownloadBatchInternal's finally block, while WriteLog filters messages by level and routes
 * them to a handler, the console or a file.
 */
using System;
using System.Linq;
using Daldelia.Lib;
using System.IO;
using System.Globalization;
using Daldelia.Lib.SubtitlesAPI;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace JaltaNo
{
    /// <summary>
    /// Implements the library's IJaltaNo interface through the instance Download method; every
    /// other member is static, so all fields below are shared by console actions, watcher threads
    /// and interface callers alike.
    /// </summary>
    class Program : Daldelia.Lib.Interfaces.IJaltaNo
    {
        #region Constants
        /// <summary>
        /// Matches season and episode written as '2x05': digits, one x, digits, ending on a word
        /// boundary. The lazy groups still grow up to the boundary, and a lone 'x' word gives empty
        /// groups, which the parser rejects.
        /// </summary>
        internal const string SEASON_EPISODE_PATTERN_1 = @"\b(?<season>[0-9]*?)[xX]{1,1}(?<episode>[0-9]*?)\b";
        /// <summary>
        /// Matches the 'S02E05' form, with S and E in either case; the captured digits go through
        /// the same parser as pattern 1.
        /// </summary>
        internal const string SEASON_EPISODE_PATTERN_2 = @"\b[sS]{1,1}(?<season>[0-9]*?)[eE]{1,1}(?<episode>[0-9]*?)\b";
        #endregion

        #region Enums
        enum Status
        {
            Waiting,
            InProgress,
            Success,
            Failure,
            SubtitleNotFound,
            Skipped,
            Unknown
        }

        /// <summary>
        /// The numeric values set the order WriteLog filters on. A message is written only when its
        /// value is at least that of _applicationLogLevel, so with Info (50) Debug (25) is dropped
        /// while Tip, Download, Warning and Error pass. Names must match the logLevel argument
        /// exactly, because Enum.Parse is called case-sensitively.
        /// </summary>
        enum LogLevel : short
        {
            Debug = 25,
            Info = 50,
            Tip = 55,
            Download = 60,
            Warning = 75,
            Error = 100
        }
        #endregion

        #region Member variables
        /// <summary>
        /// Threshold replaced at the start of every DownloadBatchInternal call from its logLevel
        /// argument; Info until the first call.
        /// </summary>
        static LogLevel _applicationLogLevel = LogLevel.Info;
        /// <summary>
        /// Created at the start of each DownloadBatchInternal call when null, then disposed and
        /// nulled in its finally block, so every run reads the history file once and writes it back
        /// once.
        /// </summary>
        static SearchHistory _searchHistory = null;
        /// <summary>
        /// The _arg fields hold the options passed to Watch, because the watcher event handlers
        /// have fixed signatures and read them from here when they call DownloadBatchInternal.
        /// </summary>
        static string _argPriority;
        static string[] _argLanguages;
        static string _argUsername;
        static string _argPassword;
        static bool _argAlwaysAppendLanguageCode;
        static string _argEncoding;
        static bool _argSmartDownload;
        static string _argLogPath;
        static string _argLogLevel;
        static bool _argReduceLanguageDownloads;
        static bool _argLinkedSubtitlesHavePriority;
        static bool _argGuessTitle;
        /// <summary>
        /// Directories whose direct files FileHandler ignores; built once by Watch, including a
        /// snapshot of existing subdirectories when watching recursively.
        /// </summary>
        static List<DirectoryInfo> _ignoreDirectories;
        /// <summary>
        /// Set by the interface Download method and never cleared, so every later WriteLog call in
        /// the process also forwards to it.
        /// </summary>
        static Daldelia.Lib.Types.EventHandler.WriteLogHandler _writeLogHandler;
        static bool? _isRunningOnMono = null;
        /// <summary>
        /// Lets only one watcher thread at a time run DownloadBatchInternal, which would otherwise
        /// have several threads creating, using and disposing the same static _searchHistory.
        /// </summary>
        static readonly object _watchLock = new object();
        #endregion

        #region Properties
        /// <summary>
        /// Detects Mono by whether the Mono.Runtime type can be resolved; the lookup runs on first
        /// read and the answer is cached in _isRunningOnMono.
        /// </summary>
        internal static bool IsRunningOnMono
        {
            get
            {
                if (_isRunningOnMono == null)
                    _isRunningOnMono = (Type.GetType("Mono.Runtime") != null);
                return _isRunningOnMono.Value;
            }
        }
        #endregion

        #region Console support
        /// <summary>
        /// Console action that scans a directory for the ';'-separated fileType patterns and
        /// downloads subtitles for each match; the process exit code becomes the number of subtitle
        /// files written, or -1 on a fatal error.
        /// </summary>
        [NConsoler.Action("automatically download subtitle(s) for multiple video files (same as DownloadBatch)")]
        public static void Batch(
            [NConsoler.Required(Description = "Input directory")] string directory,
            [NConsoler.Required(Description = "File type filter")] string fileType, 
            [NConsoler.Required(Description = "Subtitle languages")] string[] languages,
            [NConsoler.Optional(true, Description = "Scan recursive")] bool recursive,
            [NConsoler.Optional("", Description = "MaxDownloads|MaxRate|MinReports|Newest")] string priority,
            [NConsoler.Optional("", Description = "Daldelia username for login.")] string username,
            [NConsoler.Optional("", Description = "Daldelia password for login")] string password,
            [NConsoler.Optional(false, Description = "When searching subtitles for single language, language code is by default not appended.")] bool alwaysAppendLanguageCode,
            [NConsoler.Optional("", Description = "Subtitle encoding (utf-8, iso-8859-2, ... See also http://msdn.microsoft.com/en-us/library/system.text.encoding.aspx)")] string encoding,
            [NConsoler.Optional(true, Description = "Skip movies which already have downloaded subtitles.")] bool smartDownload,
            [NConsoler.Optional("", Description = "Logs information to file.")] string logPath,
            [NConsoler.Optional("", Description = "Log level (Debug | Info | Tip | Download | Warning | Error)")] string logLevel,
            [NConsoler.Optional(false, Description = "Looks into 'languages' parameter and downloads only one language.")] bool reduceLanguageDownloads,
            [NConsoler.Optional(true, Description = "Do linked subtitles have priority when search returns linked and unlinked subtitles.")] bool linkedSubtitlesHavePriority,
            [NConsoler.Optional(false, Description = "Does application need user input to exit.")] bool waitForExit,
            [NConsoler.Optional(true, Description = "Does application skip video files which were recently searched.")] bool skipRecentlySearched,
            [NConsoler.Optional(false, Description = "Does application download only linked subtitles.")] bool downloadOnlyLinked)
        {
            // The literal true in position sixteen is guessTitle, so batch runs always guess
            // title, season and episode from the file names; the following null is filePath, which
            // makes DownloadBatchInternal enumerate the directory.
            Environment.ExitCode = DownloadBatchInternal(
                directory,
                fileType,
                languages,
                recursive,
                priority,
                username,
                password,
                alwaysAppendLanguageCode,
                encoding,
                smartDownload,
                logPath,
                logLevel,
                reduceLanguageDownloads,
                linkedSubtitlesHavePriority,
                waitForExit,
                true,
                null,
                skipRecentlySearched,
                downloadOnlyLinked);
        }

        /// <summary>
        /// Same parameters, defaults and forwarding as Batch, exposed under a second action name.
        /// </summary>
        [NConsoler.Action("automatically download subtitle(s) for multiple video files (same as Batch)")]
        public static void DownloadBatch(
            [NConsoler.Required(Description = "Input directory")] string directory,
            [NConsoler.Required(Description = "File type filter")] string fileType,
            [NConsoler.Required(Description = "Subtitle languages")] string[] languages,
            [NConsoler.Optional(true, Description = "Scan recursive")] bool recursive,
            [NConsoler.Optional("", Description = "MaxDownloads|MaxRate|MinReports|Newest")] string priority,
            [NConsoler.Optional("", Description = "Daldelia username for login.")] string username,
            [NConsoler.Optional("", Description = "Daldelia password for login")] string password,
            [NConsoler.Optional(false, Description = "When searching subtitles for single language, language code is by default not appended.")] bool alwaysAppendLanguageCode,
            [NConsoler.Optional("", Description = "Subtitle encoding (utf-8, iso-8859-2, ... See also http://msdn.microsoft.com/en-us/library/system.text.encoding.aspx)")] string encoding,
            [NConsoler.Optional(true, Description = "Skip movies which already have downloaded subtitles.")] bool smartDownload,
            [NConsoler.Optional("", Description = "Logs information to file.")] string logPath,
            [NConsoler.Optional("", Description = "Log level (Debug | Info | Tip | Download | Warning | Error)")] string logLevel,
            [NConsoler.Optional(false, Description = "Looks into 'languages' parameter and downloads only one language.")] bool reduceLanguageDownloads,
            [NConsoler.Optional(true, Description = "Do linked subtitles have priority when search returns linked and unlinked subtitles.")] bool linkedSubtitlesHavePriority,
            [NConsoler.Optional(false, Description = "Does application need user input to exit.")] bool waitForExit,
            [NConsoler.Optional(true, Description = "Does application skip video files which were recently searched.")] bool skipRecentlySearched,
            [NConsoler.Optional(false, Description = "Does application download only linked subtitles.")] bool downloadOnlyLinked)
        {            
            // Identical argument mapping to Batch, including guessTitle forced to true and no
            // single file path.
            Environment.ExitCode = DownloadBatchInternal(
                directory,
                fileType,
                languages,
                recursive,
                priority,
                username,
                password,
                alwaysAppendLanguageCode,
                encoding,
                smartDownload,
                logPath,
                logLevel,
                reduceLanguageDownloads,
                linkedSubtitlesHavePriority,
                waitForExit,
                true,
                null,
                skipRecentlySearched,
                downloadOnlyLinked);
        }

        /// <summary>
        /// Console action for one video: its path is forwarded as filePath, which replaces
        /// directory scanning in DownloadBatchInternal.
        /// </summary>
        [NConsoler.Action("automatically download subtitle(s)")]
        public static void Download(
            [NConsoler.Required(Description = "Input directory")] string file,
            [NConsoler.Required(Description = "Subtitle languages")] string[] languages,
            [NConsoler.Optional("", Description = "MaxDownloads|MaxRate|MinReports|Newest")] string priority,
            [NConsoler.Optional("", Description = "Daldelia username for login.")] string username,
            [NConsoler.Optional("", Description = "Daldelia password for login")] string password,
            [NConsoler.Optional(false, Description = "When searching subtitles for single language, language code is by default not appended.")] bool alwaysAppendLanguageCode,
            [NConsoler.Optional("", Description = "Subtitle encoding (utf-8, iso-8859-2, ... See also http://msdn.microsoft.com/en-us/library/system.text.encoding.aspx)")] string encoding,
            [NConsoler.Optional(true, Description = "Skip movies which already have downloaded subtitles.")] bool smartDownload,
            [NConsoler.Optional("", Description = "Logs information to file.")] string logPath,
            [NConsoler.Optional("", Description = "Log level (Debug | Info | Tip | Download | Warning | Error)")] string logLevel,
            [NConsoler.Optional(false, Description = "Looks into 'languages' parameter and downloads only one language.")] bool reduceLanguageDownloads,
            [NConsoler.Optional(true, Description = "Do linked subtitles have priority when search returns linked and unlinked subtitles.")] bool linkedSubtitlesHavePriority,
            [NConsoler.Optional(false, Description = "Does application need user input to exit.")] bool waitForExit,
            [NConsoler.Optional(true, Description = "Does application skip video files which were recently searched.")] bool skipRecentlySearched,
            [NConsoler.Optional(false, Description = "Does application download only linked subtitles.")] bool downloadOnlyLinked)
        {
            // directory and fileType are null and recursive is false because a non-empty filePath
            // makes them unused; guessTitle is again forced to true.
            Environment.ExitCode = DownloadBatchInternal(
                null,
                null,
                languages,
                false, 
                priority,
                username,
                password,
                alwaysAppendLanguageCode,
                encoding,
                smartDownload,
                logPath,
                logLevel,
                reduceLanguageDownloads,
                linkedSubtitlesHavePriority,
                waitForExit,
                true,
                file,
                skipRecentlySearched,
                downloadOnlyLinked);
        }

        /// <summary>
        /// Console action that prints either the IMDb id or a formatted title for one video, using
        /// an anonymous session that the finally block logs out.
        /// </summary>
        [NConsoler.Action("detects IMDb/Title and writes it to standard output")]
        public static void Detect(
            [NConsoler.Required(Description = "IMDb|Title")] string type,
            [NConsoler.Required(Description = "Path to video file")] string filePath,
            [NConsoler.Optional("{%TITLE%} ({%YEAR%})", Description = "How title should be formatted. Default: {%TITLE%} ({%YEAR%}). Supported constants: {%TITLE%}, {%YEAR%}, {%IMDB%}, {%SEASON%}, {%EPISODE%}")] string titleFormat,
            [NConsoler.Optional("{%TITLE%} ({%YEAR%}), S{%SEASON%:00}E{%EPISODE%:00}", Description = "How title should be formatted for series. Default: {%TITLE%} ({%YEAR%}), S{%SEASON%:00}E{%EPISODE%:00}. Supported constants: {%TITLE%}, {%YEAR%}, {%IMDB%}, {%SEASON%}, {%EPISODE%}")] string titleFormatSeries,
            [NConsoler.Optional(false, Description = "Should only error messages be shown")] bool showOnlyErrors)
        {
            // Stays Guid.Empty until a login succeeds, which is how the finally block decides
            // whether a logout is needed.
            Guid session = Guid.Empty;

            try
            {
                // Checked before any login, so a missing file costs no session.
                if (!File.Exists(filePath))
                    throw new Exception("File does not exist");

                string detectedInfo = null;

                // type is compared ignoring case, so 'imdb' or 'TITLE' also work; any other value
                // throws and ends as exit code -1 with the message on standard error.
                if (String.Compare(type, "IMDb", true) == 0)
                {
                    session = Daldelia.Lib.Session.Util.LogInAnonymous();
                    detectedInfo = Daldelia.Lib.IMDB.Util.FindImdbByVideo(session, filePath);
                }
                else if (String.Compare(type, "Title", true) == 0)
                {
                    session = Daldelia.Lib.Session.Util.LogInAnonymous();
                    IMDB info = Daldelia.Lib.IMDB.Util.FindDetailsByVideo(session, filePath);
                    if (info != null)
                    {
                        // Both season and episode must be known to use the series format; when
                        // only one of them is set, titleFormat is used.
                        if (info.Season != null && info.Episode != null)
                            detectedInfo = titleFormatSeries;
                        else
                            detectedInfo = titleFormat;

                        // Placeholders are rewritten into composite-format indexes, so
                        // '{%SEASON%:00}' becomes '{3:00}' and String.Format pads season 2 to
                        // '02'. Example: the default series format with title T, year 2010, season
                        // 2 and episode 5 gives 'T (2010), S02E05'.
                        detectedInfo = detectedInfo.Replace("%IMDB%", @"0");
                        detectedInfo = detectedInfo.Replace("%TITLE%", @"1");
                        detectedInfo = detectedInfo.Replace("%YEAR%", @"2");
                        detectedInfo = detectedInfo.Replace("%SEASON%", @"3");
                        detectedInfo = detectedInfo.Replace("%EPISODE%", @"4");

                        // Argument order must match the indexes assigned above: 0 id, 1 title, 2
                        // year, 3 season, 4 episode.
                        detectedInfo = String.Format(detectedInfo, info.Id, info.Title, info.Year, info.Season, info.Episode);
                    }
                    else detectedInfo = null;
                }
                else
                    throw new Exception(String.Format("Invalid value: '{0}'", type));

                // Null or empty output covers both an unlinked file and a lookup with no details;
                // the hint goes to standard output and showOnlyErrors suppresses it.
                if (String.IsNullOrEmpty(detectedInfo))
                {
                    if (!showOnlyErrors)
                        Console.WriteLine(@"File is not linked (please use Daldelia)");
                }
                else
                {
                    Console.WriteLine(detectedInfo);
                }
            }
            catch (Exception ex)
            {
                // Errors set exit code -1 and go to standard error, keeping standard output for
                // the detected value alone.
                Environment.ExitCode = -1;
                Console.Error.WriteLine(String.Format("Error occured: {0}", ex.Message));
            }
            finally
            {
                // Logout failures are swallowed, so they cannot replace the printed result or the
                // exit code.
                if (session != Guid.Empty)
                {
                    try
                    {
                        Daldelia.Lib.Session.Util.LogOut(session);
                    }
                    catch
                    {
                        // don't care
                    }
                }
            }
        }

        /// <summary>
        /// Console action that runs until ENTER is pressed, reacting to new or renamed files under
        /// one or more '|'-separated directories. Each event is handled on a watcher thread through
        /// FileHandler.
        /// </summary>
        [NConsoler.Action("watches for new files and automatically downloads subtitles")]
        public static void Watch(
            [NConsoler.Required(Description = "Input directory/directories (delimited with |)")] string directory,
            [NConsoler.Required(Description = "File type filter")] string fileType,
            [NConsoler.Required(Description = "Subtitle languages")] string[] languages,
            [NConsoler.Optional("", Description = "Daldelia username for login.")] string username,
            [NConsoler.Optional("", Description = "Daldelia password for login")] string password,
            [NConsoler.Optional("", Description = "Directory/directories which should be ignored/skipped (delimited with |)")] string ignoreDirectory,
            [NConsoler.Optional(true, Description = "Scan recursive")] bool recursive,
            [NConsoler.Optional("", Description = "MaxDownloads|MaxRate|MinReports|Newest")] string priority,
            [NConsoler.Optional(false, Description = "When searching subtitles for single language, language code is by default not appended.")] bool alwaysAppendLanguageCode,
            [NConsoler.Optional("", Description = "Subtitle encoding (utf-8, iso-8859-2, ... See also http://msdn.microsoft.com/en-us/library/system.text.encoding.aspx)")] string encoding,
            [NConsoler.Optional(true, Description = "Skip movies which already have downloaded subtitles.")] bool smartDownload,
            [NConsoler.Optional("", Description = "Logs information to file.")] string logPath,
            [NConsoler.Optional("", Description = "Log level (Debug | Info | Tip | Download | Warning | Error)")] string logLevel,
            [NConsoler.Optional(false, Description = "Looks into 'languages' parameter and downloads only one language.")] bool reduceLanguageDownloads,
            [NConsoler.Optional(true, Description = "Do linked subtitles have priority when search returns linked and unlinked subtitles.")] bool linkedSubtitlesHavePriority,
            [NConsoler.Optional(false, Description = "Does application try to guess title if movie is not linked.")] bool guessTitle)
        {
            // Evaluated here because the event handlers pass _argLogPath straight to WriteLog,
            // while DownloadBatchInternal evaluates it again for its own calls.
            logPath = Common.EvaluatePath(logPath);

            // The password is asked for once, up front, because later runs happen on watcher
            // threads; an empty username throws before any watcher exists.
            if (!String.IsNullOrEmpty(username))
            {
                if (String.IsNullOrEmpty(password) || password.Trim().Length == 0)
                {
                    Console.Write(String.Format("Please enter password for Daldelia username '{0}': ", username));
                    ConsoleColor consoleColor = Console.ForegroundColor;
                    // Setting the foreground to the background colour hides the typed characters;
                    // the old colour is restored afterwards and a row of asterisks of the same
                    // length is echoed instead.
                    Console.ForegroundColor = Console.BackgroundColor;
                    password = Console.ReadLine();
                    Console.ForegroundColor = consoleColor;
                    if (!String.IsNullOrEmpty(password))
                        Console.WriteLine(new String('*', password.Length));
                }
            }
            else
                throw new Exception("Missing parameter: username");
            
            // setup
            _argLanguages = languages;
            _argPriority = priority;
            _argUsername = username;
            _argPassword = password;
            _argAlwaysAppendLanguageCode = alwaysAppendLanguageCode;
            _argEncoding = encoding;
            _argSmartDownload = smartDownload;
            _argLogPath = logPath;
            _argLogLevel = logLevel;
            _argReduceLanguageDownloads = reduceLanguageDownloads;
            _argLinkedSubtitlesHavePriority = linkedSubtitlesHavePriority;
            _argGuessTitle = guessTitle;            

            // Empty segments are dropped, so 'A||B|' yields the two directories A and B.
            string[] directories = directory.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            string[] arrIgnoreDirs;
            if (String.IsNullOrEmpty(ignoreDirectory))
                arrIgnoreDirs = new string[0];
            else
                arrIgnoreDirs = ignoreDirectory.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            _ignoreDirectories = new List<DirectoryInfo>();
            // With recursive watching, each ignore directory is expanded now into itself plus all
            // its existing subdirectories, because FileHandler compares only a file's direct
            // parent. Subdirectories created later are not in the list, and a missing ignore
            // directory makes GetDirectories throw and ends Watch.
            if (recursive)
            {
                foreach (string ignoreDir in arrIgnoreDirs)
                {
                    _ignoreDirectories.Add(new DirectoryInfo(ignoreDir));
                    string[] subdirectories = Directory.GetDirectories(ignoreDir, "*", SearchOption.AllDirectories);
                    if (subdirectories != null)
                    {
                        foreach (string subdirectory in subdirectories)
                        {
                            _ignoreDirectories.Add(new DirectoryInfo(subdirectory));
                        }
                    }
                }
            }
            else
            {
                // Without recursion only the listed directories themselves are ignored, matching
                // watchers that see no subdirectories.
                foreach (string ignoreDir in arrIgnoreDirs)
                {
                    _ignoreDirectories.Add(new DirectoryInfo(ignoreDir));
                }
            }

            // One watcher is created per directory and pattern, so two directories with
            // '*.avi;*.mkv' give four watchers.
            string[] arrFileTypes = fileType.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // A value made only of separators, such as ';', leaves no pattern; a hint is logged
            // and Watch returns without watching.
            if (arrFileTypes == null || arrFileTypes.Length == 0)
            {
                LogLevel _logLevel = LogLevel.Info;
                Program.WriteLog(_logLevel, logPath, "You must pass at least one file type. Example: *.avi");
                return;
            }

            List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

            foreach (string dir in directories)
            {
                foreach (string type in arrFileTypes)
                {
                    FileSystemWatcher fsw = new FileSystemWatcher(dir, type);
                    // try subdirectories
                    fsw.IncludeSubdirectories = recursive;
                    // Creation and renaming are subscribed to, so a video renamed from a temporary
                    // name is found too; the Changed handler is never attached.
                    fsw.Created +=new FileSystemEventHandler(fsw_Created);
                    fsw.Renamed +=new RenamedEventHandler(fsw_Renamed);
                    // FileName reports creations and renames; LastWrite is included in the filter
                    // as well.
                    fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    // Raising starts only after handlers and filter are in place, so no early
                    // event reaches a half-configured watcher.
                    fsw.EnableRaisingEvents = true;
                    watchers.Add(fsw);
                }
            }

            Console.WriteLine("Monitoring files in:");
            foreach (string dir in directories)
            {
                Console.WriteLine(String.Format("\t-> {0}", dir));
            }
            Console.WriteLine();

            Console.WriteLine("You can press ENTER to exit...");
            // Blocks the console thread while watcher threads do the work; after ENTER all
            // watchers are disposed, which stops new events but does not interrupt a FileHandler
            // call already running.
            Console.ReadLine();
            foreach (FileSystemWatcher watcher in watchers)
            {
                watcher.Dispose();
            }
            watchers.Clear();
        }

        static void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            WriteLog(LogLevel.Debug, _argLogPath, String.Format("Watcher detected file changed: '{0}'", e.FullPath));
            FileHandler(e.FullPath);
        }

        /// <summary>
        /// A rename reports the new full path, so a video renamed into a matching name is handled
        /// like a new file.
        /// </summary>
        static void fsw_Renamed(object sender, RenamedEventArgs e)
        {
            WriteLog(LogLevel.Debug, _argLogPath, String.Format("Watcher detected file renamed: '{0}'", e.FullPath));
            FileHandler(e.FullPath);
        }

        static void fsw_Created(object sender, FileSystemEventArgs e)
        {
            // Logged at Debug level, so it shows only when Watch was started with logLevel Debug.
            WriteLog(LogLevel.Debug, _argLogPath, String.Format("Watcher detected file created: '{0}'", e.FullPath));            
            FileHandler(e.FullPath);
        }

        /// <summary>
        /// Runs once per watcher event, possibly on several threads at once. It drops ignored
        /// files, waits up to an hour for the file to become readable, then searches about once an
        /// hour for up to a week until subtitles are written or an error occurs.
        /// </summary>
        static void FileHandler(string fullPath)
        {
            // Files removed between the event and this call are dropped.
            if (!File.Exists(fullPath)) return;

            if (_ignoreDirectories.Count > 0)
            {
                FileInfo fileInfo = new FileInfo(fullPath);
                foreach (DirectoryInfo dirInfo in _ignoreDirectories)
                {
                    // Only the file's immediate directory is compared, ignoring case and trailing
                    // '\' or '/', so ignoring whole trees relies on Watch having listed every
                    // subdirectory.
                    if (String.Compare(fileInfo.Directory.FullName.TrimEnd('\\', '/'), dirInfo.FullName.TrimEnd('\\', '/'), true) == 0)
                    {
                        WriteLog(LogLevel.Debug, _argLogPath, String.Format("Ignoring file '{0}' because it is contained in ignore directory '{1}'", fullPath, dirInfo.FullName));
                        return;
                    }
                }
            }
            
            // Uses UTC for the one-hour limit, so local clock shifts such as daylight saving do
            // not change it.
            DateTime start = DateTime.UtcNow;
            while (true)
            {
                // cancel file monitoring after 1 hour
                if ((DateTime.UtcNow - start).TotalSeconds >= 60 * 60)
                {
                    WriteLog(LogLevel.Debug, _argLogPath, String.Format("Canceling file monitoring '{0}'", fullPath));
                    return;
                }

                // check if file is still copying or it is fully available (reason: BT programs require time to copy file to their own directory)

                try
                {
                    // This FileStream constructor allows others only read sharing, so it fails
                    // with IOException while another process still holds the file open for
                    // writing; once it opens, the copy is treated as finished and the stream is
                    // closed at once.
                    using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    {
                        break;
                    }
                }
                catch (IOException)
                {
                }

                // Polls every five seconds, so a file is tried at most about 720 times within the
                // hour.
                System.Threading.Thread.Sleep(5000);
            }

            // The file may have been deleted while waiting to become readable.
            if (!File.Exists(fullPath)) return;
            // Attempts run with totalAttempts 0 through 169, so at most 170 searches about an hour
            // apart, roughly a week, before the handler gives up.
            int totalAttempts = 0;
            int result = -1;
            while (true)
            {
                // Runs for the single file, with guessing as configured, skipRecentlySearched on
                // for the first attempt only, downloadOnlyLinked off, and the banner suppressed.
                // Watcher threads run one at a time because the search history is shared.
                lock (_watchLock)
                    result = Program.DownloadBatchInternal(null, null, _argLanguages, false, _argPriority, _argUsername, _argPassword, _argAlwaysAppendLanguageCode, _argEncoding, _argSmartDownload, _argLogPath, _argLogLevel, _argReduceLanguageDownloads, _argLinkedSubtitlesHavePriority, false, _argGuessTitle, fullPath, totalAttempts == 0, false, false);
                // DownloadBatchInternal also returns -1 when the quota is reached, so monitoring
                // of this file ends in that case too.
                if (result < 0)
                {
                    // exception ocurred
                    return;
                }
                else if (result > 0)
                {
                    // subtitles downloaded -> nothing to do anymore
                    return;
                }
                else
                {
                    // try again
                    WriteLog(LogLevel.Debug, _argLogPath, String.Format("Subtitles for file '{0}' were not currently found. Trying again in one hour.", fullPath));

                    // The sleep happens outside the lock, so other files keep being processed by
                    // their own threads meanwhile.
                    System.Threading.Thread.Sleep(60 * 60 * 1000);
                    if (totalAttempts > 24 * 7)
                        return;
                    totalAttempts++;
                }
            }
        }

        /// <summary>
        /// IJaltaNo entry point for a host that already holds a session. There is no login, banner
        /// or logout; guessTitle is on and smartDownload is off, and recent-search skipping is
        /// keyed by file and language rather than by file alone. The Encoding object overrides the
        /// encoding name, which is null here.
        /// </summary>
        public int Download(Guid session, string filePath, string[] languages, Encoding encoding, Daldelia.Lib.Types.EventHandler.WriteLogHandler writeLogHandler)
        {
            string        directory = null;
            string        fileType = null;
            bool          recursive = false;
            string        priority = null;
            string        username = null;
            string        password = null;
            bool          alwaysAppendLanguageCode = true;
            string        encodingObsolete = null;
            bool          smartDownload = false;
            string        logPath = null;
            string        logLevel = null;
            bool          reduceLanguageDownloads = false;
            bool          linkedSubtitlesHavePriority = true;
            bool          waitForExit = false;
            bool          guessTitle = true;
            bool          skipRecentlySearched = false;
            bool          downloadOnlyLinked = false;
            bool          callerDownloadBatch = false;

            // Stored in a static field, so the handler stays attached after this call and also
            // receives messages from any other run in the process.
            _writeLogHandler = writeLogHandler;

            // With one language the history key becomes 'path:language', so the same video can
            // still be searched for another language within a day.
            bool skipRecentlySearchedLanguages = true;

            return Program.DownloadBatchInternal(
                directory,
                fileType,
                languages,
                recursive,
                priority,
                username,
                password,
                alwaysAppendLanguageCode,
                encodingObsolete,
                smartDownload,
                logPath,
                logLevel,
                reduceLanguageDownloads,
                linkedSubtitlesHavePriority,
                waitForExit,
                guessTitle,
                filePath,
                skipRecentlySearched,
                downloadOnlyLinked,
                callerDownloadBatch,
                session,
                encoding,
                skipRecentlySearchedLanguages);
        }

        // returns number of downloaded subtitles
        // -1 exception occured
        public static int DownloadBatchInternal(
                string directory,
                string fileType,
                string[] languages,
                bool recursive,
                string priority,
                string username,
                string password,
                bool alwaysAppendLanguageCode,
                string encoding,
                bool smartDownload,
                string logPath,
                string logLevel,
                bool reduceLanguageDownloads,
                bool linkedSubtitlesHavePriority,
                bool waitForExit,
                bool guessTitle,
                string filePath,
                bool skipRecentlySearched,
                bool downloadOnlyLinked,
                bool callerDownloadBatch = true,
            Guid externalSession = default(Guid),
            Encoding encodingObj = null,
            bool skipRecentlySearchedLanguages = false)
        {
            // Shared worker for every download path. It returns the number of subtitle files
            // written, or -1 when login, enumeration, checksum, quota or another unhandled error
            // aborts the run; 0 also covers skipped files and empty searches. session stays
            // Guid.Empty until a login here, and the finally block logs out only sessions created
            // in this call.
            Guid session = Guid.Empty;
            // Sum of the pause seconds reported by the download callback; a non-zero total prints
            // a note about points at the end.
            int totalSecondsPaused = 0;
            int totalFilesWithSubtitlesDownloaded = 0;

            // initialize search history object
            if (_searchHistory == null)
            {
                // A fresh instance loads the history file; it is disposed in finally, so each run
                // reads and writes the file once.
                _searchHistory = new SearchHistory();
            }

            // load from settings
            try
            {
                // An empty level means Info, and an unknown or differently cased name makes
                // Enum.Parse throw, which also falls back to Info. The level is static, so a run
                // changes it for logging from all threads.
                if (String.IsNullOrEmpty(logLevel))
                    _applicationLogLevel = LogLevel.Info;
                else
                    _applicationLogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), logLevel);
            }
            catch
            {
                _applicationLogLevel = LogLevel.Info;
            }

            try
            {
                // When the resulting path is empty, every WriteLog call of this run writes to the
                // console instead of a file.
                logPath = Common.EvaluatePath(logPath);

                // On Mono the console is forced to white on black, and the coloured writers and
                // the hidden password prompt work from those colours.
                if (IsRunningOnMono)
                { 
                    Console.BackgroundColor = ConsoleColor.Black;
                    Console.ForegroundColor = ConsoleColor.White;
                }

                // Version of the executing assembly, shown as major.minor.build.
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                string appTitle = String.Format("Welcome to JaltaNo {0}.{1}.{2}", version.Major, version.Minor, version.Build);
                if (IsRunningOnMono)
                {
                    appTitle += String.Format(" ({0})", Environment.OSVersion.Platform);
                }
                // Only console actions print the banner; the interface method passes
                // callerDownloadBatch false.
                if (callerDownloadBatch) Console.WriteLine(appTitle);

                // Without an external session a username is required; a missing one throws into
                // the outer catch and the run returns -1.
                if (externalSession == Guid.Empty)
                {
                    if (!String.IsNullOrEmpty(username))
                    {
                        // Same hidden prompt as in Watch; a password made only of whitespace
                        // counts as missing.
                        if (String.IsNullOrEmpty(password) || password.Trim().Length == 0)
                        {
                            Console.Write(String.Format("Please enter password for Daldelia username '{0}': ", username));
                            ConsoleColor consoleColor = Console.ForegroundColor;
                            Console.ForegroundColor = Console.BackgroundColor;
                            password = Console.ReadLine();
                            Console.ForegroundColor = consoleColor;
                            if (!String.IsNullOrEmpty(password))
                                Console.WriteLine(new String('*', password.Length));
                        }

                        // login
                        session = Daldelia.Lib.Session.Util.LogIn(username, password);
                    }
                    else
                        throw new Exception("Missing parameter: username");

                    // log sys info & command args
                    if (callerDownloadBatch) Program.WriteLog(LogLevel.Info, logPath, String.Format("Starting new session for user '{0}' ({1})", username, DateTime.Now));
                    // The command line is logged at Debug level, with any argument containing
                    // '/password' in any casing replaced by a mask, so a password passed that way
                    // is not written out.
                    string[] args = Environment.GetCommandLineArgs();
                    if (args != null && args.Length > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (string arg in args)
                        {
                            if (arg.ToLower().Contains("/password"))
                                sb.AppendFormat("{0} ", "/password:*****");
                            else
                                sb.AppendFormat("{0} ", arg);
                        }
                        Program.WriteLog(LogLevel.Debug, logPath, String.Format("Command arguments: {0}", sb.ToString().Trim()));
                    }
                    else
                    {
                        Program.WriteLog(LogLevel.Debug, logPath, "Command arguments not available");
                    }
                }
                else
                {
                    // An external session skips login and argument logging and is left open at the
                    // end.
                    session = externalSession;
                }

                string[] files = null;
                // An explicit filePath takes precedence over directory and fileType. Otherwise
                // each ';'-separated pattern is searched on its own, so a file matching two
                // patterns is listed twice, and a null fileType yields no files and a result of 0.
                if (String.IsNullOrEmpty(filePath))
                {
                    List<string> foundFiles = new List<string>();
                    if (fileType != null)
                    {
                        string[] arrFileTypes = fileType.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string type in arrFileTypes)
                        {
                            int found = 0;
                            // Directory.GetFiles throws for a missing directory, which aborts the
                            // whole run with -1.
                            string[] tmp = Directory.GetFiles(directory, type, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                            if (tmp != null && tmp.Length > 0)
                            {
                                foundFiles.AddRange(tmp);
                                found = tmp.Length;
                            }
                            Program.WriteLog(LogLevel.Debug, logPath, String.Format("Files with extension '{0}': {1} found", type, found));
                        }
                    }
                    files = foundFiles.ToArray();
                    Program.WriteLog(LogLevel.Debug, logPath, String.Format("Found {0} video files", files.Length));
                }
                else
                {
                    files = new string[] { filePath };
                    Program.WriteLog(LogLevel.Debug, logPath, "Targeting specific video file");
                }


                // Extensions that count as an existing subtitle for smartDownload.
                string[] subtitleExtensions = new string[]{"srt","sub","sami"};

                // Set when a file was passed over for lack of linked subtitles while guessTitle
                // was off; it triggers one closing tip.
                bool titleOrOldVersionSuspected = false;
                for (int i = 0; i < files.Length; i++ )
                {
                    string file = files[i];
                    Console.WriteLine();
                    string str = String.Format("Searching subtitles for file: {0}", file);
                    Program.WriteLog(LogLevel.Info, logPath, str);

                    #region SmartDownload detection
                    if (smartDownload)
                    {
                        // let's see if .sub/.srt already exists
                        string filenameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                        string dir = Path.GetDirectoryName(file);
                        bool subtitleFound = false;
                        foreach (string ext in subtitleExtensions)
                        {
                            // For 'movie.avi' the pattern 'movie.*srt' matches both 'movie.srt'
                            // and language-tagged names such as 'movie.en.srt' in the same
                            // directory.
                            string[] foundSubtitles = Directory.GetFiles(dir, String.Format("{0}.*{1}", filenameWithoutExtension, ext));
                            if (foundSubtitles != null && foundSubtitles.Length > 0)
                            {
                                subtitleFound = true;
                                break;
                            }
                        }

                        if (subtitleFound)
                        {
                            string str3 = String.Format("Skipping subtitle download because subtitle(s) already exist (you can use /smartDownload:false to prevent this)", file);
                            Program.WriteLog(LogLevel.Tip, logPath, str3);
                            // Skipped files add nothing to the result, so a run where every video
                            // already has subtitles returns 0.
                            continue;
                        }
                    }
                    #endregion

                    #region SkipRecentlySearched detection
                    // MovieRecentlySearched records a file that was not recent, so calling it here
                    // marks the file as searched for a day even if the search below fails. The
                    // language-keyed check runs only when the first check does not skip.
                    if (skipRecentlySearched && MovieRecentlySearched(file))
                    {
                        string message = String.Format("Skipping subtitle search because video file was already searched recently (you can use /skipRecentlySearched:false switch to prevent this)", file);
                        Program.WriteLog(LogLevel.Tip, logPath, message);
                    }
                    else if (skipRecentlySearchedLanguages && MovieRecentlySearched(file, languages))
                    {
                        string message = String.Format("Skipping subtitle search because video file was already searched recently (you can use /skipRecentlySearched:false switch to prevent this)", file);
                        Program.WriteLog(LogLevel.Tip, logPath, message);
                    }
                    else
                    #endregion
                    {
                        // Computed outside the try below, so an unreadable video ends the whole
                        // run with -1 instead of moving to the next file.
                        string fileChecksum = Utility.Video.Checksum.Compute(file);

                        Subtitle[] subtitles;
                        try
                        {
                            string detectedTitle = null;
                            byte? detectedSeason = null;
                            int? detectedEpisode = null;
                            // DetectTitleSeasonEpisode returns true only when a season and episode
                            // were found, so a movie name without them is searched by checksum
                            // alone with a null title.
                            if (guessTitle)
                            {
                                if (!DetectTitleSeasonEpisode(file, out detectedTitle, out detectedSeason, out detectedEpisode))
                                {
                                    // no title/season/episode detected
                                    detectedTitle = null;
                                    detectedSeason = null;
                                    detectedEpisode = null;
                                }

                                str = String.Format(
                                    "/guessTitle returned: title={0}, season={1}, episode={2}",
                                    detectedTitle != null ? detectedTitle : "NULL",
                                    detectedSeason != null ? detectedSeason.Value.ToString() : "NULL",
                                    detectedEpisode != null ? detectedEpisode.Value.ToString() : "NULL");
                                Program.WriteLog(LogLevel.Debug, logPath, str);
                            }

                            Program.WriteLog(LogLevel.Debug, logPath, String.Format("Searching subtitles (hash = {0})...", fileChecksum, guessTitle ? "true" : "false"));
                            // Searches by checksum, narrowed by the guessed title, season and
                            // episode when present, for the requested languages; priority and
                            // linkedSubtitlesHavePriority are passed through unchanged.
                            subtitles = Daldelia.Lib.Subtitle.Util.SearchByHash(session, fileChecksum, detectedTitle, detectedSeason, detectedEpisode, languages, priority, linkedSubtitlesHavePriority);
                        }
                        catch (Daldelia.Lib.Types.Exception.QuotaReached)
                        {
                            // we do not want to continue if quota was reached
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Other search failures skip only this file after a one-second pause,
                            // and the loop continues with the next file.
                            Program.WriteLog(LogLevel.Error, logPath, String.Format("SearchByHash: {0}", ex.Message));
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }

                        // With guessTitle off, no title was sent, so this branch sets the flag for
                        // the closing tip about /guessTitle.
                        if (subtitles == null || subtitles.Length <= 0)
                        {
                            if (!guessTitle)
                            {
                                titleOrOldVersionSuspected = true;
                                str = String.Format("There are no linked subtitles for this video. Please use Daldelia or run JaltaNo with /guessTitle switch.", file);
                            }
                            else
                                str = String.Format("Could not find subtitles for this video. Please wait for subtitles to be published or add more languages in your search.", file);
                            Program.WriteLog(LogLevel.Tip, logPath, str);
                        }
                        else
                        {
                            // One linked entry is enough to go on; with guessTitle off, a result
                            // set without any linked entry is not downloaded.
                            bool linkedSubtitleFound = false;
                            foreach (Subtitle subtitle in subtitles)
                            {
                                if (subtitle.IsLinked)
                                {
                                    linkedSubtitleFound = true;
                                    break;
                                }
                            }

                            if (!guessTitle && !linkedSubtitleFound)
                            {
                                titleOrOldVersionSuspected = true;
                                str = String.Format("There are no linked subtitles for this video (please use Daldelia or run JaltaNo with /guessTitle switch)", file);
                                Program.WriteLog(LogLevel.Tip, logPath, str);
                            }
                            else
                            {
                                try
                                {
                                    // SUBTITLE DOWNLOAD

                                    // do not rename file if we are downloading only 1 language and we do not want to append language code
                                    bool forceRename;
                                    // Example: languages ['en'] with alwaysAppendLanguageCode
                                    // false gives forceRename false, while ['en','sl'] gives true
                                    // whatever the flag says.
                                    if (languages != null && languages.Length > 1)
                                        forceRename = true;
                                    else if (alwaysAppendLanguageCode)
                                        forceRename = true;
                                    else
                                        forceRename = false;

                                    Encoding enc;
                                    try
                                    {
                                        // An Encoding object from the interface caller takes
                                        // precedence over the name; an empty name means
                                        // Encoding.Default, and an unknown name is logged and also
                                        // falls back to Encoding.Default.
                                        if (encodingObj != null)
                                            enc = encodingObj;
                                        else if (String.IsNullOrEmpty(encoding))
                                            enc = Encoding.Default;
                                        else
                                            enc = Encoding.GetEncoding(encoding);
                                    }
                                    catch (Exception ex)
                                    {
                                        Program.WriteLog(LogLevel.Error, logPath, String.Format("Parameter encoding ('{0}') is not valid: {1}", encoding, ex.Message));
                                        enc = Encoding.Default;
                                    }

                                    // reduce downloads (if languages contain all, get only first)
                                    List<Subtitle> arrSubs = new List<Subtitle>();
                                    // Results are regrouped in the order of the requested
                                    // languages, and results in other languages are dropped.
                                    // Example: languages ['sl','en'] with results [en1, sl1, en2]
                                    // give [sl1, en1, en2], and with reduceLanguageDownloads only
                                    // sl1 is kept.
                                    foreach (string lang in languages)
                                    {
                                        SubtitleLanguage language = Daldelia.Lib.Language.Util.GetLanguageByCode(lang);
                                        foreach (Subtitle subtitle in subtitles)
                                        {
                                            if (subtitle.Language == language)
                                                arrSubs.Add(subtitle);
                                        }
                                    }

                                    // Reduction needs at least one match; with none, the else
                                    // branch leaves an empty array and nothing is downloaded for
                                    // this video.
                                    if (arrSubs.Count > 0 && reduceLanguageDownloads != false)
                                    {
                                        subtitles = new Subtitle[] { arrSubs[0] };
                                        str = String.Format("/reduceLanguageDownloads: downloading only subtitle for language '{0}'", arrSubs[0].Language);
                                        Program.WriteLog(LogLevel.Tip, logPath, str);
                                    }
                                    else
                                    {
                                        subtitles = arrSubs.ToArray();
                                    }

                                    // download only linked subtitles
                                    if (downloadOnlyLinked)
                                    {
                                        str = String.Format("/downloadOnlyLinked: downloading only linked subtitles (you can use /downloadOnlyLinked:false to prevent this)");
                                        Program.WriteLog(LogLevel.Tip, logPath, str);

                                        // Applied after the language filter and the reduction, so
                                        // a single reduced subtitle that is unlinked leaves
                                        // nothing to download.
                                        List<Subtitle> linkedSubtitles = new List<Subtitle>();
                                        foreach (Subtitle subtitle in subtitles)
                                        {
                                            if (subtitle.IsLinked)
                                                linkedSubtitles.Add(subtitle);
                                        }
                                        subtitles = linkedSubtitles.ToArray();
                                    }


                                    Program.WriteLog(LogLevel.Info, logPath, String.Format("Found {0} subtitles that match your criteria.", subtitles.Length, file));
                                    foreach (Subtitle sub in subtitles)
                                    {
                                        StringBuilder sb = new StringBuilder();
                                        // Debug listing, e.g. 'T (2010), S2E5, language = ..., id
                                        // = ...'; a null or zero season omits the S part and a
                                        // null or negative episode omits the E part.
                                        sb.AppendFormat(@"{0} ({1})", sub.Title, sub.Year != null ? sub.Year.Value.ToString() : "N/A");
                                        if (sub.Season != null && sub.Season.Value > 0)
                                            sb.AppendFormat(", S{0}", sub.Season.Value);
                                        if (sub.Episode != null && sub.Episode.Value >= 0)
                                            sb.AppendFormat("E{0}", sub.Episode.Value);
                                        sb.AppendFormat(", language = {0}", Enum.GetName(typeof(SubtitleLanguage), sub.Language));
                                        sb.AppendFormat(", id = {0}", sub.SubtitleID);
                                        Program.WriteLog(LogLevel.Debug, logPath, String.Format("   -> {0}", sb));
                                    }

                                    // download subtitles
                                    bool exitIfNegativePoints = false;
                                    // Called by the download routine when it pauses. As a closure
                                    // it can change the captured smartDownload parameter and
                                    // exitIfNegativePoints. A positive pause turns smartDownload
                                    // on for the remaining files of this run, and with an external
                                    // session it requests a return right after this file.
                                    Daldelia.Lib.Subtitle.Util.DownloadPausedHandler downloadPausedLogger = delegate(string message, int seconds)
                                    {
                                        totalSecondsPaused += seconds;
                                        if (seconds > 0)
                                        {
                                            smartDownload = true; // automatically turn on smart download (download of .sub files will be skipped)
                                            if (externalSession != Guid.Empty)
                                            {
                                                exitIfNegativePoints = true;
                                            }
                                        }
                                        Program.WriteLog(LogLevel.Info, logPath, message);
                                    };
                                    // The library receives the code page of the chosen encoding.
                                    string[] subtitleFiles = Daldelia.Lib.Subtitle.Util.DownloadSubtitles(session, file, subtitles, forceRename, null, enc.CodePage, downloadPausedLogger);

                                    // The early return skips the remaining files and the summary,
                                    // but the finally block still disposes the history; the count
                                    // covers this video only.
                                    if (exitIfNegativePoints)
                                    {
                                        return subtitleFiles == null ? 0 : subtitleFiles.Length;
                                    }

                                    if (subtitleFiles != null)
                                    {
                                        // Checks the list sent for download rather than the files
                                        // written, so a single unlinked entry triggers the tip
                                        // about synchronisation.
                                        bool allDownloadedAreLinked = true;
                                        foreach (Subtitle sub in subtitles)
                                        {
                                            if (!sub.IsLinked)
                                            {
                                                allDownloadedAreLinked = false;
                                                break;
                                            }
                                        }
                                        if (!allDownloadedAreLinked)
                                        {
                                            Program.WriteLog(LogLevel.Tip, logPath, String.Format(@"Some of downloaded subtitles were not linked. We are not sure if these subtitles are synchronized with your video or not. You can help us confirm/report these links with Daldelia.", file));
                                        }
                                        
                                        // Counts written files, so one video with two languages
                                        // adds 2.
                                        totalFilesWithSubtitlesDownloaded += subtitleFiles.Length;
                                        foreach (string subtitleFile in subtitleFiles)
                                        {
                                            Program.WriteLog(LogLevel.Download, logPath, String.Format(@"   -> {0}", subtitleFile));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catches every exception type, including the quota exception,
                                    // so a failure during download, unlike one during search, only
                                    // moves on to the next video after a second.
                                    Program.WriteLog(LogLevel.Error, logPath, ex.Message);
                                    System.Threading.Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }

                Console.WriteLine();
                // A non-zero total means at least one pause was reported during this run.
                if (totalSecondsPaused > 0)
                {
                    Console.WriteLine(String.Format("NOTE: You are anonymous user or you do not have enough points. Download was paused for {0} seconds.", totalSecondsPaused));
                    Console.WriteLine();
                }

                // Printed once per run, however many files set the flag.
                if (titleOrOldVersionSuspected)
                {
                    Program.WriteLog(LogLevel.Tip, logPath, String.Format("You can use /guessTitle switch to download subtitles for video files which are not yet linked (there is possibility that you will download unsynchronized subtitle)", files.Length));
                }

                Console.WriteLine();
                Program.WriteLog(LogLevel.Info, logPath, String.Format("Number of downloaded subtitles: {0}", totalFilesWithSubtitlesDownloaded));

                Console.WriteLine();
                Console.WriteLine("Please note: JaltaNo tries to automatically download most suitable subtitles for you. In case you are not satisfied with its results please use Daldelia application where you can get much more subtitles (please add/vote links for synchronized subtitles and report unsynchronized subtitles).");
                // The count of subtitle files written across all processed videos, which console
                // actions turn into the exit code.
                return totalFilesWithSubtitlesDownloaded;
            }
            catch (Daldelia.Lib.Types.Exception.QuotaReached)
            {
                // A quota raised during search ends the run at that file. writeToConsole is false
                // because the same text goes to standard error next; with a log path set it still
                // reaches the file.
                Program.WriteLog(LogLevel.Error, logPath, "Error: quota was reached. Your quota will be increased if you have positive Daldelia points.", false);
                Console.Error.WriteLine("Error: quota was reached. Your quota will be increased if you have positive Daldelia points.");
                return -1;
            }
            catch (Exception ex)
            {
                // Any other fatal error is reported the same way: file or handler through
                // WriteLog, console through standard error.
                Program.WriteLog(LogLevel.Error, logPath, String.Format("Error: {0}", ex.Message), false);
                Console.Error.WriteLine(String.Format("Error occured. {0}", ex.Message));
                return -1;
            }
            finally
            {
                // Only sessions created in this call are logged out, and logout errors are ignored
                // so they cannot change the returned value.
                if (session != Guid.Empty && externalSession == Guid.Empty)
                {
                    try
                    {
                        Daldelia.Lib.Session.Util.LogOut(session);
                    }
                    catch
                    {
                        // don't care
                    }
                }
                // Disposing writes the history file; clearing the field makes the next run load a
                // new instance that sees the updated file.
                if (_searchHistory != null)
                {
                    // dispose should flush results to file
                    _searchHistory.Dispose();

                    // set to null -> if Dispose is called multiple times it has no effect
                    _searchHistory = null;
                }
                
                // The ENTER prompt sits in finally, so it also appears after errors and after the
                // early return.
                if (waitForExit)
                {
                    Console.WriteLine();
                    Console.WriteLine("PRESS ENTER TO EXIT...");
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Per-run record of when each file or 'file:language' key was last searched. It is loaded
        /// from a text file under the user's local application data folder and written back on
        /// Dispose or finalization.
        /// </summary>
        class SearchHistory : IDisposable
        {
            /// <summary>
            /// Length in days of the recent-search window, used both for lookups and for pruning on
            /// save.
            /// </summary>
            private const int CHECK_INTERVAL_DAYS = 1;

            /// <summary>
            /// Keys are trimmed, lower-cased paths. FlushToFile sets the field to null, after which
            /// lookups return false and further flushes do nothing.
            /// </summary>
            private Dictionary<string, DateTime> _searchHistory;
            private readonly string _filePath;

            /// <summary>
            /// Lookup with a side effect: an unknown key is recorded as searched now, and an entry
            /// older than a day is refreshed to now, both returning false. Only an entry from the
            /// last day returns true. Keys are compared after trimming and lower-casing, so
            /// 'Movie.AVI' and 'movie.avi' match.
            /// </summary>
            public bool MovieRecentlySearched(string filename)
            {
                if (filename == null)   return false;
                if (_searchHistory == null)   return false;

                filename = filename.Trim().ToLower();
                if (_searchHistory.ContainsKey(filename))
                {
                    // movie was already searched
                    DateTime time = _searchHistory[filename];
                    // Dates loaded from the file have no time part. Example: a key saved on day D
                    // loads as D 00:00, counts as recent for the rest of D and expires just after
                    // 00:00 on D+1, measured against UTC.
                    if (time < DateTime.UtcNow.AddDays(-CHECK_INTERVAL_DAYS))
                    {
                        // search date is longer than 24 hours ago
                        // let's update the time
                        _searchHistory[filename] = DateTime.UtcNow;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    // movie was not yet searched
                    _searchHistory.Add(filename, DateTime.UtcNow);
                    return false;
                }
            }

            public SearchHistory()
            {
                // The history sits in a subfolder of the local application data folder, which
                // FlushToFile creates if it is missing.
                _filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _filePath = Path.Combine(_filePath, String.Format(@"JaltaNo\history.txt"));
                
                _searchHistory = new Dictionary<string,DateTime>();

                if (File.Exists(_filePath))
                {
                    // read content
                    using (StreamReader sr = new StreamReader(_filePath))
                    {
                        // Reading stops at end of file or at the first empty line; lines after it
                        // are ignored.
                        while (true)
                        {
                            string line = sr.ReadLine();
                            if (String.IsNullOrEmpty(line)) break;

                            // Each line is 'key|yyyy-MM-dd'; splitting at the last '|' keeps any
                            // '|' inside the key.
                            int index = line.LastIndexOf('|');
                            if (index >= 0) // sanity check
                            {
                                string full             = line.Substring(0, index).Trim().ToLower();
                                string strDate          = line.Substring(index+1).Trim();

                                try
                                {
                                    // Lines with a malformed date are skipped, and for duplicate
                                    // keys the first line wins.
                                    DateTime date = DateTime.ParseExact(strDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                    if (!_searchHistory.ContainsKey(full))
                                        _searchHistory.Add(full, date);
                                }
                                catch (Exception)
                                {
                                    // skip
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The finalizer flush covers instances that were never disposed; after Dispose it does
            /// nothing because the dictionary is already null.
            /// </summary>
            ~SearchHistory()
            {
                FlushToFile();
            }

            private void FlushToFile()
            {
                if (_searchHistory == null) return;

                // Holds the dictionary object's lock while building and writing the text.
                lock (_searchHistory)
                {
                    // add content which is younger than 1 day ago
                    StringBuilder sb = new StringBuilder();
                    foreach (var item in _searchHistory)
                    {
                        DateTime date = item.Value;
                        // Entries older than a day are pruned, so the file keeps only keys that
                        // would still count as recent; each is written as 'key|yyyy-MM-dd',
                        // dropping the time of day.
                        if (date < DateTime.UtcNow.AddDays(-CHECK_INTERVAL_DAYS)) continue;
                        
                        sb.AppendFormat("{0}|{1}", item.Key, item.Value.ToString("yyyy-MM-dd"));
                        sb.AppendLine();
                    }

                    // write content
                    FileInfo fileInfo = new FileInfo(_filePath);
                    DirectoryInfo dirInfo = fileInfo.Directory;
                    if (!dirInfo.Exists) dirInfo.Create();
                    // Overwrites the whole file with the pruned set.
                    File.WriteAllText(_filePath, sb.ToString());

                    // flush content
                    _searchHistory = null;
                }
            }

            public void Dispose()
            {
                FlushToFile();
            }
        }

        /// <summary>
        /// Static wrappers that need a live history; DownloadBatchInternal calls them only after
        /// creating one, and they throw otherwise.
        /// </summary>
        private static bool MovieRecentlySearched(string filename)
        {
            if (_searchHistory == null) throw new NullReferenceException("_searchHistory");

            return _searchHistory.MovieRecentlySearched(filename);
        }
        private static bool MovieRecentlySearched(string filename, string[] languages)
        {
            if (_searchHistory == null) throw new NullReferenceException("_searchHistory");

            // Exactly one language gives a 'path:code' key such as 'movie.avi:en'; no language or
            // several fall back to the plain path key, the same one the file-only check uses.
            if (languages != null && languages.Length == 1)
                return _searchHistory.MovieRecentlySearched(String.Format("{0}:{1}", filename, languages[0]));
            else
                return _searchHistory.MovieRecentlySearched(filename);
        }

        /// <summary>
        /// Tries the 'NxM' pattern first and the 'SxxEyy' pattern second, checking only the first
        /// match of each against the candidate title. Exceptions, such as a season too large for a
        /// byte, count as no match.
        /// </summary>
        private static bool DetectSeasonEpisode(ref string detectedTitle, ref byte? detectedSeason, ref int? detectedEpisode)
        {
            try
            {
                Match match1 = Regex.Match(detectedTitle, SEASON_EPISODE_PATTERN_1);
                if (match1.Success && DetectSeasonEpisode(match1, ref detectedTitle, ref detectedSeason, ref detectedEpisode))
                {
                    return true;
                }

                Match match2 = Regex.Match(detectedTitle, SEASON_EPISODE_PATTERN_2);
                if (match2.Success && DetectSeasonEpisode(match2, ref detectedTitle, ref detectedSeason, ref detectedEpisode))
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// On success the title is cut before the matched text and double spaces are collapsed.
        /// Example: 'Show Name S02E05' gives title 'Show Name', season 2 and episode 5. Empty
        /// season or episode digits fail TryParse and return false before anything is changed.
        /// </summary>
        private static bool DetectSeasonEpisode(Match match, ref string detectedTitle, ref byte? detectedSeason, ref int? detectedEpisode)
        {
            if (match == null || !match.Success)
                return false;

            int season;
            if (!Int32.TryParse(match.Groups["season"].Value, out season))
                return false;

            int episode;
            if (!Int32.TryParse(match.Groups["episode"].Value, out episode))
                return false;

            detectedTitle   = detectedTitle.Substring(0, detectedTitle.IndexOf(match.Value)).Trim();
            detectedTitle   = DeleteDuplicatedWhiteSpace(detectedTitle);
            // A season above 255 makes byte.Parse throw after the title was already cut; the catch
            // in the caller turns that into false, and DownloadBatchInternal then discards all
            // three values.
            detectedSeason  = byte.Parse(season.ToString());
            detectedEpisode = int.Parse(episode.ToString());
            return true;
        }

        /// <summary>
        /// Removes one space from the first double space on each pass until none is left. Example:
        /// 'A   B' becomes 'A  B' and then 'A B'. Tabs and other whitespace are left alone.
        /// </summary>
        private static string DeleteDuplicatedWhiteSpace(string val)
        {
            if (String.IsNullOrEmpty(val))
                return val;

            try
            {
                string result = val;

                while (true)
                {
                    int index = result.IndexOf("  ");
                    if (index < 0) break;
                    result = result.Substring(0, index) + result.Substring(index + 1);
                }
                return result;
            }
            catch
            {
                // ignore error
                return val;
            }
        }

        /// <summary>
        /// Guesses a title, season and episode from a file name. It returns true only when a season
        /// and episode were found, and the title is then the text before them.
        /// </summary>
        internal static bool DetectTitleSeasonEpisode(string filePath, out string detectedTitle, out byte? detectedSeason, out int? detectedEpisode)
        {
            detectedTitle = null;
            detectedSeason = null;
            detectedEpisode = null;

            try
            {
                // Words that end the title part; the scan stops at the first word equal to one of
                // them, ignoring case.
                const string STOP_WORDS_STR = "HDTV DVD XOR AXXO XVID DIVX WS CAPH SEASON EPISODE ENG DVDRIP WS DSR NOTV DIMENSION PROPER R5 PUKKA AC3 MP3 AVI CAM TS DVDSCR SCREENER INTERNAL DIAMOND CD1 CD2 FXM FXG REPACK 720p RIP 720i 1080i 1080p HD MP4 BLU DISC MKV WMA WMV BRRIP BluRay BluRayRIP BDRIP";
                string[] stopWords = STOP_WORDS_STR.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                string fileName;
                try
                {
                    // Only the file name is used, so directory names add nothing; if the path
                    // cannot be parsed, the whole string is used instead.
                    fileName = Path.GetFileName(filePath);
                }
                catch
                {
                    fileName = filePath;
                }

                if (String.IsNullOrEmpty(fileName))
                    return false;

                // Punctuation common in release names becomes spaces before the name is split into
                // words.
                fileName = fileName.Replace('.', ' ');
                fileName = fileName.Replace('[', ' '); // '[FUM]'
                fileName = fileName.Replace(']', ' ');
                fileName = fileName.Replace('-', ' ');
                fileName = fileName.Replace('(', ' ');
                fileName = fileName.Replace(')', ' ');
                fileName = fileName.Replace('_', ' ');
                fileName = fileName.Replace('\'', ' ');

                // Words are taken in order up to the first stop word, and everything after it,
                // including a later season marker, is dropped. Example:
                // 'Show.Name.S02E05.HDTV.XviD.avi' keeps Show, Name and S02E05.
                string[] arrFileParts = fileName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> arrList = new List<string>();
                foreach (string part in arrFileParts)
                {
                    bool foundStopWord = false;
                    foreach (string stopWord in stopWords)
                    {
                        if (String.Compare(part, stopWord, true) == 0)
                        {
                            foundStopWord = true;
                            break;
                        }
                    }
                    if (foundStopWord)  break;
                    arrList.Add(part);
                }

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < arrList.Count; i++ )
                {
                    string trimmedItem = arrList[i].Trim();
                    // Four-digit words in the year range are left out of the title text.
                    if (Regex.IsMatch(trimmedItem, @"\b[1,2][9,0][0-9][0-9]\b"))
                    {
                        // year: 1900..2099
                        continue;
                    }

                    if (trimmedItem.Length <= 1) continue; // ignore single character (double characters are disabled due to Detective Monk)

                    sb.Append(trimmedItem);
                    // A space follows every kept word except the last list entry, so a skipped
                    // final word leaves a trailing space: 'Name 2010' gives 'Name '.
                    if (i < arrList.Count-1) sb.Append(' ');
                }

                // Trace: 'Show.Name.S02E05.HDTV.XviD.avi' becomes 'Show Name S02E05'; pattern 1
                // finds no x, pattern 2 matches S02E05, and the result is 'Show Name', 2, 5.
                detectedTitle = sb.ToString();
                return DetectSeasonEpisode(ref detectedTitle, ref detectedSeason, ref detectedEpisode);
            }
            catch (Exception)
            {
                // Any unexpected failure reports no detection, and the caller discards whatever
                // was set.
                return false;
            }
        }

        /// <summary>
        /// Only the tag is coloured; the previous colour is restored before the message, and the
        /// three writers below follow the same scheme.
        /// </summary>
        private static void WriteConsoleTip(string message)
        {
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("*** TIP *** ");
            Console.ForegroundColor = previous;
            Console.WriteLine(message);
        }

        private static void WriteConsoleInfo(string message)
        {
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("*** INFO *** ");
            Console.ForegroundColor = previous;
            Console.WriteLine(message);
        }

        private static void WriteConsoleError(string message)
        {
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write("*** ERROR *** ");
            Console.ForegroundColor = previous;
            Console.WriteLine(message);
        }

        private static void WriteConsoleWarning(string message)
        {
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("*** WARNING *** ");
            Console.ForegroundColor = previous;
            Console.WriteLine(message);
        }

        /// <summary>
        /// Shorthand that lets console output happen when no file path is given.
        /// </summary>
        private static bool WriteLog(LogLevel logLevel, string file, string message)
        {
            return WriteLog(logLevel, file, message, true);
        }

        /// <summary>
        /// Returns false only when building or writing the entry throws; messages below
        /// _applicationLogLevel return true with no output. A registered _writeLogHandler gets
        /// 'LEVEL: message' for every level that passes. Console and file are alternatives: with a
        /// file path nothing goes to the console.
        /// </summary>
        private static bool WriteLog(LogLevel logLevel, string file, string message, bool writeToConsole)
        {
            if (Convert.ToInt16(logLevel) < Convert.ToInt16(_applicationLogLevel))
                return true; // that's not a mistake - we didn't want to log, but it was successfull :)

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}: ", Enum.GetName(typeof(LogLevel), logLevel).ToUpper());
                sb.Append(message);

                // The handler gets the line before the newline is appended.
                if (_writeLogHandler != null) _writeLogHandler(null, sb.ToString());
                sb.AppendLine();

                if (String.IsNullOrEmpty(file))
                {
                    if (writeToConsole)
                    {
                        // Info, Tip, Warning and Error use the coloured writers with the bare
                        // message; Debug and Download print the 'LEVEL: message' text as it is.
                        if (logLevel == LogLevel.Info)
                            WriteConsoleInfo(message);
                        else if (logLevel == LogLevel.Tip)
                            WriteConsoleTip(message);
                        else if (logLevel == LogLevel.Warning)
                            WriteConsoleWarning(message);
                        else if (logLevel == LogLevel.Error)
                            WriteConsoleError(message);
                        else
                            Console.Write(sb.ToString());
                    }
                }
                else
                {
                    // Appends and creates the file if absent; a failure such as a missing
                    // directory makes WriteLog return false.
                    File.AppendAllText(file, sb.ToString());
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void RefreshUI(int left, int top, Status hashing, Status searching, Status downloading, int totalSubtitles)
        {
        }

        /// <summary>
        /// Prints the video checksum that the searches use; no session is needed, and errors set
        /// exit code -1 and go to standard error.
        /// </summary>
        [NConsoler.Action("calculates video hash and writes it to standard output")]
        public static void CalculateHash([NConsoler.Required(Description = "Path to video file")] string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    throw new Exception("File does not exist");

                string hash = Utility.Video.Checksum.Compute(filePath);
                
                Console.WriteLine(hash);
            }
            catch (Exception ex)
            {
                Environment.ExitCode = -1;
                Console.Error.WriteLine(String.Format("Error occured: {0}", ex.Message));
            }
        }

        [NConsoler.Action("displays information about the program")]
        public static void Info([NConsoler.Optional(false, Description = "Displays version information")] bool version)
        {
            // Prints only when /version is set; without it the action writes nothing.
            if (version)
            {
                // Reads the entry assembly's version, formatted as major.minor.build like the
                // banner.
                Console.WriteLine(String.Format("JaltaNo {0}.{1}.{2}", 
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build));
            }
        }

        /// <summary>
        /// Registers the client identity with the library, choosing the Unix variant on Mono,
        /// before NConsoler parses the arguments and invokes the matching [Action] method, so every
        /// login made by an action uses this identity.
        /// </summary>
        static void Main(string[] args)
        {
            if (IsRunningOnMono)
            {
                Daldelia.Lib.Session.Util.SetClientInfo("JaltaNo (Unix)", "<client-id-unix>");
            }
            else
            {
                Daldelia.Lib.Session.Util.SetClientInfo("JaltaNo", "<client-id>");
            }
            NConsoler.Consolery.Run(typeof(Program), args);
        }
        #endregion
    }
}
