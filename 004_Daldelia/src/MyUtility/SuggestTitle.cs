/*
 * Suggests titles as the user types by searching a local cache file that holds one title per line.
 * Each Search call takes a new context Guid; work started for an older context stops and its
 * results are dropped, and the search itself runs under a lock. The first query word scans the
 * file and later words narrow the candidate list, while a query that extends the previous one only
 * narrows the existing candidates. Matches are raised through the SuggestedTitles event, shortest
 * first. IsReady requests title changes from the server, and TryUpdate merges downloaded titles
 * into the cache file while searches wait.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// Candidate state lives in instance fields, while the cache path and the update flag are
    /// static, so every instance reads the same file and waits on the same update.
    /// </summary>
    class SuggestTitle
    {
        private bool _isReady;
        private bool _dataFetchInProgress;

        internal delegate void SuggestedTitlesHandler(object sender, IEnumerable<string> titles);
        internal event SuggestedTitlesHandler SuggestedTitles;

        protected void OnSuggestedTitles(IEnumerable<string> titles)
        {
            if (SuggestedTitles != null)
            {
                SuggestedTitles(this, titles);
            }
        }

        /// <summary>
        /// Resets the context so that any running search stops at its next check, and forgets the
        /// previous query so the next search rescans the file.
        /// </summary>
        public void Clear()
        {
            _currentContext = Guid.Empty;
            _lstCandidates.Clear();
            _previousSearch = null;
        }
        
        /// <summary>
        /// An existing cache file makes the suggester ready at once. The first call also asks the
        /// server for title changes, passing the stored newest-title date only when a cache exists
        /// and null otherwise, and becomes ready when the callback runs. The fetch starts at most
        /// once per instance, since the flag is never cleared.
        /// </summary>
        public bool IsReady()
        {
            if (!_isReady)
            {
                var exists = false;
                if (File.Exists(SourceFile))
                {
                    _isReady = true;
                    exists = true;
                }
                if (!_dataFetchInProgress)
                {
                    _dataFetchInProgress = true;
                    Globals.DaldeliaServerProxyInstance.GetTitleChanges(
                        exists ? SettingsProvider.Properties.NewestTitle : null,
                        () => _isReady = true);
                }
            }
            return _isReady;
        }

        /// <summary>
        /// Path of the title cache under the local app data, built on first use and shared by all
        /// instances.
        /// </summary>
        protected static string SourceFile
        {
            get
            {
                if (_sourceFile == null)
                {
                    _sourceFile = Path.Combine(Globals.LocalDaldeliaData, "App", "Daldelia.TitlesCache.dat");
                }
                return _sourceFile;
            }
        }

        private Guid _currentContext;
        private List<string> _lstCandidates = new List<string>();
        private static bool _fileUpdateInProgress;

        private string _previousSearch;

        private static string[] STOP_WORDS = new string[] { "the", };
        private static string _sourceFile = null;



        /// <summary>
        /// This method is MT safe, but you'll get unpredictable results calling from different thread(s).
        /// It does file read. That can be slow.
        /// Safely call from workerThreads and marshal back to UI.
        /// </summary>
        public void Search(string title)
        {
            // Setting the new context first makes any search still running on another thread stop
            // at its next context check.
            var newContext = Guid.NewGuid();
            _currentContext = newContext;
            if (SearchInternal(newContext, title))
            {
                if (newContext == _currentContext)
                {
                    // Shortest titles first, so 'Up' comes before 'Alien'; equal lengths compare
                    // as equal.
                    _lstCandidates.Sort((x, y) => x.Length >= y.Length ? (x.Length <= y.Length ? 0 : +1) : -1);
                    // Handlers receive the candidate list itself. A later blank query or Clear
                    // empties that same list, while new searches replace it with a fresh list.
                    OnSuggestedTitles(_lstCandidates);
                }
            }
        }
        // Return value indicates if set is ready
        private bool SearchInternal(Guid newContext, string title)
        {
            // A blank query empties the list and reports it as ready, so an empty suggestion set
            // is raised.
            if (string.IsNullOrWhiteSpace(title))
            {
                if (_lstCandidates.Count > 0)
                {
                    _lstCandidates.Clear();
                }
                return true;
            }
            // Quotes, apostrophes, hyphens and parentheses become spaces, so 'Spider-Man' is
            // searched as the words 'Spider' and 'Man'. A query of two characters or fewer after
            // this clears the list.
            title = Regex.Replace(title, "['\"\\-\\(\\)]", " ");
            if (title.Length <= 2)
            {
                if (_lstCandidates.Count > 0)
                {
                    _lstCandidates.Clear();
                }
                return true;
            }
            // An unchanged query raises no event.
            if (title == _previousSearch)
            {
                return false;
            }

            var words = title.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words == null || words.Length == 0)
            {
                if (_lstCandidates.Count > 0)
                {
                    _lstCandidates.Clear();
                }
                return true;
            }
            var lstPros = new List<string>();
            foreach (string word in words)
            {
                // Single-character words and stop words are dropped. If that removes every word,
                // the original words are kept, so 'the' on its own is still searched.
                if (word.Length == 1)
                {
                    continue;
                }
                bool isStopWord = false;
                foreach (string w in STOP_WORDS)
                {
                    if (string.Compare(word, w, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        isStopWord = true;
                        break;
                    }
                }
                if (!isStopWord)
                {
                    lstPros.Add(word);
                }
            }
            if (lstPros.Count > 0)
            {
                words = lstPros.ToArray();
            }
            // Searches run one at a time. A query containing the previous one, such as 'star wa'
            // after 'star', only narrows the current candidates, and any other query rescans the
            // file.
            lock (this)
            {
                if (_previousSearch == null)
                {
                    DoInitialSearch(newContext, words);
                }
                else if (title.Contains(_previousSearch))
                {
                    DoFilteredSearch(newContext, words);
                }
                else
                {
                    DoInitialSearch(newContext, words);
                }
                // The query is remembered only when no newer search and no missing cache has reset
                // the context; otherwise false is returned and no event is raised.
                if (newContext == _currentContext)
                {
                    _previousSearch = title;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The first word selects candidates from the file, and each further word filters them.
        /// </summary>
        private void DoInitialSearch(Guid context, string[] words)
        {
            DoInitialSearchFromFile(context, words[0]);
            for (int i = 1; i < words.Length; i++)
            {
                DoFilteredSearch(context, words[i]);
            }
        }
        private void DoFilteredSearch(Guid context, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                DoFilteredSearch(context, words[i]);
            }
        }
      
        /// <summary>
        /// Waits for up to ten 100 ms intervals for a running cache update. If the update is still
        /// running or the file is missing, the context is cleared so that SearchInternal reports
        /// not ready.
        /// </summary>
        private void DoInitialSearchFromFile(Guid context, string searchWord)
        {
            var lstCandidates = new List<string>();
            if (_fileUpdateInProgress)
            {
                // wait max 1sec
                const int maxCounter = 10;
                const int waitInMilli = 100;
                for (int i = 0; i < maxCounter; i++)
                {
                    Task.Delay(TimeSpan.FromMilliseconds(waitInMilli)).Wait();
                    if (!_fileUpdateInProgress)
                    {
                        break;
                    }
                }
            }
            // still in progress or no cache file, give up, no previous search will be saved
            if (_fileUpdateInProgress || !File.Exists(SourceFile))
            {
                if (_currentContext == context)
                {
                    _currentContext = Guid.Empty;
                }
                return;
            }
            using (var stream = new StreamReader(SourceFile))
            {
                string line;
                while (true)
                {
                    line = stream.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    if (_currentContext != context)
                    {
                        return;
                    }
                    // Titles may be stored in double quotes, which are removed before matching and
                    // in the suggestion itself.
                    if (line.Length >= 2 && line[0] == '"' && line[line.Length - 1] == '"')
                    {
                        line = line.Substring(1, line.Length - 2);
                    }
                    if (IsMatch(line, searchWord))
                    {
                        lstCandidates.Add(line);
                    }
                }
            }
            // The collected list replaces the candidates only if this search is still current.
            if (_currentContext == context)
            {
                _lstCandidates = lstCandidates;
            }
        }

        /// <summary>
        /// True when the word occurs at the start of the line or right after a character that is
        /// neither letter nor digit, ignoring case and diacritics under the current culture. For
        /// 'The Matrix', 'mat' matches at position 4 after a space. 'atrix' is found at 5 after
        /// 'M', so the scan moves on, finds nothing more and returns false.
        /// </summary>
        private static bool IsMatch(string line, string word)
        {
            var compareInfo = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            int pos = -1;
            while (true)
            {
                pos = compareInfo.IndexOf(line, word, pos + 1, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace);
                if (pos < 0)
                {
                    break;
                }
                else if (pos == 0)
                {
                    return true;
                }
                else if (!Char.IsLetterOrDigit(line[pos - 1]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the current candidates that also match the word; a newer search stops it and
        /// leaves the list untouched.
        /// </summary>
        private void DoFilteredSearch(Guid context, string searchWord)
        {
            var lstCandidates = new List<string>();
            foreach (var s in _lstCandidates)
            {
                if (_currentContext != context)
                {
                    return;
                }
                if (IsMatch(s, searchWord))
                {
                    lstCandidates.Add(s);
                }
            }
            if (_currentContext == context)
            {
                _lstCandidates = lstCandidates;
            }
        }

        /// <summary>
        /// Raises the static update flag for the whole merge and clears it even on failure, so
        /// searches wait instead of reading the file mid-write.
        /// </summary>
        internal static bool TryUpdate(MemoryStream stream, DateTime? newestDate)
        {
            try
            {
                _fileUpdateInProgress = true;
                return TryUpdateInternal(stream, newestDate);
            }
            finally
            {
                _fileUpdateInProgress = false;
            }
        }
        /// <summary>
        /// Has to be called from main thread.
        /// Sure we can insure considtency better, but Really, how likely is it that someone will start typing sooner than a few seconds.
        /// </summary>
        private static bool TryUpdateInternal(MemoryStream stream, DateTime? newestDate)
        {
            try
            {
                // A missing date means nothing new: the cache is left alone and success is
                // reported.
                if (!newestDate.HasValue)
                {
                    return true;
                }
                FileStream fs = null;
                try
                {
                    // The existing titles are loaded into a set so that only titles not already in
                    // the file are appended.
                    var dict = new Dictionary<string, bool>();
                    // If resume then load known titles
                    if (File.Exists(SourceFile))
                    {
                        using (fs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (var reader = new StreamReader(fs, Encoding.UTF8))
                            {
                                string line;
                                while (true)
                                {
                                    line = reader.ReadLine();
                                    if (line == null)
                                    {
                                        break;
                                    }
                                    if (string.IsNullOrWhiteSpace(line))
                                    {
                                        continue;
                                    }
                                    if (!dict.ContainsKey(line))
                                    {
                                        dict.Add(line, true);
                                    }
                                }
                            }
                        }
                        // The read stream was closed by the using block above before the file is
                        // reopened for appending.
                        fs = new FileStream(SourceFile, FileMode.Append, FileAccess.Write);
                    }
                    else
                    {
                        fs = new FileStream(SourceFile, FileMode.Create, FileAccess.Write);
                    }
                    // Rewinds the downloaded data so it is read from the start, whatever its
                    // current position.
                    stream.Seek(0, SeekOrigin.Begin);
                    using (var writer = new StreamWriter(fs, Encoding.UTF8))
                    {
                        using (var reader2 = new StreamReader(stream, Encoding.UTF8))
                        {
                            string line;
                            while (true)
                            {
                                line = reader2.ReadLine();
                                if (line == null)
                                {
                                    break;
                                }
                                if (string.IsNullOrWhiteSpace(line))
                                {
                                    continue;
                                }
                                if (!dict.ContainsKey(line))
                                {
                                    writer.WriteLine(line);
                                }
                            }
                        }
                    }
                    dict.Clear();
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
                // The newest date is stored only after the file was written; an exception before
                // this returns false and keeps the old date for the next IsReady request.
                SettingsProvider.Properties.NewestTitle = newestDate.Value; 
                // setting storage make take a few tenthes of a second, so run MT save
                SettingsProvider.SaveLocalAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
