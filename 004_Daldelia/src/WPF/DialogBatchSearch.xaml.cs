/*
 * Runs a batch subtitle search over a list of folders and shows its progress in a dialog. When the
 * dialog is shown it creates one shared DaldeliaAutomation. The automation walks each folder's
 * video files one at a time and skips files whose names match an ignore pattern, files checked
 * recently according to a per-file history kept on disk, and videos that already have a subtitle
 * file next to them. It hands each remaining file to the main window's search tab, which detects a
 * title, searches, and downloads subtitles in the configured languages. Each step continues from
 * the callback of the previous one, so files are handled strictly in sequence; progress and
 * completion come back through events that the dialog passes to the UI thread. Cancelling or
 * closing the dialog stops the chain, saves the history and releases the shared automation so that
 * a new batch can start.
 */
using MahApps.Metro.Controls;
using Daldelia.MyTypes;
using Daldelia.MyUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Daldelia.Types;
using static Daldelia.AppEvents;
using System.Globalization;

namespace Daldelia.WPF
{   
    public partial class DialogBatchSearch : BaseInlineWindow, IDialogClose
    {
        /// <summary>
        /// Guards FreeResources, which both the second button and Closing call, so unsubscribing
        /// and cancelling happen once per dialog instance.
        /// </summary>
        private bool _resourcesFreed = false;
        /// <summary>
        /// Set by the notification handler when any file of the run was skipped as recently
        /// searched. Read when the run is done to decide whether to show the tip about clearing the
        /// history.
        /// </summary>
        private bool _fileSearchSkippedBecauseItWasRecentlySearched = false;
        /// <summary>
        /// Floor for the progress bars while a run is going, so a bar shows a sliver rather than
        /// nothing at the first directory or file.
        /// </summary>
        private const double MIN_PROGRESS_VAL = 1;

        /// <summary>
        /// Static, so all instances of the dialog share it. OnDialogShown starts a new run only
        /// while it is null, and both the Done handler and FreeResources set it back to null.
        /// </summary>
        internal static DaldeliaAutomation _automation;

        public DialogBatchSearch()
        {
            InitializeComponent();
            
            // The handler stays attached until FreeResources removes it. Its only effect is to
            // record the recently-searched skip code.
            Globals.Instance.Events.BatchNotification += Events_BatchNotification;            
        }

        private void Events_BatchNotification(object sender, AppEvents.BatchNotificationArgs e)
        {
            if (e.Source == Source.MonitoredFolderAgent || e.Source == Source.PeriodicMonitoredFolderAgent)
            {
                //ignore MonitoredFolderAgent becase it sends large amounts of events
                return;
            }

            // Notifications without a code are plain messages; only the skip code matters here.
            // The flag is only ever set here and is cleared on the next OnDialogShown.
            if (e.Code.HasValue)
            {
                if (e.Code.Value == BatchNotificationCode.FileSearchSkippedBecauseItWasRecentlySearched)
                {
                    _fileSearchSkippedBecauseItWasRecentlySearched = true;
                }
            }            
        }

        /// <summary>
        /// Builds the display text of a notification. Start and stop messages are shown as they
        /// are; the others get their level name in capitals as a prefix, so level Debug with
        /// message "x" gives "DEBUG: x".
        /// </summary>
        internal static string FormatBatchNotification(BatchNotificationArgs e)
        {
            if (e.Level == BatchNotificationLevel.StartStop)
            {
                return e.Message;
            }
            else
            {
                // Enum.GetName returns null for a value that is not a named member, which then
                // shows as UNKNOWN.
                string level = Enum.GetName(typeof(BatchNotificationLevel), e.Level);
                if (String.IsNullOrWhiteSpace(level))
                {
                    level = "UNKNOWN";
                }
                else
                {
                    level = level.ToUpper();
                }
                return string.Format("{0}: {1}", level, e.Message);
            }
        }

        /// <summary>
        /// Detaches this dialog from the global notification event. If a run exists, it also
        /// cancels the run and removes its handlers before clearing the shared automation.
        /// </summary>
        private void FreeResources()
        {
            if (_resourcesFreed)
            {
                return;
            }
            _resourcesFreed = true;
            Globals.Instance.Events.BatchNotification -= Events_BatchNotification;
            if (_automation != null)
            {
                // Cancel works on the search tab; any exception there is swallowed so that the
                // handlers are still detached and the shared state is still reset.
                try
                {
                    _automation.Cancel();
                }
                catch { }
                _automation.BeforeSearchingFiles -= _automation_BeforeSearchingFiles;
                _automation.Done -= _automation_Done;
                _automation.ProgressUpdate -= _automation_ProgressUpdate;
                // A cancelled run never raises Done: it is let go here, so that the next batch and the monitored
                // folders can run.
                _automation = null;
                Globals.BatchInProgress = false;
            }
        }

        internal override void OnDialogShown()
        {
            base.OnDialogShown();

            // Reset for each showing, so a tip from an earlier run is not repeated.
            _fileSearchSkippedBecauseItWasRecentlySearched = false;

            SetTitle("searching subtitles", null, true);
            SetupButtons(null, "cancel");
            progressFile.Value = MIN_PROGRESS_VAL;
            progressDir.Value = MIN_PROGRESS_VAL;

            // A run starts only when there are folders and no other run holds the shared
            // automation. Otherwise the bars are filled at once so the dialog can be closed.
            if (Folders != null &&
                Folders.Length > 0 &&
                _automation == null)
            {                
                _automation = new DaldeliaAutomation();
                _automation.BeforeSearchingFiles += _automation_BeforeSearchingFiles;
                _automation.Done += _automation_Done;
                _automation.ProgressUpdate += _automation_ProgressUpdate;
                // SearchDirs runs synchronously up to the first directory scan, which it awaits on
                // a pool thread, so this call returns quickly. It throws if the search tab or the
                // folders are missing.
                _automation.SearchDirs(Folders);
            }
            else
            {
                //we already should be done so allow closing
                progressFile.Value = 100;
                progressDir.Value = 100;
            }
        }

        private void _automation_BeforeSearchingFiles(object sender, DaldeliaAutomation.BeforeSearchingFilesEventArgs e)
        {
            // Dispatcher.Invoke is used because the event is raised on the thread running
            // SearchNextDir, and after the first directory that is a pool thread.
            Dispatcher.Invoke(new Action(() =>
            {
                tbDir.Text = e.DirectoryInfo.FullName;
                tbFile.Text = "scanning, please wait...";
            }));
        }

        /// <summary>
        /// Indices arrive zero-based and are shown one-based, while the bars use the zero-based
        /// index, so they show completed work. Example: iDir 2 of 4 directories shows "3 / 4" with
        /// the directory bar at 50; iFile 0 of 10 computes 0, which is raised to MIN_PROGRESS_VAL.
        /// </summary>
        private void _automation_ProgressUpdate(int iDir, int iTotalDirs, string currentDir, int iFile, int iTotalFilesInDir, string currentFile, int totalDownloads, bool isDone)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                tbDir.Text = String.Format("{0} / {1} -> {2}", iDir + 1, iTotalDirs, currentDir);
                tbDir.ToolTip = tbDir.Text;
                tbFile.Text = String.Format("{0} / {1} -> {2}", iFile + 1, iTotalFilesInDir, currentFile);
                tbFile.ToolTip = tbFile.Text;
                tbDownloads.Text = totalDownloads.ToString(CultureInfo.InvariantCulture);

                if (isDone)
                {
                    progressFile.Value = 100;
                    progressDir.Value = 100;
                }
                else
                {
                    // A zero total would divide by zero, so an empty count shows an empty bar
                    // instead.
                    if (iTotalDirs > 0)
                    {
                        double val = (iDir) * 100d / iTotalDirs;
                        if (val < MIN_PROGRESS_VAL)
                        {
                            val = MIN_PROGRESS_VAL;
                        }
                        progressDir.Value = val;
                    }
                    else
                    {
                        progressDir.Value = 0;
                    }                    

                    if (iTotalFilesInDir > 0)
                    {
                        double val = (iFile) * 100d / iTotalFilesInDir;
                        if (val < MIN_PROGRESS_VAL)
                        {
                            val = MIN_PROGRESS_VAL;
                        }
                        progressFile.Value = val;
                    }
                    else
                    {
                        progressFile.Value = 0;
                    }
                }
            }));
        }

        /// <summary>
        /// Raised on whatever thread finishes the last directory, so the shared state is reset at
        /// once and the UI work is queued with BeginInvoke.
        /// </summary>
        private void _automation_Done(object sender, EventArgs e)
        {
            Globals.BatchInProgress = false;
            _automation = null;            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_fileSearchSkippedBecauseItWasRecentlySearched)
                {                    
                    // Sent with source Batch and no code, so this dialog's own handler receives it
                    // but changes nothing.
                    Globals.Instance.Events.OnBatchNotification(
                        new BatchNotificationArgs(
                            "if you would like to search again recently processed files, please go to 'batch / advanced options' and click 'clear recent search history'",
                            BatchNotificationLevel.Tip,
                            Source.Batch));
                }

                progressFile.Value = 100;
                progressDir.Value = 100;
                // The second button now reads "done". It still goes to OnBtn2Click, which closes
                // the dialog.
                SetupButtons(null, "done");                
            }));
        }

        /// <summary>
        /// Directories for the next run. They must be set before the dialog is shown, because
        /// OnDialogShown reads them.
        /// </summary>
        public string[] Folders
        {
            get;
            set;
        }              

        /// <summary>
        /// Handles the second button in both its "cancel" and "done" states. Cancel marks the run
        /// as cancelled, so the second call made inside FreeResources returns at once.
        /// </summary>
        internal override void OnBtn2Click()
        {
            base.OnBtn2Click();

            if (_automation != null)
            {
                _automation.Cancel();
            }

            FreeResources();
            CloseAll();            
        }

        /// <summary>
        /// Exposes where the history file lives, a path built from Globals.LocalDaldeliaData.
        /// </summary>
        internal static string RecentSearchHistoryFilePath
        {
            get { return History.FilePath; }
        }

        /// <summary>
        /// Per-file record of when each video was last searched and how many times. It is keyed by
        /// the lowercased full path and stored one line per file, and it decides how long a file is
        /// skipped before it is searched again.
        /// </summary>
        private class History
        {
            /// <summary>
            /// The finalizer gives unsaved changes a last chance to be written when the instance is
            /// collected.
            /// </summary>
            ~History()
            {
                TryPersist();
            }

            private const string FileName = "Daldelia.Batch.dat";
            /// <summary>
            /// Keyed by the lowercased path so lookups ignore case; the entry keeps the path as it
            /// was first seen.
            /// </summary>
            private readonly ConcurrentDictionary<string, Entry> _entryByFilePathLC = new ConcurrentDictionary<string, Entry>();
            /// <summary>
            /// Set by every AddOrUpdateEntry call with a non-blank path and cleared only after a
            /// successful write, so TryPersist skips the file when nothing changed.
            /// </summary>
            private bool _isChanged = false;
            
            private static string _filePath = null;
            internal static string FilePath
            {
                get
                {
                    if (_filePath == null)
                    {                        
                        // Resolved once and cached for the process: Globals.LocalDaldeliaData,
                        // then App, then the file name.
                        _filePath = System.IO.Path.Combine(Globals.LocalDaldeliaData, "App", FileName);                        
                    }
                    return _filePath;
                }
            }

            /// <summary>
            /// One history line: the path, the last check time as UTC ticks and the number of
            /// searches, joined by Separator.
            /// </summary>
            private class Entry
            {
                private const string Separator = "|";

                public string FilePath { get; set; }
                public DateTime LastCheckUtc { get; set; }
                public byte NumberOfSearches { get; set; }

                /// <summary>
                /// Lenient parser. A blank line or any exception gives null, so the loader skips
                /// that line; missing or bad fields fall back to defaults rather than rejecting the
                /// line.
                /// </summary>
                public static Entry TryParseFromString(string line)
                {
                    try
                    {
                        if (String.IsNullOrWhiteSpace(line))
                        {
                            return null;
                        }

                        // Empty tokens are dropped, so an empty field shifts the fields after it
                        // one place left.
                        string[] tokens = line.Split(new string[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens == null ||
                            tokens.Length == 0)
                        {
                            return null;
                        }

                        string filePath = tokens[0];

                        DateTime lastCheckUtc;
                        if (tokens.Length > 1)
                        {
                            long l;
                            if (!Int64.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                            {
                                // A time that cannot be read counts as checked now, which delays
                                // the next search.
                                lastCheckUtc = DateTime.UtcNow;
                            }
                            else
                            {
                                try
                                {
                                    // Ticks outside the DateTime range make the constructor throw,
                                    // which is caught below.
                                    lastCheckUtc = new DateTime(l, DateTimeKind.Utc);
                                }
                                catch
                                {
                                    lastCheckUtc = DateTime.UtcNow;    
                                }
                            }
                        }
                        else
                        {
                            lastCheckUtc = DateTime.UtcNow;
                        }

                        byte numberOfSearches;
                        if (tokens.Length > 2)
                        {
                            if (!Byte.TryParse(tokens[2], out numberOfSearches))
                            {
                                // An unreadable count, for example one above 255, is treated as
                                // the maximum and so gives the longest wait.
                                numberOfSearches = 255;//max
                            }
                        }
                        else
                        {
                            numberOfSearches = 0;//no matches found previously
                        }

                        return new Entry()
                        {
                            FilePath = filePath,
                            LastCheckUtc = lastCheckUtc,
                            NumberOfSearches = numberOfSearches
                        };
                    }
                    catch
                    {
                        return null;
                    }
                }

                /// <summary>
                /// Writes the format that TryParseFromString reads: a file checked with 3 searches
                /// becomes "path|ticks|3".
                /// </summary>
                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(this.FilePath);
                    sb.Append(Separator);
                    sb.Append(this.LastCheckUtc.Ticks);
                    sb.Append(Separator);
                    sb.Append(this.NumberOfSearches);
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Loads the file once. Unreadable lines are dropped, and for paths that differ only in
            /// case the first line wins because TryAdd keeps the existing key. An I/O error stops
            /// loading and keeps what was read so far.
            /// </summary>
            public History()
            {
                //load existing data
                try
                {
                    _isChanged = false;
                    if (!File.Exists(FilePath))
                    {
                        return;
                    }

                    using (StreamReader sr = new StreamReader(FilePath, Encoding.UTF8))
                    {
                        while (true)
                        {
                            String line = sr.ReadLine();
                            if (line == null)
                                break;
                            
                            Entry e = Entry.TryParseFromString(line);
                            if (e != null)
                            {
                                _entryByFilePathLC.TryAdd(e.FilePath.ToLower(), e);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns whether the file is still in its waiting period, which is 30 minutes per
            /// recorded search after the last check. Example: 2 searches with the last check at
            /// 10:00 UTC give 11:00; before then the file is skipped, and nextSearchAt reports
            /// 11:00 in local time. A blank path is always reported as recent, so it is skipped.
            /// </summary>
            public bool WasRecentlyProcessed(string filePath, out DateTime? nextSearchAt)
            {
                if (String.IsNullOrWhiteSpace(filePath))
                {
                    nextSearchAt = null;
                    return true;
                }
                
                string filePathLC = filePath.ToLower();
                Entry e;
                // An unknown path is not recent. An entry with 0 searches has a next time equal to
                // its last check, so it is not skipped either.
                if (_entryByFilePathLC.TryGetValue(filePathLC, out e) &&
                    e != null)
                {
                    byte numberOfSearches = e.NumberOfSearches;
                    // A byte times an int is int arithmetic. The largest count, 255, gives 7650
                    // minutes, about five and a third days.
                    DateTime nxtSearchAt = e.LastCheckUtc.AddMinutes(numberOfSearches * 30);//wait 30 min per previous search
                    nextSearchAt = nxtSearchAt.ToLocalTime();
                    return DateTime.UtcNow < nxtSearchAt;
                }
                else
                {
                    nextSearchAt = null;
                    return false;
                }
            }

            /// <summary>
            /// Records a check of the file at the current time. A known file either jumps to 255
            /// searches when a subtitle is present, giving the longest wait, or gains one search,
            /// capped at 255. A file not yet in the history is added with 0 searches.
            /// </summary>
            public void AddOrUpdateEntry(string filePath, bool subtitleAvailable)
            {
                if (String.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }

                _isChanged = true;

                string filePathLC = filePath.ToLower();
                Entry e;
                if (_entryByFilePathLC.TryGetValue(filePathLC, out e) &&
                    e != null)
                {
                    e.LastCheckUtc = DateTime.UtcNow;
                    if (subtitleAvailable)
                    {
                        e.NumberOfSearches = byte.MaxValue;//max
                    }
                    else
                    {
                        // Computed as an int so that 255 + 1 is caught by the cap instead of
                        // wrapping to 0 in a byte.
                        int numberOfSearches = e.NumberOfSearches + 1;
                        if (numberOfSearches > byte.MaxValue)
                        {
                            e.NumberOfSearches = byte.MaxValue;//max
                        }
                        else
                        {
                            e.NumberOfSearches = Convert.ToByte(numberOfSearches);
                        }
                    }
                }
                else
                {
                    e = new Entry()
                    {
                        FilePath = filePath,
                        LastCheckUtc = DateTime.UtcNow,
                    };

                    //add
                    _entryByFilePathLC.TryAdd(filePathLC, e);
                }
            }

            /// <summary>
            /// Rewrites the whole file from the dictionary. On any write error it returns false and
            /// keeps the changed flag, so a later call can retry.
            /// </summary>
            public bool TryPersist()
            {
                if (!_isChanged)
                {
                    return true;
                }

                // Checked again under a lock on the instance, because Cancel, the end of a run and
                // the finalizer can call this from different threads.
                lock (this)
                {
                    if (!_isChanged)
                    {
                        return true;
                    }

                    try
                    {
                        using (StreamWriter sw = new StreamWriter(FilePath, false, Encoding.UTF8))
                        {
                            foreach (var kvp in _entryByFilePathLC)
                            {
                                sw.WriteLine(kvp.Value.ToString());
                            }
                        }
                        _isChanged = false;
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Drives one batch run. It scans the given directories for video files and feeds them one
        /// at a time to the main window's search tab, starting each step from the callback of the
        /// one before.
        /// </summary>
        internal class DaldeliaAutomation
        {            
            private TabSearch _tabSearch;
            private readonly History _history;

            public DaldeliaAutomation()
            {                
                // Each run loads the history from disk afresh.
                _history = new History();
                // Clears the static cache so the ignore list is read again from the settings for
                // this run.
                _ignoreFilenames = null;
            }
         
            private static string[] _ignoreFilenames = null;
            /// <summary>
            /// Reads the ignore patterns from BatchAdvanced once per run. A null result or an
            /// exception yields an empty list, so nothing is ignored.
            /// </summary>
            internal static string[] IgnoreFilenames
            {
                get
                {
                    if (_ignoreFilenames == null)
                    {
                        try
                        {
                            _ignoreFilenames = BatchAdvanced.GetEffectiveIgnoreFilenames();
                            if (_ignoreFilenames == null)
                            {
                                _ignoreFilenames = new string[0];
                            }
                        }
                        catch
                        {
                            _ignoreFilenames = new string[0];
                        }
                    }

                    return _ignoreFilenames;
                }
            }

            #region -- Actions --

            /// <summary>
            /// Once set, SearchNextDir and SearchNextFile stop the chain at their next cancel
            /// check.
            /// </summary>
            private bool _isCanceled = false;
            private bool _isDone = false;

            public event EventHandler Done;
            public event ProgressHandler ProgressUpdate;
            public event EventHandler<BeforeSearchingFilesEventArgs> BeforeSearchingFiles;

            /// <summary>
            /// Ends the session: sends the session-ended notification, stops later steps, saves the
            /// history, and cancels and clears the running search on the tab. A second call returns
            /// at once.
            /// </summary>
            public void Cancel()
            {
                if (_isCanceled)
                {
                    return;
                }
                NotifySessionEnded();
                _isCanceled = true;
                _history.TryPersist();
                _tabSearch.CancelSearch(true);
                _tabSearch.ClearForm(true);
            }

            /// <summary>
            /// Starts a run: takes the main window's search tab, resets the counters and begins
            /// with the first directory. Throws when the tab or the directory list is missing.
            /// </summary>
            public void SearchDirs(string[] dirs)
            {
                _tabSearch = Globals.MainForm.tabSearch;
                
                if (_tabSearch == null)
                {
                    throw new Exception("Could not automate job.");
                }

                if (dirs == null || dirs.Length == 0)
                {
                    throw new Exception("At least one directory expected.");
                }

                //save parameter values
                this._dirs = dirs;

                //init values
                this._currentDir = 0;
                this._currentFile = 0;
                this._downloads = 0;
                this._isDone = false;

                SearchNextDir();
            }
                        
            /// <summary>
            /// Turns a wildcard pattern into a case-insensitive regex and tests it against the file
            /// name. Runs of wildcards collapse to one "*", so "???*" becomes "*" and matches
            /// everything. Otherwise dots are escaped, "*" becomes ".*", "?" becomes ".", and the
            /// result is wrapped in word boundaries, so "*sample*" becomes \b.*sample.*\b and
            /// matches "Movie.Sample.mkv". Other regex characters pass through unescaped.
            /// </summary>
            private static bool FilenameMatchesPattern(string filename, string pattern)
            {
                //normalize               
                StringBuilder sbPattern = new StringBuilder(pattern);
                while (sbPattern.ToString().IndexOf("?*") != -1)
                {
                    sbPattern.Replace("?*", "*");
                }
                while (sbPattern.ToString().IndexOf("*?") != -1)
                {
                    sbPattern.Replace("*?", "*");
                }
                while (sbPattern.ToString().IndexOf("**") != -1)
                {
                    sbPattern.Replace("**", "*");
                }
                if (sbPattern.ToString().Equals("*"))
                    pattern = ".*";
                else
                {
                    // Dots are escaped before "*" is rewritten, so the dots added by ".*" stay
                    // wildcards.
                    sbPattern.Replace(".", "\\.");
                    sbPattern.Replace("*", ".*");
                    sbPattern.Replace("?", ".");
                    sbPattern.Insert(0, "\\b");
                    sbPattern.Append("\\b");
                    pattern = sbPattern.ToString();
                }
                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                return regex.IsMatch(filename);
            }
            
            /// <summary>
            /// Signature of ProgressUpdate: zero-based directory and file indices with their
            /// totals, the current paths, the running download count and whether the run has
            /// finished.
            /// </summary>
            public delegate void ProgressHandler(int iDir, int iTotalDirs, string currentDir, int iFile, int iTotalFilesInDir, string currentFile, int totalDownloads, bool isDone);

            /// <summary>
            /// _currentDir and _currentFile already point past the item being worked on, so one is
            /// subtracted to get its index. Nothing is raised while either index is out of range.
            /// </summary>
            private void UpdateProgress()
            {            
                if (ProgressUpdate != null)
                {
                    int iDir = this._currentDir - 1;
                    int iFile = this._currentFile - 1;
                    if (iDir < 0 || iDir >= this._dirs.Length)                        
                    {
                        return;
                    }
                    if (iFile < 0 || iFile >= this._files.Length)
                    {
                        return;
                    }
                    ProgressUpdate(iDir, this._dirs.Length, _dirs[iDir], iFile, this._files.Length, _files[iFile].FullName, this._downloads, this._isDone);
                }
            }

            private bool _notifySessionEnded = false;
            /// <summary>
            /// Sends the session-ended message at most once per run, whether the run finished or
            /// was cancelled. The message carries the local time and the download count.
            /// </summary>
            private void NotifySessionEnded()
            {
                if (_notifySessionEnded)
                {
                    return;
                }
                _notifySessionEnded = true;
                Globals.Instance.Events.OnBatchNotification(new BatchNotificationArgs(
                    String.Format("Session ended: {0}, total subtitle downloads: {1}", DateTime.Now.ToString(), _downloads),
                    BatchNotificationLevel.StartStop,
                    Source.Batch));
            }

            /// <summary>
            /// The directory is scanned on a pool thread, and because of ConfigureAwait(false) the
            /// chain then continues on a pool thread rather than the caller's thread. When all
            /// directories are used up, it marks the run done, saves the history, sends the end
            /// message and raises Done.
            /// </summary>
            private async void SearchNextDir()
            {
                if (_currentDir >= _dirs.Length)
                {
                    //DONE!
                    _isDone = true;
                    _history.TryPersist();
                    NotifySessionEnded();
                    if (this.Done != null)
                    {
                        Done(this, null);
                    }
                    return;
                }
                else if (_isCanceled)
                {
                    return;
                }

                // Post-increment: _currentDir now points at the next directory, which
                // UpdateProgress relies on.
                string dir = _dirs[_currentDir++];
                // Extensions get a leading dot to match FileInfo.Extension. The file's extension
                // is lowercased before the lookup, so only lowercase list entries can match.
                string[] supportedExtensions = Globals.VideoExtensions != null ? Globals.VideoExtensions.Select(ext => string.Format(".{0}", ext)).ToArray() : new string[0];
                _currentFile = 0;

                DirectoryInfo dirInfo = new DirectoryInfo(dir);

                if (BeforeSearchingFiles != null)
                {
                    BeforeSearchingFiles(this, new BeforeSearchingFilesEventArgs(dirInfo));
                }

                await Task.Run(() =>
                {                    
                    try
                    {
                        // ToArray forces the lazy enumeration inside the try, so access errors
                        // during the scan are caught and the directory counts as empty.
                        _files = GetFilesByExtensions(dirInfo, "*", supportedExtensions).ToArray();
                    }
                    catch
                    {
                        _files = new FileInfo[0];
                    }
                }).ConfigureAwait(false);
                
                SearchNextFile();
            }

            public class BeforeSearchingFilesEventArgs : EventArgs
            {
                public BeforeSearchingFilesEventArgs(DirectoryInfo dirInfo)
                {
                    this.DirectoryInfo = dirInfo;
                }

                internal DirectoryInfo DirectoryInfo { get; private set; }
            }

            private void SearchNextFile()
            {
                // When a directory is exhausted, the search moves on to the next one. These
                // calls chain files and directories until the list ends.
                if (_currentFile >= _files.Length)
                {
                    SearchNextDir();
                    return;
                }
                else if (_isCanceled)
                {
                    return;
                }

                // The index moves past the file before its search starts, so the SearchNextFile in
                // each callback takes the following file.
                FileInfo file = _files[_currentFile++];
                try
                {
                    // FullName can throw PathTooLongException; such files are skipped.
                    if (String.IsNullOrWhiteSpace(file.FullName))
                    {
                        SearchNextFile();
                        return;
                    }
                }
                catch (PathTooLongException)
                {
                    SearchNextFile();
                    return;
                }

                UpdateProgress();
                // On a pool thread of its own: a file skipped at once calls back here, and thousands of them in a row
                // would otherwise each go a call deeper.
                Task.Run(() => Search(file));
            }

            /// <summary>
            /// Lists the files of dir that match filter and whose lowercased extension is in
            /// extensions. Whether subfolders are included follows the BatchScanRecursive setting,
            /// both for the directory scan and for the subtitle check.
            /// </summary>
            private static IEnumerable<FileInfo> GetFilesByExtensions(DirectoryInfo dir, string filter, params string[] extensions)
            {
                if (extensions == null)
                    throw new ArgumentNullException("extensions");
                IEnumerable<FileInfo> files = dir.EnumerateFiles(filter, MyUtility.SettingsProvider.Properties.BatchScanRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                return from file in files
                       where extensions.Contains(file.Extension.ToLowerInvariant())
                       select file;
            }

            /// <summary>
            /// True when any ignore pattern matches the file name. A pattern that throws, such as
            /// one that forms an invalid regex, is passed over.
            /// </summary>
            internal static bool FilenameMatchesIgnorePattern(FileInfo file)
            {
                if (IgnoreFilenames == null || IgnoreFilenames.Length == 0)
                {
                    return false;
                }                

                foreach (string pattern in IgnoreFilenames)
                {
                    try
                    {
                        if (FilenameMatchesPattern(file.Name, pattern))
                        {
                            return true;
                        }
                    }
                    catch { }
                }

                return false;
            }

            /// <summary>
            /// Looks in the video's folder for files named like the video plus any suffix with a
            /// subtitle extension. For "Movie.mkv" the filter is "Movie.*", so it finds "Movie.srt"
            /// or "Movie.en.SRT", because extensions are compared in lowercase.
            /// </summary>
            internal static bool VideoAreadyHasSubtitle(FileInfo fi)
            {   
                var subtitleFiles = GetFilesByExtensions(fi.Directory, String.Format("{0}.*", System.IO.Path.GetFileNameWithoutExtension(fi.Name)), ".sub", ".srt", ".sami", ".sv2");
                if (subtitleFiles.Any())
                {
                    return true;
                }

                return false;
            }

            //-------------- Search ------------------
            private void Search(FileInfo fi)
            {   
                // Runs on its own pool thread for each file. The checks run in order: ignore
                // pattern, history wait, existing subtitle. Each skip moves straight to the next
                // file, and only the subtitle skip is recorded in the history.
                if (FilenameMatchesIgnorePattern(fi))
                {
                    //notify                   
                    Globals.Instance.Events.OnBatchNotification(
                        new BatchNotificationArgs(
                            String.Format("File contains ignore pattern, skipping: '{0}'", fi.FullName),
                            BatchNotificationLevel.Debug,
                            Source.Batch));
                    SearchNextFile();
                    return;
                }

                //check if skip
                DateTime? nextSearchAt;
                // Skips raised here carry the code that the dialog records in order to show its
                // tip at the end.
                if (_history.WasRecentlyProcessed(fi.FullName, out nextSearchAt))
                {
                    //notify
                    Globals.Instance.Events.OnBatchNotification(
                           new BatchNotificationArgs(
                               String.Format("File was recently processed, skipping until {0}: '{1}'", nextSearchAt, fi.FullName),
                               BatchNotificationLevel.Debug,
                               Source.Batch,
                               BatchNotificationCode.FileSearchSkippedBecauseItWasRecentlySearched));
                    SearchNextFile();
                    return;
                }

                //check if subtitle already exists
                try
                {
                    if (VideoAreadyHasSubtitle(fi))
                    {
                        //notify
                        Globals.Instance.Events.OnBatchNotification(
                            new BatchNotificationArgs(
                                String.Format("Video already has subtitle, skipping: '{0}'", fi.FullName),
                                BatchNotificationLevel.Debug,
                                Source.Batch));
                        // Recorded as having a subtitle, which for a known file sets the longest
                        // wait.
                        _history.AddOrUpdateEntry(fi.FullName, true);
                        //continue with next
                        SearchNextFile();
                        return;
                    }
                }
                catch
                {
                    //continue with next
                    SearchNextFile();
                    // The file is left out of the history, so the next run tries it again.
                    return;
                }
                
                //add to search history
                _history.AddOrUpdateEntry(fi.FullName, false);

                //clear previous form content
                _tabSearch.ClearForm(true);
                // The file was recorded as searched before the outcome is known, so a search that
                // finds nothing still adds to its wait. On success the callback downloads the
                // configured languages one by one; otherwise the chain moves on.
                _tabSearch.AutoDetectTitleAndSearch(fi.FullName, false, (bool success) =>
                {
                    // The flag is set inside the callback, so it becomes true once the first
                    // search finishes; a search that ends after the cancel leaves it cleared.
                    if (!_isCanceled)
                    {
                        Globals.BatchInProgress = true;
                    }
                    if (success && !_isCanceled)
                    {
                        // An empty language setting falls back to Unknown, which downloads the
                        // first subtitle found in any language.
                        SubtitleLanguage[] languageArr = MyUtility.SettingsProvider.Properties.BatchTryEnsureLanguages2;
                        if (languageArr == null || languageArr.Length == 0)
                        {
                            languageArr = new SubtitleLanguage[] { SubtitleLanguage.Unknown };
                        }

                        Queue<SubtitleLanguage> batchLanguageQueue = new Queue<SubtitleLanguage>(languageArr);
                        DownloadLanguage(batchLanguageQueue);
                    }
                    else
                    {
                        SearchNextFile();
                    }
                });
            }

            /// <summary>
            /// Works through the queue one language per call, and each next call is made from the
            /// download's success or failure callback. A success adds to the download count. With
            /// an empty queue the chain moves to the next file.
            /// </summary>
            private void DownloadLanguage(Queue<SubtitleLanguage> batchLanguageQueue)
            {
                if (batchLanguageQueue == null || batchLanguageQueue.Count == 0)
                {
                    if (_isDone)
                    {
                        NotifySessionEnded();                        
                    }
                    else
                    {
                        SearchNextFile();
                    }
                    return;
                }

                SubtitleLanguage lang = batchLanguageQueue.Dequeue();
                // Unknown asks the tab for the first subtitle in any language; any other value
                // asks for that language.
                if (lang == SubtitleLanguage.Unknown)
                {
                    this._tabSearch.DownloadFirstSubtitle(false, () =>
                    {
                        //ok
                        _downloads++;
                        UpdateProgress();
                        DownloadLanguage(batchLanguageQueue);
                    },
                    () =>
                    {
                        //fail
                        DownloadLanguage(batchLanguageQueue);
                    });
                }
                else
                {
                    this._tabSearch.DownloadFirstSubtitleForLanguage(lang, false, () =>
                    {
                        //ok
                        _downloads++;
                        UpdateProgress();
                        DownloadLanguage(batchLanguageQueue);
                    },
                    () =>
                    {
                        //fail
                        DownloadLanguage(batchLanguageQueue);
                    });
                }
            }
            #endregion

            #region -- Progress --
            /// <summary>
            /// _dirs is set per run and _files per directory. _currentDir and _currentFile hold the
            /// index of the next item to take, and _downloads counts the successful downloads of
            /// this run.
            /// </summary>
            private string[] _dirs;
            private FileInfo[] _files;
            private int _currentDir = 0;
            private int _currentFile = 0;
            private int _downloads = 0;
            #endregion
        }

        #region -- IDialogClose --

        /// <summary>
        /// Called when the dialog closes; FreeResources ignores repeat calls.
        /// </summary>
        public void Closing()
        {            
            FreeResources();
        }
        #endregion -- Close --
    }
}
