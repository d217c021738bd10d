/*
 * Shows the user's list of seen videos in a WPF tab, fetched through the server proxy and narrowed
 * by two tree selections (type and period) plus a title pattern typed into a text box. Bind asks
 * the server for the list matching the selected type and period, stores it in a cached backing
 * list, applies the title filter, then refreshes the list view and a summary line with counts and
 * an estimated runtime; with justFilter it only re-filters the cached list without a server call.
 * Selecting a row downloads a poster thumbnail on a pool thread, and the last poster is kept in a
 * one-entry cache keyed by its IMDb id. Adding, editing and deleting go through dialogs and server
 * calls, and each success triggers a full Bind. Nothing loads until the tab is first displayed,
 * which also wires the tree selection handlers.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Daldelia.MyUtility;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using System.Windows.Media.Imaging;

namespace Daldelia.WPF {
    /// <summary>
    /// Interaction logic for TabSeen.xaml
    /// </summary>
    public partial class TabSeen : BaseTab {

        /// <summary>
        /// Set once on first display; until then server update events do not trigger Bind, and the
        /// tree selection handlers are not yet attached.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Holds the last server result; created lazily through DataSource and cleared and refilled
        /// in place by Bind rather than replaced.
        /// </summary>
        private List<Types.Seen> _lstSeen;
        /// <summary>
        /// Holds only the most recently downloaded poster and its id, and is replaced by each
        /// completed download that is still current.
        /// </summary>
        private PosterWrapper _posterCache = null;

        public TabSeen() {
            this.InitializeComponent();



            // Subscribed here but gated by _initialized in the handler, so an update arriving
            // before first display does not start a fetch.
            Globals.Instance.Events.SeenEntryUpdated += new EventHandler(Events_SeenEntryUpdated);

            // Uses the preview (tunneling) key event so the Delete key is seen here before child
            // controls handle it.
            this.PreviewKeyUp += new KeyEventHandler(TabSeen_PreviewKeyUp);
        }

        /// <summary>
        /// Marking the mouse event handled stops it from routing further, so tree items wired to
        /// this handler do not react to the click.
        /// </summary>
        private void tvSeenCriteria_PreventCollapse(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }

        private void Events_SeenEntryUpdated(object sender, EventArgs e) {
            if (_initialized) {
                Bind();
            }
        }

        internal override void OnDisplayed() {
            base.OnDisplayed();
            // Defaults are selected before SelectedItemChanged is wired, so toggling IsSelected in
            // SelectType and SelectPeriod cannot fire extra Bind calls; one explicit Bind then
            // loads the data.
            if (_initialized == false) {
                _initialized = true;

                this.SelectType(Types.SeenFilterType.TypeAll);
                this.SelectPeriod(Types.SeenFilterPeriod.RecentlyAdded);

                this.tvType.SelectedItemChanged += tvi_SelectedItemChanged;
                this.tvPeriod.SelectedItemChanged += tvi_SelectedItemChanged;

                this.Bind();
            }
        }

        private List<Types.Seen> DataSource {
            get {
                if (_lstSeen == null)
                    _lstSeen = new List<Types.Seen>();

                return _lstSeen;
            }
        }


        /// <summary>
        /// The title box is used as a case-insensitive regex searched anywhere in each title. Blank
        /// text or fewer than 3 characters returns the cached list itself, not a copy. An invalid
        /// pattern such as "(ab" throws ArgumentException, and the full list is returned instead of
        /// a partial result.
        /// </summary>
        private List<Types.Seen> ApplyFilter() {
            var filter = WpfUtility.GetText(this.tbTitle);
            if (string.IsNullOrWhiteSpace(filter) || filter.Length < 3)
                return DataSource;

            var filteredList = new List<Types.Seen>();

            try {
                foreach (var item in DataSource) {
                    // A null Title makes Regex.IsMatch throw ArgumentNullException, which derives
                    // from ArgumentException and so also falls back to the full list.
                    if (Regex.IsMatch(item.Title, filter, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                        filteredList.Add(item);
                }
            }
            catch (ArgumentException) {
                return DataSource;
            }

            return filteredList;
        }

        /// <summary>
        /// justFilter true re-filters the cached DataSource only; false reads the tree selections
        /// and reloads the list from the server.
        /// </summary>
        private void Bind(bool justFilter = false) {
            // Shared by the server success path, the error path and the filter-only path;
            // Dispatcher.Invoke runs the body on the UI thread whichever thread calls it.
            Action<Types.Seen[]> clearAndRebindList = (list) => {
                Dispatcher.Invoke(new Action(() => {
                    try {
                        lv.BeginInit();
                        // ItemsSource is detached first because it may be the very DataSource
                        // instance that is about to be cleared and refilled.
                        lv.ItemsSource = null;

                        if (justFilter == false) {
                            // On a full rebind the old data is always dropped, so a null list from
                            // the error path leaves the view empty.
                            DataSource.Clear();
                        }

                        List<Types.Seen> showedData = null;
                        if (justFilter == false && list != null) {
                            DataSource.AddRange(list);
                        }

                        showedData = this.ApplyFilter();

                        lv.ItemsSource = showedData;

                        // The first row is auto-selected and focused only after a server load, not
                        // while typing a filter, so keyboard focus stays in the title box.
                        if (showedData != null && showedData.Count > 0 && justFilter == false && lv.Items.Count > 0) {
                            lv.SelectedIndex = 0;

                            lv.Focus();
                        }

                        int movieCount = 0;
                        int tvSeriesCount = 0;
                        if (showedData != null) {
                            foreach (var file in showedData) {
                                // A row counts as TV series only when Season > 0 and Episode >= 0;
                                // any other row, including Season 0, counts as a movie.
                                if (file.Season > 0 && file.Episode >= 0)
                                    tvSeriesCount++;
                                else
                                    movieCount++;
                            }
                        }

                        var sb = new StringBuilder();


                        double hours = 0;

                        // Runtime uses 100 minutes per movie and 30 per series entry, then
                        // converts to hours; for example 3 movies and 4 series entries give 300 +
                        // 120 = 420 minutes, shown as 7.0 hours.
                        hours += movieCount * 100;
                        hours += tvSeriesCount * 30;

                        hours = hours / 60;


                        // The branches cover every combination of zero and non-zero counts, so the
                        // summary text is always replaced, even with the empty-list hint.
                        if (movieCount == 0 && tvSeriesCount == 0) {
                            sb.Append("No entries by current filter. Please change filter or add some entries by clicking 'add' button below.");
                        }
                        else if (movieCount > 0 && tvSeriesCount > 0) {
                            sb.AppendFormat("displaying {0} movie and {1} TV Series entries, approximate runtime is {2:0.0} hours", movieCount, tvSeriesCount, hours);
                        }
                        else if (movieCount > 0) {
                            sb.AppendFormat("displaying {0} movie entries, approximate runtime is {1:0.0} hours", movieCount, hours);
                        }
                        else if (tvSeriesCount > 0) {
                            sb.AppendFormat("displaying {0} TV Series entries, approximate runtime is {1:0.0} hours", tvSeriesCount, hours);
                        }

                        WpfUtility.SetText(this.tbDisplayedItems, sb.ToString());
                    }
                    finally {
                        // The finally block pairs EndInit with BeginInit and clears the wait
                        // cursor set before the fetch, even if filtering or the summary update
                        // throws.
                        lv.EndInit();
                        this.Cursor = null;
                    }
                }));
            };


            // Filter-only path: passing null with justFilter true leaves DataSource untouched and
            // makes no server call.
            if (justFilter == true) {
                clearAndRebindList.Invoke(null);
                return;
            }



            // If no type item is selected, Bind returns without fetching and the current list
            // stays on screen; the same holds for the period tree below.
            Types.SeenFilterType selectedType;
            if (this.tviTypeMovies.IsSelected == true)
                selectedType = Types.SeenFilterType.TypeMovies;
            else if (this.tviTypeSeries.IsSelected == true)
                selectedType = Types.SeenFilterType.TypeTvSeries;
            else if (this.tviTypeAll.IsSelected == true)
                selectedType = Types.SeenFilterType.TypeAll;
            else
                return;


            Types.SeenFilterPeriod selectedPeriod;
            if (this.tviLast7Days.IsSelected == true)
                selectedPeriod = Types.SeenFilterPeriod.SeenInLast7Days;
            else if (this.tviLast30Days.IsSelected == true)
                selectedPeriod = Types.SeenFilterPeriod.SeenInLast30Days;
            else if (this.tviLast180Days.IsSelected == true)
                selectedPeriod = Types.SeenFilterPeriod.SeenInLast6Months;
            else if (this.tviLast365Days.IsSelected == true)
                selectedPeriod = Types.SeenFilterPeriod.SeenInLast12Months;
            else if (this.tviAllTime.IsSelected == true)
                selectedPeriod = Types.SeenFilterPeriod.SeenInAllTime;
            else if (this.tviRecentlyAdded.IsSelected == true)
                selectedPeriod = Types.SeenFilterPeriod.RecentlyAdded;
            else
                return;

            // The wait cursor is reset in the finally of clearAndRebindList, which runs on both
            // the success and the error callback.
            this.Cursor = Cursors.Wait;

            // The error callback reports the message and then rebinds with null, so the list ends
            // empty instead of showing stale rows.
            Globals.DaldeliaServerProxyInstance.GetSeenList(selectedType, selectedPeriod,
                list => {
                    clearAndRebindList.Invoke(list);
                },
                error => {
                    DialogMessage.ShowErrorWithList("error", "Error while getting list.", new string[] { error });

                    clearAndRebindList.Invoke(null);
                },
                () => {
                });
        }

        /// <summary>
        /// Clears all three items first so at most one stays selected; a value matching no branch
        /// leaves none selected, which makes Bind return early.
        /// </summary>
        private void SelectType(Types.SeenFilterType type) {
            this.tviTypeMovies.IsSelected = false;
            this.tviTypeSeries.IsSelected = false;
            this.tviTypeAll.IsSelected = false;

            if (type == Types.SeenFilterType.TypeMovies) {
                this.tviTypeMovies.IsSelected = true;
                return;
            }
            if (type == Types.SeenFilterType.TypeTvSeries) {
                this.tviTypeSeries.IsSelected = true;
                return;
            }
            if (type == Types.SeenFilterType.TypeAll) {
                this.tviTypeAll.IsSelected = true;
                return;
            }
        }

        /// <summary>
        /// Same scheme as SelectType for the six period items; the 180- and 365-day items map to
        /// the six- and twelve-month values.
        /// </summary>
        private void SelectPeriod(Types.SeenFilterPeriod period) {
            this.tviLast7Days.IsSelected = false;
            this.tviLast30Days.IsSelected = false;
            this.tviLast180Days.IsSelected = false;
            this.tviLast365Days.IsSelected = false;
            this.tviAllTime.IsSelected = false;
            this.tviRecentlyAdded.IsSelected = false;

            if (period == Types.SeenFilterPeriod.SeenInLast7Days) {
                this.tviLast7Days.IsSelected = true;
                return;
            }
            if (period == Types.SeenFilterPeriod.SeenInLast30Days) {
                this.tviLast30Days.IsSelected = true;
                return;
            }
            if (period == Types.SeenFilterPeriod.SeenInLast6Months) {
                this.tviLast180Days.IsSelected = true;
                return;
            }
            if (period == Types.SeenFilterPeriod.SeenInLast12Months) {
                this.tviLast365Days.IsSelected = true;
                return;
            }
            if (period == Types.SeenFilterPeriod.SeenInAllTime) {
                this.tviAllTime.IsSelected = true;
                return;
            }
            if (period == Types.SeenFilterPeriod.RecentlyAdded) {
                this.tviRecentlyAdded.IsSelected = true;
                return;
            }
        }

        /// <summary>
        /// index is the list view's selected index when the request starts; the completion handler
        /// uses it to drop images for a selection that has since changed.
        /// </summary>
        private void DownloadImageAsyncAndForget(string IMDb, int index) {
            if (string.IsNullOrWhiteSpace(IMDb))
                return;

            // The normalized id serves as both the cache key and the thumbnail file name in the
            // URL.
            var imdb = Globals.TryGetImdbId(IMDb);

            // On a cache hit the poster is shown at once and no download starts; the inner check
            // re-reads the cache and image on the UI thread before using them.
            if (this._posterCache != null && this._posterCache.IMDb == imdb) {
                this.Dispatcher.Invoke(new Action(() => {
                    if (this.imgPoster != null && this._posterCache != null && this._posterCache.IMDb == imdb && this._posterCache.Image != null) {
                        this.imgPoster.Source = this._posterCache.Image;
                        this.imgPosterB.Visibility = Visibility.Visible;
                    }
                }));
                return;
            }

            // On a cache miss the previous poster stays visible until the download completes. The
            // web client is created and started on a pool thread, and the id and index travel as
            // user state to wc_DownloadDataCompleted.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(a => {
                var wc = new ClientManager.MyWebClient();
                ClientManager.AutoInitWebClient(wc, true);
                wc.DownloadDataCompleted += wc_DownloadDataCompleted;
                wc.DownloadDataAsync(new Uri(Globals.GetDaldeliaRelativeUrl("thumbnail/" + imdb + ".jpg")), new object[] { imdb, index });
            }));
        }

        /// <summary>
        /// The client is disposed first, so it is released even when the result is then discarded
        /// for cancellation, error, malformed user state or empty data.
        /// </summary>
        private void wc_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e) {
            var webClient = sender as WebClient;
            if (webClient != null)
                webClient.Dispose();

            //kontrola nevraceni vyjimky
            if (e.Cancelled || e.Error != null)
                return;

            var a = e.UserState as object[];
            if (a == null || a.Length != 2)
                return;

            var imdb = a[0] as string;
            // This unboxing cast relies on the second element being the int packed by
            // DownloadImageAsyncAndForget.
            var index = (int)a[1];
            if (imdb == null || this.imgPoster == null)
                return;

            var data = e.Result;
            if (data == null || data.Length == 0)
                return;

            this.lv.Dispatcher.Invoke(new Action(delegate () {
                // The image is applied and cached only if the selected index still equals the one
                // recorded at request time; otherwise the downloaded data is discarded.
                if (this.lv.SelectedIndex == index) {
                    this.Dispatcher.Invoke(new Action(() => {
                        // The MemoryStream is handed to the BitmapImage as its StreamSource and is
                        // not disposed here.
                        var ms = new MemoryStream(data);
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = ms;
                        image.EndInit();

                        // Caching happens only for images actually shown, so reselecting the same
                        // row reuses this image without a new download.
                        this._posterCache = new PosterWrapper() {
                            Image = image,
                            IMDb = imdb
                        };
                        this.imgPoster.Source = image;

                        this.imgPosterB.Visibility = Visibility.Visible;
                    }));
                }
            }));
        }

        private class PosterWrapper {
            public string IMDb { get; set; }
            public BitmapImage Image { get; set; }
        }

        private void imgPosterB_MouseDown(object sender, MouseButtonEventArgs e) {
            // Clicking the poster opens the IMDb page for the selected row; rows without an IMDb
            // value do nothing.
            var seen = lv.SelectedItem as Types.Seen;
            if (seen == null || string.IsNullOrWhiteSpace(seen.IMDb))
                return;

            Daldelia.MyUtility.Browser.OpenUrl(Daldelia.Globals.GetIMDbUrl(seen.IMDb));
        }

        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Only the first Seen among the added items is used, and the list's current
            // SelectedIndex is passed on as the staleness token.
            foreach (var a in e.AddedItems) {
                var seen = a as Types.Seen;
                if (seen != null) {
                    this.DownloadImageAsyncAndForget(seen.IMDb, lv.SelectedIndex);
                    break;
                }
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e) {
            Globals.InlineWindowTemplate.ShowControl(new DialogSeenVideo() {
                CustomTitle = "add to your personal list of videos you have seen",
                OnItemSelected = (imdb, seenLocal) => {
                    // A null imdb from the dialog skips the server call; on success Bind reloads
                    // the list through the dispatcher, while a failure only shows an error and
                    // leaves the list as it was.
                    if (imdb != null) {
                        Globals.DaldeliaServerProxyInstance.AddToSeenList(imdb, seenLocal,
                           () => {
                               this.Dispatcher.Invoke(new Action(() => {
                                   Bind();
                               }));
                           },
                           error => {
                               DialogMessage.ShowErrorWithList("error", "Error while trying to add new item.", new string[] { error });
                           },
                           () => {
                           });
                    }
                }
            });
        }

        private void tbTitle_TextChanged(object sender, TextChangedEventArgs e) {
            Bind(true);
        }

        private void tvi_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            Bind();
        }

        private void rowEdit_Click(object sender, RoutedEventArgs e) {
            EditSelectedRow();
        }

        private void EditSelectedRow() {
            var seen = lv.SelectedItem as Types.Seen;
            if (seen == null)
                return;

            // The captured seen object both prefills the dialog and supplies the Id of the record
            // to update, even if the selection changes while the dialog is open.
            Globals.InlineWindowTemplate.ShowControl(new DialogSeenVideo() {
                CustomTitle = "update item",
                Prefilled = seen,
                OnItemSelected = (imdb, seenLocal) => {
                    if (imdb != null) {
                        Globals.DaldeliaServerProxyInstance.UpdateSeenList(seen.Id, imdb, seenLocal,
                           () => {
                               this.Dispatcher.Invoke(new Action(() => {
                                   Bind();
                               }));
                           },
                           error => {
                               DialogMessage.ShowErrorWithList("error", "Error while trying to update item.", new string[] { error });
                           },
                           () => {
                           });
                    }
                }
            });
        }

        private void rowDelete_Click(object sender, RoutedEventArgs e) {
            DeleteSelectedRow();
        }

        private void DeleteSelectedRow() {
            var seen = lv.SelectedItem as Types.Seen;
            if (seen == null)
                return;

            // Focus is captured before the question dialog and restored after either answer, so
            // keyboard focus returns to where Delete was pressed.
            var focusedElement = FocusManager.GetFocusedElement(Globals.MainForm);

            var restoreFocus = new Action(() => {
                if (focusedElement != null) {
                    FocusManager.SetFocusedElement(Globals.MainForm, focusedElement);
                }
            });

            DialogMessage.ShowQuestion("delete item", "Do you really want to delete '{0}'?", null,
                    new Action(() => {
                        Globals.DaldeliaServerProxyInstance.DeleteFromSeenList(seen.Id,
                           () => {
                               this.Dispatcher.Invoke(new Action(() => {
                                   Bind();
                               }));
                           },
                           error => {
                               DialogMessage.ShowErrorWithList("error", "Error while trying to delete item.", new string[] { error });
                           }, null);

                        // Focus is restored right after the delete request is issued, not after
                        // the server responds.
                        restoreFocus.Invoke();
                    }), new Action(() => {
                        restoreFocus.Invoke();
                    }), false, seen.ToString());
        }

        private void lv_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            EditSelectedRow();
        }

        private void TabSeen_PreviewKeyUp(object sender, KeyEventArgs e) {
            // Delete is ignored when it comes from a TextBox, so editing the title filter never
            // deletes the selected row.
            if (e.Key == Key.Delete && !(e.OriginalSource is TextBox)) {
                e.Handled = true;
                DeleteSelectedRow();
            }
        }
    }
}
