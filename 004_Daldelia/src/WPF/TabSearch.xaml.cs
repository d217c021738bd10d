/*
 * Runs subtitle searches for a title or a video file, shows the hits in ctrlList, and downloads,
 * plays or rates the selected one. Each search gets a Guid under _searchLock. BeginSearch makes it
 * the running one, and the detection callback, ShowResults and the completion step compare their
 * Guid with _searchId, so a replaced or cancelled search cannot touch the list. The service search
 * and the plug-in search run together; the service's rows are added first and the plug-ins' after
 * it finishes. Downloads go through a SubtitleDownloaderBase whose completion saves on the UI
 * thread, then AfterSave sets the status, fetches a poster and plays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Daldelia.MyTypes;
using Daldelia.MyUtility;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;
using Utility.Video;
using static Daldelia.Controls.SuperListItem;

namespace Daldelia.WPF
{
    /// <summary>
    /// The search page: a title or a video file, the subtitles the Daldelia service and the third-party providers find,
    /// and their download, play and rating. The batch and the monitored folders drive it through ClearForm,
    /// AutoDetectTitleAndSearch, CancelSearch and DownloadFirstSubtitle(ForLanguage), from any thread.
    /// </summary>
    public partial class TabSearch : BaseTab, IMultilingual
    {
        /// <summary>
        /// Guards _searchId and _thirdPartySearch, which worker threads and the UI thread both read
        /// and replace.
        /// </summary>
        private readonly object _searchLock = new object();
        /// <summary>
        /// Also used as the lock around its own searches in tbTitle_TextChanged.
        /// </summary>
        private readonly SuggestTitle _suggestTitle = new SuggestTitle();
        /// <summary>The running search; results and callbacks of an older one are dropped.</summary>
        private Guid _searchId;
        /// <summary>
        /// Belongs to the running search: BeginSearch cancels the previous source before replacing
        /// it, and CancelSearch cancels it in place.
        /// </summary>
        private CancellationTokenSource _thirdPartySearch;
        /// <summary>The video of the form, null when searching by title; set on the UI thread.</summary>
        private string _videoPath;

        public TabSearch()
        {
            InitializeComponent();
            _suggestTitle.SuggestedTitles += SuggestTitle_SuggestedTitles;
            ctrlList.ContextMenuOpened += ctrlList_ContextMenuOpened;
            ctrlList.SelectionChanged += (sender, e) => EnableSelectionButtons();
            // Queued on the Dispatcher so the captions are set on the UI thread, whatever thread
            // raises the event.
            Globals.Instance.Events.TranslationRequested += (sender, e) => Dispatcher.BeginInvoke(new Action(Translate));
            // Called once here so the captions are translated before any translation request
            // arrives.
            Translate();
        }

        internal override void OnDisplayed()
        {
            base.OnDisplayed();
            // Columns are auto-sized only the first time the page is displayed.
            if (IsFirstTimeDisplayed)
                ctrlList.AutoSizeColumns();
            WpfUtility.SetFocusAsync(tbTitle);
        }

        public void Translate()
        {
            // Each button gets its translated caption, with the English text as the default.
            var tm = Globals.Instance.TranslationManager;
            tm.SetText(TabSearch_Form_Button_Search, "search");
            tm.SetText(TabSearch_Form_Button_VideoFile, "video file...");
            tm.SetText(TabSearch_AppBar_Button_Download, "download");
            tm.SetText(TabSearch_AppBar_Button_Play, "download and play");
            tm.SetText(TabSearch_AppBar_Button_Rate, "rate");
            tm.SetText(TabSearch_AppBar_Button_Languages, "languages");
            tm.SetText(TabSearch_AppBar_Button_Clear, "clear");
        }

        #region Automation (any thread)

        /// <summary>Stops the search, empties the form and the results; autoClear (batch, monitored folder) leaves the focus.</summary>
        internal void ClearForm(bool autoClear)
        {
            // Cancelling with silent set keeps "search canceled" off the status. It also makes any
            // late results of the old search stale before the list is emptied.
            CancelSearch(true);
            // Invoke waits, so the form is already empty when ClearForm returns and a following
            // AutoDetectTitleAndSearch fills it afresh.
            Dispatcher.Invoke(() =>
            {
                _videoPath = null;
                tbVideo.Text = tbTitle.Text = tbYear.Text = tbSeason.Text = tbEpisode.Text = string.Empty;
                // Each item is freed before the list drops it.
                foreach (var item in ctrlList.Items)
                    item.Free();
                ctrlList.Items.Clear();
                ShowStatus(null);
                if (!autoClear)
                    tbTitle.Focus();
            });
        }

        /// <summary>
        /// Searches subtitles for the video. Its title, year, season and episode come from the service (get-video-details,
        /// helped by the .nfo's IMDb id), else its name stands for the title. onCompleted tells whether anything was
        /// found; errors reach the user only in a userSearch.
        /// </summary>
        internal void AutoDetectTitleAndSearch(string file, bool userSearch, Action<bool> onCompleted)
        {
            CancellationTokenSource thirdPartySearch;
            // The search gets its Guid before detection starts, so a ClearForm or another search
            // during the service call makes this one stale.
            var searchId = BeginSearch(out thirdPartySearch);
            Dispatcher.Invoke(() =>
            {
                // _videoPath is written only on the UI thread; Download and Rate read it from
                // there.
                _videoPath = file;
                tbVideo.Text = Path.GetFileName(file);
            });
            IMDb details = null;
            string[] alternativeFilenames = null;
            var detected = 0;
            // The first callback only stores what the service returned. The second callback, which
            // gets an exception argument, is where the search goes on, with or without details.
            Globals.DaldeliaServerProxyInstance.GetVideoDetails(file, args =>
            {
                if (args != null)
                {
                    details = args.Details;
                    alternativeFilenames = args.AlternativeFilenames;
                }
            }, ex =>
            {
                // Interlocked.Exchange lets the body run once even if this callback is called
                // again; a repeat call returns without calling onCompleted.
                if (Interlocked.Exchange(ref detected, 1) == 1)
                    return;
                // A search that was replaced or cancelled meanwhile reports false and searches
                // nothing.
                if (!IsCurrent(searchId))
                {
                    onCompleted?.Invoke(false);
                    return;
                }
                // An episode's own title is the series' title in the parent.
                var title = details == null ? Path.GetFileNameWithoutExtension(file) : (details.ParentIMDB ?? details).Title;
                var year = details == null ? null : Convert.ToString(details.Year);
                var season = details == null ? null : Convert.ToString(details.Season);
                var episode = details == null ? null : Convert.ToString(details.Episode);
                // The detected values are shown synchronously, before the search starts with the
                // same values.
                Dispatcher.Invoke(() =>
                {
                    tbTitle.Text = title;
                    tbYear.Text = year;
                    tbSeason.Text = season;
                    tbEpisode.Text = episode;
                });
                // Only this path passes an IMDb id, which goes into the plug-ins' filter, and the
                // alternative names, which go into the search context.
                Search(searchId, thirdPartySearch, file, title, year, season, episode, details == null ? null : details.Id, alternativeFilenames, userSearch, onCompleted);
            });
        }

        /// <summary>Drops the running search's results and cancels its third-party search; silent leaves the status as it is.</summary>
        internal void CancelSearch(bool silent)
        {
            // Guid.Empty matches no search, so every pending result and completion step of the old
            // search finds itself stale.
            lock (_searchLock)
            {
                _searchId = Guid.Empty;
                if (_thirdPartySearch != null)
                    _thirdPartySearch.Cancel();
            }
            Dispatcher.Invoke(() => ctrlList.StopSearchingAnimation());
            // Only a non-silent cancel, such as the Escape key, writes "search canceled" to the
            // status.
            if (!silent)
                ShowStatus(Globals.Instance.TranslationManager.GetText("TabSearch_Status_SearchCanceled", "search canceled"));
        }

        /// <summary>Downloads the first result beside the video.</summary>
        internal void DownloadFirstSubtitle(bool batchMode, Action onDownloadSuccess, Action onDownloadFailed)
        {
            // A match that accepts any row takes the first row that has a subtitle.
            DownloadFirst(data => true, SubtitleDownloaderBase.Action.Download, batchMode, onDownloadSuccess, onDownloadFailed);
        }

        /// <summary>Downloads the first result beside the video and plays the video (the file-play= argument).</summary>
        internal void DownloadFirstSubtitleAndPlay()
        {
            DownloadFirst(data => true, SubtitleDownloaderBase.Action.Play, false, null, null);
        }

        /// <summary>Downloads the first result in the language beside the video.</summary>
        internal void DownloadFirstSubtitleForLanguage(SubtitleLanguage language, bool batchMode, Action onDownloadSuccess, Action onDownloadFailed)
        {
            // Only rows whose subtitle language equals the requested one can match.
            DownloadFirst(data => data.Subtitle.Language == language, SubtitleDownloaderBase.Action.Download, batchMode, onDownloadSuccess, onDownloadFailed);
        }

        private void DownloadFirst(Func<Data, bool> match, SubtitleDownloaderBase.Action action, bool batchMode, Action onDownloadSuccess, Action onDownloadFailed)
        {
            // The list is read on the UI thread, and rows whose Data or Subtitle is null are
            // skipped. An empty list, e.g. after a search that found nothing, calls
            // onDownloadFailed at once.
            var first = Dispatcher.Invoke(() => ctrlList.Items.Select(item => item.Data).FirstOrDefault(data => data != null && data.Subtitle != null && match(data)));
            if (first == null)
                onDownloadFailed?.Invoke();
            else
                Download(first, action, null, batchMode, onDownloadSuccess, onDownloadFailed);
        }

        #endregion

        #region Search

        /// <summary>Makes a new search the running one, with its third-party cancel (the list's cancel button).</summary>
        private Guid BeginSearch(out CancellationTokenSource thirdPartySearch)
        {
            var searchId = Guid.NewGuid();
            lock (_searchLock)
            {
                // The previous search's plug-ins are cancelled before the new source replaces
                // them; that search's service results are dropped later by the Guid check.
                if (_thirdPartySearch != null)
                    _thirdPartySearch.Cancel();
                _thirdPartySearch = thirdPartySearch = new CancellationTokenSource();
                _searchId = searchId;
            }
            // The list gets the token so its cancel button can stop the plug-in search.
            ctrlList.DoSearchingAnimation(thirdPartySearch);
            ShowStatus(null);
            return searchId;
        }

        private bool IsCurrent(Guid searchId)
        {
            // Read under the lock because _searchId is written from other threads.
            lock (_searchLock)
                return _searchId == searchId;
        }

        /// <summary>
        /// The service's search (search-subtitles-3, by the video's hash too) and, when UseThirdPartyDatabases is on, the
        /// plug-ins' in the background; the service's results first, then the plug-ins' in their saved order.
        /// </summary>
        private async void Search(Guid searchId, CancellationTokenSource thirdPartySearch, string videoPath, string title, string year, string season, string episode, string imdb, string[] alternativeFilenames, bool userSearch, Action<bool> onCompleted)
        {
            try
            {
                // Only the file name goes into the context, not the path; a title search has none.
                var context = new VideoSearchContext(videoPath == null ? null : Path.GetFileName(videoPath));
                context.SetAlternativeFilenames(alternativeFilenames);
                // The plug-in task starts before hashing and runs meanwhile. With the option off
                // or a blank title, it is an already finished empty list.
                var thirdParty = SettingsProvider.Properties.UseThirdPartyDatabases && !string.IsNullOrWhiteSpace(title)
                    ? SearchThirdPartyAsync(videoPath, title, year, season, episode, imdb, context, thirdPartySearch.Token)
                    : Task.FromResult(new List<Data>());
                // ConfigureAwait(false) lets the rest run off the UI thread, so every UI step
                // below goes through Dispatcher.Invoke.
                var hash = videoPath == null ? null : await Checksum.ComputeHash2Async(videoPath).ConfigureAwait(false);
                // A title search sends no hash, only the name, title, year, season and episode.
                await Globals.DaldeliaServerProxyInstance.SearchSubtitleAsync(hash == null ? null : new[] { hash }, context.Filename, context, title, year, season, episode,
                    (externalHash, hasAnySubtitles, result) =>
                    {
                        // Only rows of the running search are shown, and only those raise
                        // OnPrimarySourceReturnedResults.
                        if (ShowResults(searchId, result))
                            Globals.Instance.Events.OnPrimarySourceReturnedResults();
                    },
                    ex => ShowError(userSearch, "TabSearch_MsgBox_SearchFailed", "The Daldelia service could not be searched.", ex)).ConfigureAwait(false);
                // The plug-in rows are added only after the service search has finished, so they
                // follow the service's rows.
                ShowResults(searchId, await thirdParty.ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // An exception from hashing, the service call or the plug-ins lands here, and the
                // completion step below still runs.
                ShowError(userSearch, "TabSearch_MsgBox_SearchFailed", "The Daldelia service could not be searched.", ex);
            }
            // Checking and clearing _searchId inside one lock on the UI thread lets only a search
            // that is still running stop the animation and write the count. A cancelled or
            // replaced search reports false.
            var found = Dispatcher.Invoke(() =>
            {
                lock (_searchLock)
                {
                    if (_searchId != searchId)
                        return false;
                    _searchId = Guid.Empty;
                }
                // Queued after the animation's start, so this stop comes last.
                ctrlList.StopSearchingAnimation();
                // The count is of every row in the list, e.g. three rows give "3 subtitle(s)
                // found".
                ShowStatus(string.Format(Globals.Instance.TranslationManager.GetText("TabSearch_Status_Found", "{0} subtitle(s) found"), ctrlList.Items.Count));
                return ctrlList.Items.Count > 0;
            });
            // onCompleted runs after the dispatcher call has returned, outside it.
            onCompleted?.Invoke(found);
        }

        /// <summary>
        /// The plug-ins the user enabled (settings order), with the user's languages, within PluginTimeout; the service's
        /// scores of the video's third-party subtitles are asked for meanwhile.
        /// </summary>
        private static async Task<List<Data>> SearchThirdPartyAsync(string videoPath, string title, string year, string season, string episode, string imdb, VideoSearchContext context, CancellationToken token)
        {
            // The enabled plug-ins come back in the saved provider order; having none skips the
            // scores and the search.
            var plugins = PluginManager.GetPlugins(SettingsProvider.Properties.PluginDir, SettingsProvider.Properties.Plugins_SubtitleProviderOrder);
            if (plugins == null || plugins.Length == 0)
                return new List<Data>();
            var scores = new TaskCompletionSource<Dictionary<string, SubScore>>();
            // Scores are asked for only for a video; for a title search this task stays incomplete
            // and no scores are applied.
            if (videoPath != null)
                Globals.DaldeliaServerProxyInstance.GetSubtitleScores(videoPath, result => scores.TrySetResult(result), error => scores.TrySetResult(null), () => scores.TrySetResult(null));
            var timeout = SettingsProvider.Properties.PluginTimeout;
            var filter = Plugin.GetSearchFilter(SettingsProvider.Properties.UserSubtitleLanguages, year, season, episode, imdb, videoPath, timeout);
            var found = await Plugin.SearchAsync(plugins, title, filter, context, timeout, token).ConfigureAwait(false);
            // The scores are not waited for: if they are not in when the plug-ins finish,
            // ApplyScores gets null.
            Plugin.ApplyScores(found, scores.Task.IsCompleted ? scores.Task.Result : null);
            return found;
        }

        private bool ShowResults(Guid searchId, List<Data> results)
        {
            // Runs synchronously on the UI thread so the caller learns whether the rows were
            // shown.
            return Dispatcher.Invoke(() =>
            {
                if (!IsCurrent(searchId))
                    return false;
                // BeginUpdate and EndUpdate wrap the adds so the list is refreshed once per batch
                // of results.
                ctrlList.BeginUpdate();
                foreach (var data in results)
                    ctrlList.Items.Add(new List.DaldeliaItem(data));
                ctrlList.EndUpdate();
                return true;
            });
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // A search needs either a video or a non-blank title; otherwise only a hint is shown.
            if (_videoPath == null && string.IsNullOrWhiteSpace(tbTitle.Text))
            {
                ShowStatus(Globals.Instance.TranslationManager.GetText("TabSearch_Status_EnterTitle", "Enter a title or drop a video file here."));
                return;
            }
            popSuggestions.IsOpen = false;
            CancellationTokenSource thirdPartySearch;
            var searchId = BeginSearch(out thirdPartySearch);
            // This is a user's search, so errors are shown, with no IMDb id, no alternative names
            // and no completion callback. A chosen video is still hashed, because its path is
            // passed.
            Search(searchId, thirdPartySearch, _videoPath, tbTitle.Text.Trim(), tbYear.Text.Trim(), tbSeason.Text.Trim(), tbEpisode.Text.Trim(), null, null, true, null);
        }

        private void form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                btnSearch_Click(sender, e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape is handled only while a search runs; base handling follows in every case.
            if (e.Key == Key.Escape && _searchId != Guid.Empty)
            {
                CancelSearch(false);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        private void btnVideoFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = WpfUtility.CreateVideoSelectDialog();
            if (dlg.ShowDialog() != true)
                return;
            // The dialog's OK handler runs before the form is cleared and detection starts.
            WpfUtility.CreateVideoSelectDialogOkHandler(dlg.FileName);
            ClearForm(false);
            AutoDetectTitleAndSearch(dlg.FileName, true, null);
        }

        private void tabSearch_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; anything else is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void tabSearch_Drop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Takes the first dropped file that counts as a supported video. Other files are
            // ignored, and if there is none the drop does nothing.
            var file = files == null ? null : files.FirstOrDefault(Globals.IsVideoFileSupported);
            if (file == null)
                return;
            ClearForm(false);
            AutoDetectTitleAndSearch(file, true, null);
        }

        /// <summary>Titles of the local title cache that start words of what the user types.</summary>
        private void tbTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only text typed while the box has keyboard focus, with a loaded cache, starts
            // suggestions. Text set by code while the box lacks focus does not.
            if (!tbTitle.IsKeyboardFocused || !_suggestTitle.IsReady())
                return;
            // The text is read here on the UI thread, because the worker cannot read the TextBox.
            var text = tbTitle.Text;
            // One search at a time: they share the candidate list.
            ThreadPool.QueueUserWorkItem(o => { lock (_suggestTitle) _suggestTitle.Search(text); });
        }

        private void SuggestTitle_SuggestedTitles(object sender, IEnumerable<string> titles)
        {
            // At most 20 titles are kept, and they are copied to a list before going to the UI
            // thread.
            var suggested = titles.Take(20).ToList();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lbSuggestions.ItemsSource = suggested;
                // The popup opens only if there are titles and the box still has focus.
                popSuggestions.IsOpen = suggested.Count > 0 && tbTitle.IsKeyboardFocused;
            }));
        }

        private void lbSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives null and is ignored.
            var title = lbSuggestions.SelectedItem as string;
            if (title == null)
                return;
            popSuggestions.IsOpen = false;
            tbTitle.Text = title;
            // The caret goes to the end so typing continues after the picked title.
            tbTitle.CaretIndex = title.Length;
        }

        #endregion

        #region Download, play, rate

        /// <summary>
        /// Downloads through the service's or the provider's downloader and saves beside the video (SubtitleSaver); Play
        /// then plays it, the Notepad command opens it. With no callbacks (a user's download) errors are shown.
        /// </summary>
        private void Download(Data data, SubtitleDownloaderBase.Action action, string command, bool batchMode, Action onSuccess, Action onFailed)
        {
            // _videoPath is read on the UI thread; for a title search it is null, and the
            // downloader and saver get it as is.
            var videoPath = Dispatcher.Invoke(() => _videoPath);
            var subtitle = data.Subtitle;
            var provider = data.SubtitleProvider;
            var downloader = SubtitleDownloaderBase.Create(data, videoPath);
            downloader.DownloadWait += (sender, e) =>
            {
                // The service makes free users wait before a download; the downloader goes on when this returns.
                ShowStatus(string.Format(Globals.Instance.TranslationManager.GetText("TabSearch_Status_DownloadWait", "The download starts in {0} s."), e.Seconds));
                // Blocks the thread that raised DownloadWait, e.g. Seconds 10 shows "The download
                // starts in 10 s." and holds for ten seconds.
                Thread.Sleep(TimeSpan.FromSeconds(e.Seconds));
            };
            downloader.DownloadCompleted += (sender, args) =>
            {
                // The save dialog and the fallback warning need the UI thread.
                var saved = args.Success && args.Data != null ? Dispatcher.Invoke(() => SubtitleSaver.SaveToDisc(videoPath, args)) : new SubtitleSaver.SaveInfo[0];
                if (saved.Length == 0)
                {
                    ShowStatus(null);
                    // Batch callers get onFailed and no dialog. A user's download shows an error
                    // only when the download itself failed, not when nothing was saved.
                    if (onFailed != null)
                        onFailed();
                    else if (!args.Success)
                        ShowError(true, "TabSearch_MsgBox_DownloadFailed", "The subtitle could not be downloaded.", args.Exception, args.ErrorResourceString);
                    return;
                }
                // AfterSave runs on the UI thread before onSuccess is called.
                Dispatcher.Invoke(() => AfterSave(provider, subtitle, action, command, videoPath, saved));
                onSuccess?.Invoke();
            };
            ShowStatus(Globals.Instance.TranslationManager.GetText("TabSearch_Status_Downloading", "downloading..."));
            downloader.DownloadAsync(action, provider, Guid.NewGuid(), subtitle, command, videoPath, !batchMode);
        }

        private void AfterSave(ISubtitleProvider provider, Subtitle subtitle, SubtitleDownloaderBase.Action action, string command, string videoPath, SubtitleSaver.SaveInfo[] saved)
        {
            // Lists every saved file, e.g. two parts give "saved: a.srt, b.srt".
            ShowStatus(string.Format(Globals.Instance.TranslationManager.GetText("TabSearch_Status_Saved", "saved: {0}"), string.Join(", ", saved.Select(s => s.SubtitlePath))));
            TryDownloadPoster(subtitle, videoPath);
            Globals.Instance.Events.OnSeenEntryUpdated();
            // Notepad opens only the first saved file.
            if (command == SubtitleSaver.CommandOpenWithNotepad)
                Process.Start("notepad.exe", string.Format("\"{0}\"", saved[0].SubtitlePath));
            if (action != SubtitleDownloaderBase.Action.Play)
                return;
            // Several parts, or no known video: the user picks and plays each part.
            string error;
            // The player is tried only for a single saved file with a known video. A failed play
            // also falls back to the parts dialog, and error is not shown.
            if (saved.Length > 1 || saved[0].VideoPath == null || !VideoPlayer.TryPlay(saved[0].VideoPath, saved[0].SubtitlePath, out error))
                Globals.InlineWindowTemplate.ShowControl(new DialogMultipartVideo(provider, subtitle, saved));
        }

        /// <summary>The poster beside the video, under the video's name, as the PosterDownload setting asks.</summary>
        private static void TryDownloadPoster(Subtitle subtitle, string videoPath)
        {
            var setting = SettingsProvider.Properties.PosterDownload;
            // No poster without the setting, an IMDb id on the subtitle, or a video path.
            if (setting == PosterDownloadSetting.None || subtitle == null || string.IsNullOrWhiteSpace(subtitle.IMDB) || string.IsNullOrWhiteSpace(videoPath))
                return;
            // With the Movies setting, a subtitle with a season or an episode gets no poster.
            if (setting == PosterDownloadSetting.Movies && (subtitle.Season.HasValue || subtitle.Episode.HasValue))
                return;
            // E.g. the video "D:\tv\Film.mkv" gives the base "D:\tv\Film", which is checked as
            // "D:\tv\Film.<ext>" for each supported format.
            var poster = Path.Combine(Path.GetDirectoryName(videoPath), Path.GetFileNameWithoutExtension(videoPath));
            // An existing poster in any supported format prevents a new download; the download is
            // not awaited.
            if (!PosterDownloader.SupportedFormats.Any(ext => File.Exists(poster + "." + ext)))
                PosterDownloader.SaveToFileAsync(subtitle.IMDB, poster);
        }

        private Data SelectedData()
        {
            var item = ctrlList.SelectedItem;
            // Rows without data or a subtitle count as no selection, which disables the buttons
            // and closes the context menu.
            return item == null || item.Data == null || item.Data.Subtitle == null ? null : item.Data;
        }

        private void DownloadSelected(SubtitleDownloaderBase.Action action, string command)
        {
            var data = SelectedData();
            if (data != null)
                Download(data, action, command, false, null, null);
        }

        private void Rate()
        {
            var data = SelectedData();
            // The dialog gets _videoPath, which is null for a title search.
            if (data != null)
                Globals.InlineWindowTemplate.ShowControl(new DialogRate { VideoPath = _videoPath, SubtitleDetails = SubtitleDetails.Create(data) });
        }

        private void EnableSelectionButtons()
        {
            // The three selection buttons are enabled and disabled together.
            btnDownload.IsEnabled = btnPlay.IsEnabled = btnRate.IsEnabled = SelectedData() != null;
        }

        private void ctrlList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var element = e.OriginalSource as FrameworkElement;
            // Only double-clicks inside a row download; headers and empty space do nothing.
            if (element != null && DataGridRow.GetRowContainingElement(element) != null)
                DownloadSelected(SubtitleDownloaderBase.Action.Download, null);
        }

        private void ctrlList_ContextMenuOpened(object sender, EventArgs e)
        {
            var menu = (ContextMenu)sender;
            // The menu is rebuilt on each opening, so its captions follow the current language.
            menu.Items.Clear();
            if (SelectedData() == null)
            {
                // With no subtitle selected, the menu closes again straight away.
                menu.IsOpen = false;
                return;
            }
            AddMenuItem(menu, "TabSearch_Context_Download", "download", true, () => DownloadSelected(SubtitleDownloaderBase.Action.Download, null));
            AddMenuItem(menu, "TabSearch_Context_DownloadAndPlay", "download and play", false, () => DownloadSelected(SubtitleDownloaderBase.Action.Play, null));
            AddMenuItem(menu, "TabSearch_Context_DownloadToFolder", "download to...", false, () => DownloadSelected(SubtitleDownloaderBase.Action.Download, SubtitleSaver.CommandCustomFolder));
            AddMenuItem(menu, "TabSearch_Context_OpenWithNotepad", "download and open with Notepad", false, () => DownloadSelected(SubtitleDownloaderBase.Action.Download, SubtitleSaver.CommandOpenWithNotepad));
            AddMenuItem(menu, "TabSearch_Context_Rate", "rate", false, Rate);
        }

        private static void AddMenuItem(ContextMenu menu, string key, string text, bool isDefault, Action onClick)
        {
            // IsDefault marks the plain download entry, which is also what a double-click does.
            var menuItem = new MenuItem { Header = new ContextItem { Text = Globals.Instance.TranslationManager.GetText(key, text), IsDefault = isDefault } };
            menuItem.Click += (sender, e) => onClick();
            menu.Items.Add(menuItem);
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            DownloadSelected(SubtitleDownloaderBase.Action.Download, null);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            DownloadSelected(SubtitleDownloaderBase.Action.Play, null);
        }

        private void btnRate_Click(object sender, RoutedEventArgs e)
        {
            Rate();
        }

        private void btnLanguages_Click(object sender, RoutedEventArgs e)
        {
            Globals.InlineWindowTemplate.ShowControl(new DialogFilter());
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            ClearForm(false);
        }

        #endregion

        private void ShowStatus(string text)
        {
            // Also called from worker threads, such as the download-wait handler, through
            // SetTextAsync.
            WpfUtility.SetTextAsync(tbStatus, text);
        }

        private void ShowError(bool toUser, string key, string text, Exception ex, string error = null)
        {
            // Only an exception is logged; a plain error string is not.
            if (ex != null)
                Globals.Log.WriteException(text, ex);
            if (toUser)
                DialogMessage.ShowErrorWithList("subtitles", Globals.Instance.TranslationManager.GetText(key, text), error ?? (ex == null ? null : ex.Message));
        }
    }
}
