/*
 * Watches the configured batch folders for video files that appear or are renamed, and searches
 * subtitles for each one. Separately, a background loop checks once a minute and starts a periodic
 * folder batch while the main window is inactive. Watcher events go to FileNotification, which
 * records each path once in _handledFiles and starts a thread that waits for the file to be free
 * before calling SearchSubtitles. Searches run one at a time under _searchLocker and drive the
 * shared search tab on the UI thread through callbacks. A file with no download is tried again an
 * hour later.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Daldelia.Types;
using static Daldelia.AppEvents;
using Daldelia.WPF;
using static Daldelia.WPF.DialogBatchSearch;

namespace Daldelia.MyUtility
{
    class MonitoredFolderAgent
    {
        private const int MINUTE = 60 * 1000; // milliseconds
        static List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Maps each queued path to false while it waits and to true once its search has started.
        /// No code in this class removes entries, so the watchers react to a path only once, and
        /// later attempts come only from the one-hour timer.
        /// </summary>
        static Dictionary<string, bool> _handledFiles = new Dictionary<string, bool>();
        static bool _periodicScanInitialized = false;
        /// <summary>
        /// Null means a scan is due as soon as the other conditions hold. It is reset to null
        /// whenever there is no session, the trial has expired or no folders are configured, so the
        /// first eligible minute after that starts a scan at once.
        /// </summary>
        static DateTime? _nextPeriodicScanUtc = null;
        /// <summary>
        /// Cache for the parsed frequency setting, filled on the first read of the property below.
        /// </summary>
        static int? _batchPeriodicMonitoredFoldersFrequency = null;

        /// <summary>
        /// Initialize monitoring of folders
        /// </summary>
        public static void Initialize()
        {
            // Starts the scan thread on the first call only, whether or not any folder exists.
            InitPeriodicScan();

            lock (_watchers)
            {
                // Each existing watcher is stopped and unsubscribed before it is disposed, so a
                // rebuild with changed settings leaves no old folder raising events into the
                // handlers.
                foreach (var watcher in _watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Created -= fsw_Created;
                    watcher.Renamed -= fsw_Renamed;
                    watcher.Changed -= fsw_Changed;
                    watcher.Dispose();
                }

                _watchers.Clear();

                var folders = SettingsProvider.Properties.BatchMonitoredFolders;

                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        // Each folder is set up in its own try, so a folder that fails to be
                        // watched does not stop the remaining folders.
                        try
                        {
                            // A folder that does not exist gets no watcher until Initialize runs
                            // again.
                            if (!Directory.Exists(folder))
                            {
                                continue;
                            }

                            var watcher = new FileSystemWatcher(folder, "*.*");
                            watcher.Created += fsw_Created;
                            watcher.Renamed += fsw_Renamed;
                            watcher.Changed += fsw_Changed;
                            watcher.IncludeSubdirectories = SettingsProvider.Properties.BatchScanRecursive;
                            // With only FileName and Attributes in the filter, Changed fires for
                            // attribute changes, while Created and Renamed cover files that appear
                            // under a new name.
                            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes;
                            _watchers.Add(watcher);

                            // Events are enabled last, after the handlers and the filter are in
                            // place.
                            watcher.EnableRaisingEvents = true;
                        }
                        catch{}
                    }
                }
            }            
        }

        private static void InitPeriodicScan()
        {
            // Double-checked test: the unlocked read avoids the lock on later calls, and the
            // second read inside the lock ensures that only one scan thread is started even when
            // two callers race.
            if (_periodicScanInitialized)
            {
                return;
            }

            lock (typeof(MonitoredFolderAgent))
            {
                if (_periodicScanInitialized)
                {
                    return;
                }

                _periodicScanInitialized = true;

                var thread = new Thread(PeriodicScanThread);
                thread.Name = "PeriodicScanThread";
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Scan interval in minutes, parsed once from settings. Text that is not an integer and
        /// negative values both become 0, and 0 turns periodic scans off because the scan loop
        /// requires a value above 0. For example "30" gives 30, while "-5" and "abc" both give 0.
        /// </summary>
        protected static int BatchPeriodicMonitoredFoldersFrequency
        {
            get
            {
                if (_batchPeriodicMonitoredFoldersFrequency == null)
                {
                    int frequency;

                    if(!Int32.TryParse(SettingsProvider.Properties.BatchPeriodicMonitoredFoldersFrequency, out frequency))
                    {
                        frequency = 0;
                    }

                    if (frequency < 0)
                    {
                        frequency = 0;
                    }

                    _batchPeriodicMonitoredFoldersFrequency = frequency;
                }

                return _batchPeriodicMonitoredFoldersFrequency.Value;
            }
        }

        /// <summary>
        /// Periodic monitoring counts as enabled when at least one monitored folder is configured;
        /// a settings read that throws counts as disabled.
        /// </summary>
        private static bool IsPeriodicMonitoringEnabled()
        {
            try
            {
                var folders = SettingsProvider.Properties.BatchMonitoredFolders;

                if (folders == null || folders.Length == 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loops once a minute until an exception ends it. A scan needs a session, configured
        /// folders, no running batch, an interval above 0 and a due time that has passed. When all
        /// hold, it posts work to the UI thread that, only while the main window is inactive, sets
        /// the next due time to now plus the interval and starts the monitored-folders batch. While
        /// the window stays active the due time is unchanged, so the check repeats every minute.
        /// </summary>
        private static void PeriodicScanThread()
        {
            try
            {
                while (true)
                {
                    if (Globals.Session == Guid.Empty || Globals.TrialExpired)
                    {
                        _nextPeriodicScanUtc = null;
                    }
                    else if (!IsPeriodicMonitoringEnabled())
                    {
                        _nextPeriodicScanUtc = null;
                    }
                    else if (!Globals.BatchInProgress && BatchPeriodicMonitoredFoldersFrequency > 0 &&
                        (_nextPeriodicScanUtc == null || DateTime.UtcNow > _nextPeriodicScanUtc.Value))
                    {
                        if (Globals.MainForm != null)
                        {
                            // BeginInvoke queues the work without waiting, so this loop keeps its
                            // one-minute rhythm while the UI thread decides whether to scan.
                            Globals.MainForm.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if (!Globals.MainForm.IsActive)
                                    {
                                        _nextPeriodicScanUtc = DateTime.UtcNow.AddMinutes(BatchPeriodicMonitoredFoldersFrequency);
                                        Globals.Instance.Events.OnBatchNotification(new BatchNotificationArgs(string.Format("Due to Daldelia inactivity we are scheduling periodic scan of monitored folders. Next scan is scheduled after: {0}. You can change this frequency in \"batch / advanced options / rescan monitored folders every X minutes\".", _nextPeriodicScanUtc.Value.ToLocalTime()), BatchNotificationLevel.Debug, Source.PeriodicMonitoredFolderAgent));
                                        Globals.MainForm.StartPeriodicMonitoredFoldersBatch();
                                    }
                                }));
                        }
                    }

                    Thread.Sleep(MINUTE);
                }
            }
            catch (Exception exc)
            {
                // The exception is reported and the loop ends. _periodicScanInitialized stays
                // true, so InitPeriodicScan will not start another thread.
                Globals.Instance.Events.OnDebugMessage(exc.ToString());
            }
        }

        static void fsw_Deleted(object sender, FileSystemEventArgs e)
        {
            FileNotification(e.FullPath);
        }

        static void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            FileNotification(e.FullPath);
        }

        static void fsw_Renamed(object sender, RenamedEventArgs e)
        {
            FileNotification(e.FullPath);
        }

        static void fsw_Created(object sender, FileSystemEventArgs e)
        {            
            FileNotification(e.FullPath);
        }

        /// <summary>
        /// Entry point for the watcher events. A path is queued only if it is not yet in
        /// _handledFiles, is a supported video file and does not match the ignore pattern. A
        /// background thread then waits for the file to be free before searching. Repeated events
        /// for a path that is already queued return at the first check.
        /// </summary>
        static void FileNotification(string path)
        {
            lock (_handledFiles)
            {
                if (_handledFiles.ContainsKey(path))
                {
                    return;
                }
            }

            if (!Globals.IsVideoFileSupported(path))
            {
                return;
            }

            var file = new FileInfo(path);

            if (DaldeliaAutomation.FilenameMatchesIgnorePattern(file))
            {
                return;
            }

            // The lock is released between the membership check and this Add, so another event
            // thread may have added the same path meanwhile; the resulting duplicate-key exception
            // is swallowed.
            try
            {
                lock (_handledFiles)
                {
                    _handledFiles.Add(path, false);
                }
            }
            catch { }

            var thread = new Thread(FileReadyThread);
            thread.IsBackground = true;            
            thread.Start(path);
        }

        static readonly object _searchLocker = new object();

        /// <summary>
        /// Runs on a FileReadyThread worker rather than the UI thread, because it blocks until the
        /// UI-side search and downloads report back.
        /// </summary>
        static void SearchSubtitles(string file)
        {
            bool registered;
            lock (_handledFiles)
            {
                registered = _handledFiles.ContainsKey(file);
            }

            // Only paths queued by FileNotification are searched.
            if (!registered)
            {
                return;
            }

            if (Globals.MainForm == null || Globals.MainForm.tabSearch == null)
            {
                return;
            }

            // While a batch runs, the file is not searched now. Passing null stats makes
            // OnSearchAndDownloadCompleted schedule another attempt in an hour, provided the file
            // still exists.
            if (Globals.BatchInProgress)
            {
                OnSearchAndDownloadCompleted(file, null);                
                return;
            }

            var tabSearch = Globals.MainForm.tabSearch;

            // The search tab is shared UI state, so searches are serialized: the lock is held until
            // the search and its downloads have ended.
            lock (_searchLocker)
            using (var searchEnded = new ManualResetEvent(false))
            {
                // mark as handled
                lock (_handledFiles)
                {
                    // The entry already exists from FileNotification, so this is an update rather
                    // than an add.
                    _handledFiles[file] = true;
                }

                try
                {    
                    // Returning here skips the completion handler, so a video that already has a
                    // subtitle is not rescheduled.
                    if (DaldeliaAutomation.VideoAreadyHasSubtitle(new FileInfo(file)))
                    {
                        Globals.Instance.Events.OnBatchNotification(new BatchNotificationArgs(string.Format("Video in monitored folder already has subtitle, skipping: '{0}'", file), BatchNotificationLevel.Debug, Source.MonitoredFolderAgent));
                        return;
                    }

                    Globals.Instance.Events.OnBatchNotification(new BatchNotificationArgs(string.Format("Searching subtitles for video in monitored folder: '{0}'", file), BatchNotificationLevel.Debug, Source.MonitoredFolderAgent));

                    // Invoke runs the form work synchronously on the UI thread, but the search and
                    // downloads finish later through callbacks. That is why completion is
                    // signalled through searchEnded rather than by Invoke returning.
                    Globals.MainForm.Dispatcher.Invoke(new Action(() =>
                        {
                            tabSearch.ClearForm(autoClear: true);

                            tabSearch.AutoDetectTitleAndSearch(file, false, success =>
                                {                                    
                                    if (success)
                                    {
                                        var languages = SettingsProvider.Properties.BatchTryEnsureLanguages2;

                                        // An empty language setting becomes a single Unknown
                                        // entry, which DownloadLanguage treats as "take the first
                                        // subtitle in any language".
                                        if (languages == null || languages.Length == 0)
                                        {
                                            languages = new [] { SubtitleLanguage.Unknown };
                                        }

                                       DownloadLanguage(new Queue<SubtitleLanguage>(languages), new SubtitleStats() { Downloads = 0 }, stats =>
                                       {
                                           OnSearchAndDownloadCompleted(file, stats);
                                           searchEnded.Set();
                                       });
                                        
                                    }
                                    else
                                    {
                                        OnSearchAndDownloadCompleted(file, null);
                                        searchEnded.Set();
                                    }
                                });
                        }));                    
                    // Blocks this worker until one of the callbacks above calls Set. Meanwhile
                    // _searchLocker stays held, so no other file uses the search tab.
                    searchEnded.WaitOne();
                }
                catch
                {
                    // we don't care about MonitoredFolderAgent failures
                }
            }
        }

        /// <summary>
        /// Mutable counter shared by the whole chain of DownloadLanguage calls for one file.
        /// </summary>
        class SubtitleStats
        {
            public int Downloads {get; set;}
        }

        /// <summary>
        /// Called once per file after a search attempt. Null stats (failed search or running batch)
        /// or zero downloads lead to another attempt one hour later, as long as the file exists. At
        /// least one download ends the handling of that path.
        /// </summary>
        private static void OnSearchAndDownloadCompleted(string path, SubtitleStats stats)
        {
            if (stats == null || stats.Downloads == 0)
            {
                if (!File.Exists(path))
                {
                    // nothing to do
                    return;
                }

                // no matches, we must check this file again in an hour:

                var scheduledDueUtc = DateTime.UtcNow.AddHours(1);
                var dueDelay = scheduledDueUtc - DateTime.UtcNow;
                if (dueDelay >= TimeSpan.Zero)
                {
                    Globals.Instance.Events.OnBatchNotification(new BatchNotificationArgs(string.Format("Rescheduling subtitle search for file at {1}: '{0}'", path, scheduledDueUtc.ToLocalTime()), BatchNotificationLevel.Debug, Source.MonitoredFolderAgent));
                    // The timer variable exists before the timer is created, so the callback can
                    // capture it and dispose it after its single run; the infinite period makes it
                    // fire once. The path stays in _handledFiles, so the new FileReadyThread
                    // passes the registration check in SearchSubtitles.
                    Timer timer = null;
                    timer = new Timer(new TimerCallback(state =>
                        {
                            try
                            {
                                var thread = new Thread(FileReadyThread);
                                thread.IsBackground = true;
                                thread.Start(path);
                                timer.Dispose();
                            }
                            catch { }
                        }), null, dueDelay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Downloads one subtitle per queued language, in queue order, by recursing from each
        /// success or failure callback; the counter rises only on success. For languages [A, B]
        /// where A succeeds and B fails, Downloads ends at 1 and onCompleted runs once, when the
        /// queue is empty.
        /// </summary>
        static void DownloadLanguage(Queue<SubtitleLanguage> batchLanguageQueue, SubtitleStats stats, Action<SubtitleStats> onCompleted)
        {
            if (batchLanguageQueue == null || batchLanguageQueue.Count == 0)
            {
                if (onCompleted != null)
                {
                    onCompleted(stats);
                }

                return;
            }

            var tabSearch = Globals.MainForm.tabSearch;
            
            var batchLanguage = batchLanguageQueue.Dequeue();

            // Unknown asks the search tab for its first result in any language; any other value
            // asks for the first result in that language.
            if (batchLanguage == SubtitleLanguage.Unknown)
            {                
                tabSearch.DownloadFirstSubtitle(batchMode: false, onDownloadSuccess: () =>
                    {
                        ++stats.Downloads;
                        DownloadLanguage(batchLanguageQueue, stats, onCompleted);
                    },
                    onDownloadFailed: () =>
                    {
                        DownloadLanguage(batchLanguageQueue, stats, onCompleted);
                    });
            }
            else
            {
                tabSearch.DownloadFirstSubtitleForLanguage(language: batchLanguage, batchMode: false, onDownloadSuccess: () =>
                    {
                        ++stats.Downloads;
                        DownloadLanguage(batchLanguageQueue, stats, onCompleted);
                    },
                    onDownloadFailed: () =>
                    {
                        DownloadLanguage(batchLanguageQueue, stats, onCompleted);
                    });
            }
        }

        /// <summary>
        /// Waits for a file to become free, checking every 5 seconds for at most 15 minutes (0.25
        /// hours), and gives up if the file disappears. Once the file is free and still present, it
        /// starts the subtitle search. Any exception ends the thread quietly.
        /// </summary>
        static void FileReadyThread(object args)
        {
            var path = args as string;

            if (String.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                var begin = DateTime.UtcNow;

                while (true)
                {
                    var diff = DateTime.UtcNow - begin;

                    if (diff.TotalHours > 0.25)
                    {
                        // to long to wait for file
                        return;
                    }

                    if (!IsFileLocked(path))
                    {
                        break;
                    }

                    if (!File.Exists(path))
                    {
                        return;
                    }

                    Thread.Sleep(5000);
                }

                // check again if file exists, just in case
                if (!File.Exists(path))
                {
                    return;
                }

                SearchSubtitles(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Probes a file by opening it exclusively for reading and writing. An IOException means
        /// another process holds the file or it is gone, and counts as locked. Any other failure,
        /// such as denied write access to a read-only file, leads to a second probe that opens the
        /// file for shared reading; only a failure there counts as locked.
        /// </summary>
        static bool IsFileLocked(string filepath)
        {
            //If you are checking for the existence of the file to avoid an exception, you are prone to a race condition anyway. 
            // Just skip that and react to the exception when the file is found to not exist. 
            
            FileStream stream = null;
            bool readOnly = false;

            //shared: http://stackoverflow.com/questions/11619146/need-to-set-fileaccess-but-filemode-is-open-is-not-allowed

            // The FileAccess enumeration does not have a flags attribute, so test for Write and ReadWrite access, which are not
            // valid for a read-only file, in addition to test whether the file exists:
            // http://stackoverflow.com/questions/1304/how-to-check-for-file-lock

            try
            {
                stream = new FileStream(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                                
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)               
                return true;
            }
            catch
            {
                readOnly = true;               
            }
            finally
            {
                // The probe stream is closed at once, so the check itself does not keep the file
                // locked.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
            }

            if (readOnly == true)
            {
                try
                {
                    stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read); 
                }
                catch
                {
                    return true;
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                        stream = null;
                    }
                }
            }
            //file is not locked
            return false;
        }
    }
}
