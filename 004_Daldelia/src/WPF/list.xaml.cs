/*
 * Shows search results in a data grid and styles each row by the state of the subtitle it wraps.
 * Each DaldeliaItem wraps one result record and derives the column values and row brushes from it.
 * The brushes are static fields shared by every instance, loaded from the main window's resources
 * and reloaded when the theme changes. When the list is empty, the control shows a start tip over
 * a faded poster image; that image is cached on disk, loaded once into a frozen bitmap and
 * downloaded again when it is missing or older than 30 days. The control also runs the
 * search-in-progress panel, with a countdown on the button that cancels third-party searches.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Daldelia.MyUtility;
using Daldelia.MyTypes;
using Daldelia.Types;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using static Daldelia.Controls.SuperListItem;

namespace Daldelia.WPF
{
    public partial class List : UserControl, IMultilingual
    {
        /// <summary>
        /// Set on the first Loaded event, so Loaded translates the headers at most once; later
        /// changes come through the TranslationRequested event.
        /// </summary>
        private bool _translated;
        #region Colors
        /// <summary>
        /// These row brushes are static, so all List instances share them. They stay null until
        /// InitThemeInternal finds the resources, and DaldeliaItem returns them directly, so rows
        /// built before then get a null brush.
        /// </summary>
        internal static Brush _backgroundColorNormal;
        internal static Brush _backgroundColorReleaseMatch;
        internal static Brush _backgroundColorSynchronized;
        internal static Brush _backgroundColorVotedBad;

        internal static Brush _backgroundColorNormalHigh;
        internal static Brush _backgroundColorReleaseMatchHigh;
        internal static Brush _backgroundColorSynchronizedHigh;
        internal static Brush _backgroundColorVotedBadHigh;
        internal static Brush _foregroundText;
        internal static Brush _foregroundTextHigh;
        #endregion



        //Additions
        private readonly ObservableCollection<DaldeliaItem> _items;

        /// <summary>
        /// Resolved once on first use of CachedPosterPath and shared by all instances.
        /// </summary>
        private static string _cachedPosterPath;
        /// <summary>
        /// Brush built from _bgPoster for this control, so a later TrySetPoster can reuse it
        /// without building it again.
        /// </summary>
        private ImageBrush _cachedPoster;
        /// <summary>
        /// Decoded poster shared by all instances. It is frozen, so it can be created on one thread
        /// and used on another, and it stays null while no poster file exists.
        /// </summary>
        private static BitmapImage _bgPoster = null;

        public List()
        {
            // The XAML parts (lv, tbStartTip and the search panel) must exist before any of the
            // handlers below can run, since each of them touches those parts.
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            _items = new ObservableCollection<DaldeliaItem>();
            // Each change to the collection runs OnCollectionChanged, which rebinds the grid and
            // switches the start tip. BeginUpdate and EndUpdate detach and reattach this handler
            // to batch changes.
            _items.CollectionChanged += _items_CollectionChanged;

            // Both handlers come from a global event hub, so they fire for this control wherever
            // the event is raised.
            Globals.Instance.Events.PrimarySourceReturnedResults += Events_PrimarySourceReturnedResults;
            Globals.Instance.Events.TranslationRequested += Events_TranslationRequested;

            // Manual translation of list headers
            this.Loaded += List_Loaded;

            // try not to break initialization workflow while fix the button color bug
            Globals.Instance.Events.ThemeChanged += EventsThemeChanged;
        }

        /// <summary>
        /// InitThemeInternal loads only brushes that are still null, so the cached brushes must be
        /// cleared first. Without that, the old theme's brushes would stay.
        /// </summary>
        private void EventsThemeChanged(object sender, System.EventArgs e)
        {
            this.InvalidateTheme();
            this.InitTheme();
        }

        /// <summary>
        /// Loaded can fire again when the control is re-added to the visual tree, so the flag keeps
        /// this from translating more than once.
        /// </summary>
        private void List_Loaded(object sender, RoutedEventArgs e)
        {
            if(!_translated)
            {
                _translated = true;
                Translate();
            }
        }

        /// <summary>
        /// Makes up to 20 tries. A try that throws ResourceReferenceKeyNotFoundException waits 250
        /// ms before the next one, so these waits add up to at most 5 seconds. A try that returns
        /// false retries at once, and the first try that returns true stops the loop.
        /// </summary>
        private void InitTheme()
        {
            for(int i = 0; i < 20; i++)
            {
                try
                {
                    if(InitThemeInternal())
                        break;
                }
                catch(ResourceReferenceKeyNotFoundException)
                {
                    // This blocks the calling thread, so on the UI thread the window does not
                    // respond during the wait.
                    Thread.Sleep(250);
                }
            }
        }
        
        /// <summary>
        /// Looks up each brush that is still null through the main window's resources, in a fixed
        /// order, and returns false at the first key that is not found. Brushes loaded on earlier
        /// tries stay set, so a retry only looks for the rest. When Globals.MainForm is null, no
        /// branch runs and the method returns true without loading anything.
        /// </summary>
        private bool InitThemeInternal()
        {
            // TryFindResource searches up from the element it is called on, so using the main
            // window as the owner makes the lookup use the application's current theme resources.
            if(_backgroundColorNormal == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorNormal = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemNormal") as Brush;
                if(_backgroundColorNormal == null)
                    return false;
            }
            if(_backgroundColorNormalHigh == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorNormalHigh = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemNormalHighlight") as Brush;
                if(_backgroundColorNormalHigh == null)
                    return false;
            }
            if(_foregroundText == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _foregroundText = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemForeground") as Brush;
                if(_foregroundText == null)
                    return false;
            }
            if (_foregroundTextHigh == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _foregroundTextHigh = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemForegroundHighlight") as Brush;
                if (_foregroundTextHigh == null)
                    return false;
            }
            if(_backgroundColorReleaseMatch == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorReleaseMatch = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemReleaseMatch") as Brush;
                if(_backgroundColorReleaseMatch == null)
                    return false;
            }
            if(_backgroundColorReleaseMatchHigh == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorReleaseMatchHigh = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemReleaseMatchHighlight") as Brush;
                if(_backgroundColorReleaseMatchHigh == null)
                    return false;
            }
            if(_backgroundColorSynchronized == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorSynchronized = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemSynchronized") as Brush;
                if(_backgroundColorSynchronized == null)
                    return false;
            }
            if(_backgroundColorSynchronizedHigh == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorSynchronizedHigh = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemSynchronizedHighlight") as Brush;
                if(_backgroundColorSynchronizedHigh == null)
                    return false;
            }
            if (_backgroundColorVotedBad == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorVotedBad = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemVotedBad") as Brush;
                if (_backgroundColorVotedBad == null)
                    return false;
            }
            if (_backgroundColorVotedBadHigh == null && Globals.MainForm != null)
            {
                // important to set the owner control
                _backgroundColorVotedBadHigh = (Globals.MainForm as FrameworkElement).TryFindResource("ListItemVotedBadHigh") as Brush;
                if (_backgroundColorVotedBadHigh == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Clears every brush so that the next InitThemeInternal reloads all ten of them.
        /// </summary>
        private void InvalidateTheme()
        {
            _backgroundColorNormal = null;
            _backgroundColorReleaseMatch = null;
            _backgroundColorSynchronized = null;
            _backgroundColorVotedBad = null;

            _backgroundColorNormalHigh = null;
            _backgroundColorReleaseMatchHigh = null;
            _backgroundColorSynchronizedHigh = null;
            _backgroundColorVotedBadHigh = null;

            _foregroundText = null;
            _foregroundTextHigh = null;
        }
        
        /// <summary>
        /// Raised after this control has restyled the rows, so subscribers see the selection once
        /// the highlight has been applied.
        /// </summary>
        internal event SelectionChangedEventHandler SelectionChanged;
        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if(SelectionChanged != null)
                SelectionChanged(this, e);
        }

        /// <summary>
        /// Rows that lost selection go back to their state brush and the normal text brush, and
        /// rows that gained it take their highlight brushes. Restyling runs before the event is
        /// forwarded.
        /// </summary>
        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach(DaldeliaItem item in e.RemovedItems)
                Highlight(item, lv.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow, false, BrushFromItem(item), _foregroundText);

            foreach(DaldeliaItem item in e.AddedItems)
                Highlight(item, lv.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow, true, HighlightBrushFromItem(item), HighlightTextFromItem(item));

            OnSelectionChanged(e);
        }

        /// <summary>
        /// A null item falls back to the system window brush. Otherwise the choice is the item's
        /// state brush, which may be null before the theme loads.
        /// </summary>
        private static Brush BrushFromItem(DaldeliaItem item)
        {
            if(item == null)
                return SystemColors.WindowBrush;
            return item.BackgroundColor;
        }

        /// <summary>
        /// The null-item fallback is the system highlight brush.
        /// </summary>
        private static Brush HighlightBrushFromItem(DaldeliaItem item)
        {
            if(item == null)
                return SystemColors.HighlightBrush;
            return item.HighlightBackgroundColor;
        }

        /// <summary>
        /// A null item falls back to the shared highlight text brush, which is also what
        /// HighlightTextColor returns for real items.
        /// </summary>
        private static Brush HighlightTextFromItem(DaldeliaItem item)
        {
            if(item == null)
                return _foregroundTextHigh;
            return item.HighlightTextColor;
        }

        /// <summary>
        /// ContainerFromItem returns null for a row that has no container yet, for example one
        /// scrolled out of a virtualized grid, so that row is left as it is. Ad rows keep their own
        /// look and are never restyled.
        /// </summary>
        private void Highlight(DaldeliaItem item, DataGridRow row, bool isSelected, Brush background, Brush text)
        {
            if(row == null)
                return;
            if(item != null && item.IsAd)
                return;

            row.Background = background;           
            // Every Label in the row, including those in the row details, takes the text brush.
            foreach(var e in WpfUtility.FindVisualChildren<Label>(row))
                e.Foreground = text;

            foreach(var rowDetail in WpfUtility.FindVisualChildren<RowDetails>(row))
            {
                rowDetail.IsSelected = isSelected;

                // Walks up from each RowDetails to the nearest ancestor whose Tag is
                // "gridRowDetails" and gives it the row background. If no ancestor has that tag,
                // only the row itself changes color.
                for (DependencyObject visual = VisualTreeHelper.GetParent(rowDetail); visual != null; visual = VisualTreeHelper.GetParent(visual))
                {
                    if (string.Compare(visual.GetValue(FrameworkElement.TagProperty) as string, "gridRowDetails") == 0)
                    {
                        visual.SetValue(Control.BackgroundProperty, background);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The control's own collection. The grid is bound to it in OnCollectionChanged, not in the
        /// constructor.
        /// </summary>
        public ObservableCollection<DaldeliaItem> Items
        {
            get { return _items; }
        }

        public DaldeliaItem SelectedItem
        {
            get { return lv.SelectedItem as DaldeliaItem; }
            set { lv.SelectedItem = value; }
        }

        public int SelectedIndex
        {
            get { return lv.SelectedIndex; }
            set { lv.SelectedIndex = value;}
        }

        /// <summary>
        /// Detaches the change handler so that a batch of adds or removes does not rebind the grid
        /// once per change. It must be paired with EndUpdate, or the list stops reacting to
        /// changes.
        /// </summary>
        public void BeginUpdate()
        {
            _items.CollectionChanged -= _items_CollectionChanged;
        }

        /// <summary>
        /// Runs one refresh with null event args for the whole batch, then reattaches the handler
        /// so later single changes refresh again.
        /// </summary>
        public void EndUpdate()
        {
            OnCollectionChanged(this, null);
            _items.CollectionChanged += _items_CollectionChanged;
        }

        /// <summary>
        /// Shows the start tip and the poster when the list is empty, and hides both when it is
        /// not. It can be called from any thread: off the UI thread, the work is queued to the
        /// dispatcher and runs later, not before this returns.
        /// </summary>
        private void SetStartTipIfNeeded()
        {
            Action func = () =>
            {
                if (Items != null && Items.Count > 0)
                {
                    tbStartTip.Visibility = Visibility.Collapsed;

                    ShowPosterBkg(false);
                }
                else
                {
                    tbStartTip.Visibility = Visibility.Visible;

                    ShowPosterBkg(true);
                }
            };

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(func);
            }
            else
            {
                func();
            }
        }

        /// <summary>
        /// Lazily builds the poster cache file path under the application's local data folder. The
        /// path is computed once and reused by every caller.
        /// </summary>
        protected static string CachedPosterPath
        {
            get
            {
                if (_cachedPosterPath == null)
                {
                    _cachedPosterPath = Path.Combine(Globals.LocalDaldeliaData, "App", "Daldelia.PosterCache.dat");
                }
                return _cachedPosterPath;
            }
        }


        /// <summary>
        /// Reuses this control's brush when it exists. Otherwise it builds one from the shared
        /// bitmap, which does nothing while no bitmap is loaded.
        /// </summary>
        private void TrySetPoster()
        {
            if (_cachedPoster != null)
            {
                lv.Background = _cachedPoster;
            }
            else
            {
                TrySetPosterBkgFromFile();
            }
        }

        /// <summary>
        /// Returns early once a bitmap is loaded, so reloading a changed file needs _bgPoster to be
        /// cleared first. The file is copied into memory and the stream closed before decoding, so
        /// the file is not kept open. OnLoad decodes the whole image during EndInit, and Freeze
        /// lets the bitmap be shared across threads. Any error is logged and leaves _bgPoster null.
        /// </summary>
        internal static void TryInitBackgroundBitmap()
        {
            try
            {
                if (_bgPoster != null)
                    return;


                if (File.Exists(CachedPosterPath))
                {
                    MemoryStream memStream = new MemoryStream();
                    using (FileStream fs = new FileStream(CachedPosterPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        fs.CopyTo(memStream);

                    memStream.Seek(0, SeekOrigin.Begin);
                    _bgPoster = new BitmapImage();
                    _bgPoster.BeginInit();
                    _bgPoster.CacheOption = BitmapCacheOption.OnLoad;
                    _bgPoster.StreamSource = memStream;
                    _bgPoster.EndInit();
                    _bgPoster.Freeze();
                }
            }
            catch (Exception ex)
            {
                Globals.Log.WriteDebug("TryInitBackgroundBitmap: " + ex.ToString());
            }
        }

        /// <summary>
        /// Does nothing when no bitmap is loaded. Otherwise it queues the brush creation on this
        /// control's dispatcher, because it can be called from a download callback off the UI
        /// thread. The 0.25 opacity keeps the poster faint behind the start tip.
        /// </summary>
        private void TrySetPosterBkgFromFile()
        {
            try
            {
                if (_bgPoster != null)
                    this.Dispatcher.BeginInvoke((System.Action)(() =>
                    {
                        _cachedPoster = new ImageBrush()
                        {
                            TileMode = TileMode.None,
                            Stretch = Stretch.UniformToFill,
                            Opacity = 0.25,
                            ImageSource = _bgPoster
                        };
                        lv.Background = _cachedPoster;
                    }));


                
            }
            catch
            {
                //Ignore
            }
        }
        
        /// <summary>
        /// Starts a download when the cache file is missing or was last written more than 30 days
        /// ago. For example, a file 31 days old is replaced, while one 29 days old is kept. The
        /// time is compared in UTC, so time zone and daylight-saving changes do not shift it.
        /// </summary>
        internal static void TryDownloadNewPosterIfNeededAsync(List lv)
        {
            try
            {
                if (File.Exists(CachedPosterPath))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(CachedPosterPath);
                    DateTime modified = fi.LastWriteTimeUtc;
                    if ((DateTime.UtcNow - modified).TotalDays > 30)
                    {
                        TryDownloadNewPosterAsync(lv);
                    }
                }
                else
                {
                    TryDownloadNewPosterAsync(lv);
                }
            }
            catch (Exception ex)
            {
                Globals.Log.WriteDebug("TryDownloadNewPosterIfNeededAsync: " + ex.ToString());
            }
        }

        /// <summary>
        /// Asks the server proxy for a poster URL and handles the result in a callback. A blank URL
        /// or an empty download leaves the cached file and the bitmap as they are. On success, the
        /// file is overwritten, the shared bitmap is cleared so that TryInitBackgroundBitmap
        /// decodes the new file, and the given control, if any, gets the new poster. Errors in the
        /// request and in the callback are logged separately.
        /// </summary>
        private static void TryDownloadNewPosterAsync(List lv)
        {
            try
            {
                Globals.DaldeliaServerProxyInstance.GetTrendingPosterAsync(async (url) =>
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            using (MyUtility.ClientManager.MyWebClient client = new MyUtility.ClientManager.MyWebClient())
                            {
                                MyUtility.ClientManager.AutoInitWebClient(client);
                                byte[] bytes = await client.DownloadDataTaskAsync(url);
                                if (bytes != null && bytes.Length > 0)
                                {
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();

                                    File.WriteAllBytes(CachedPosterPath, bytes);

                                    // Must be cleared here, because TryInitBackgroundBitmap
                                    // returns at once while a bitmap is loaded.
                                    if (_bgPoster != null)
                                        _bgPoster = null;
                                    TryInitBackgroundBitmap();
                                    lv?.TrySetPosterBkgFromFile();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.WriteDebug("TryDownloadNewPosterIfNeededAsync 1: " + ex.ToString());
                    }
                });
            }
            catch (Exception ex)
            {
                Globals.Log.WriteDebug("TryDownloadNewPosterIfNeededAsync 2: " + ex.ToString());
            }
        }

        /// <summary>
        /// While the poster shows, the scroll bar is hidden. The background is cleared in both
        /// branches, so hiding the poster drops any poster brush, and showing it applies the cached
        /// or file-based brush again.
        /// </summary>
        private void ShowPosterBkg(bool isVisible)
        {
            Action func = () =>
            {
                if (isVisible)
                {
                    lv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    lv.Background = null;
                    TrySetPoster();

                }
                else
                {
                    lv.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                    lv.Background = null;
                }
            };

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(func);
            }
            else
            {
                func();
            }
        }

        /// <summary>
        /// Rebinds ItemsSource on each call, so the grid follows whatever collection Items returns.
        /// The start tip is updated first.
        /// </summary>
        protected virtual void OnCollectionChanged(object sender,  NotifyCollectionChangedEventArgs e)
        {
            SetStartTipIfNeeded();
            lv.ItemsSource = Items;
        }

        private void _items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnCollectionChanged(sender, e);
        }

        /// <summary>
        /// The contents of the row details are created when the details are shown, so the selected
        /// rows are highlighted again to style the new labels and the details background.
        /// </summary>
        private void lv_RowDetailsVisibilityChanged(object sender, DataGridRowDetailsEventArgs e)
        {
            if(lv.SelectedItems == null)
                return;

            foreach(DaldeliaItem item in lv.SelectedItems)
                Highlight(item, lv.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow, true, HighlightBrushFromItem(item), HighlightTextFromItem(item));
        }

        public ObservableCollection<DataGridColumn> Columns
        {
            get { return lv.Columns; }
        }

        /// <summary>
        /// Gives every column a minimum width of 90, then sizes all columns except the last to Auto
        /// and stretches the last one with Star to fill the remaining width. Title and Rate
        /// override the minimum with 300 and 25. For example, with six columns, columns 0 to 4
        /// become Auto and column 5 takes the rest.
        /// </summary>
        internal void AutoSizeColumns()
        {
            for(int i = 0; i < lv.Columns.Count; i++)
            {
                DataGridColumn column = lv.Columns[i];
                // SizeToCells is overwritten in both branches below, so it never remains as the
                // final width.
                column.Width = DataGridLength.SizeToCells;
                column.MinWidth = 90;

                if(i < lv.Columns.Count - 1)
                {
                    column.Width = DataGridLength.Auto;

                    if(string.Compare(column.SortMemberPath, "Title", StringComparison.InvariantCulture) == 0)
                        column.MinWidth = 300;
                    else if(string.Compare(column.SortMemberPath, "Rate", StringComparison.InvariantCulture) == 0)
                        column.MinWidth = 25;
                }
                else
                {
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }
            }
        }

        /// <summary>
        /// Drops every minimum and sizes each column to its header text only.
        /// </summary>
        internal void AutoSizeColumnsToMin()
        {
            for(int i = 0; i < lv.Columns.Count; i++)
            {
                DataGridColumn column = lv.Columns[i];
                column.MinWidth = 0;
                column.Width = DataGridLength.SizeToHeader;
            }
        }

        /// <summary>
        /// Both steps are queued to the dispatcher at the same priority, so the items are cleared
        /// before the search panel is shown.
        /// </summary>
        internal void DoSearchingAnimation(CancellationTokenSource cts)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Items.Clear();
            }));

            BeginAnimation(cts);
        }

        internal void StopSearchingAnimation()
        {
            DispatchEndAnimation();
        }

        /// <summary>
        /// Runs at Render priority so the button's opacity changes on the next render pass once the
        /// primary source has answered.
        /// </summary>
        private void Events_PrimarySourceReturnedResults(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)(() => { btnCancelThirdParty.Opacity = 1.0; }));
        }

        /// <summary>
        /// Keeps the token source in the cancel button's Tag, where btnCancelThirdParty_Click reads
        /// it back. Making the panel visible triggers pnlSearchAnim_IsVisibleChanged, which starts
        /// the countdown.
        /// </summary>
        private void BeginAnimation(CancellationTokenSource cts)
        {
            Action func = () =>
            {
                WpfUtility.SetText(tbCancelThirdParty, Globals.Instance.TranslationManager.GetText("TabSearch_SearchInProgress_Button_CancelSearchingThirdParty", "Cancel searching third party databases"));
                btnCancelThirdParty.Opacity = 1.0;
                btnCancelThirdParty.Tag = cts;
                ctrlProgress.IsActive = true;
                pnlSearchAnim.Visibility = Visibility.Visible;
            };

            Dispatcher.BeginInvoke(func);
        }

        /// <summary>
        /// Send is the highest dispatcher priority, so hiding the panel runs ahead of work already
        /// queued at lower priorities, such as a pending BeginAnimation.
        /// </summary>
        private void DispatchEndAnimation()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Send, (System.Action)(() =>
            {
                ctrlProgress.IsActive = false;
                pnlSearchAnim.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Only a right click inside a row's details selects that row, so a context menu opened
        /// there acts on the item that was clicked. Items are matched by reference, and the first
        /// match is selected.
        /// </summary>
        private void rowDetails_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Right)
                return;

            Grid grid = sender as Grid;
            if (grid == null)
                return;

            DataGridRow row = DataGridRow.GetRowContainingElement(grid);
            if (row == null)
                return;

            List.DaldeliaItem item = row.Item as List.DaldeliaItem;
            if (item == null)
                return;

            for(int i = 0; i < lv.Items.Count; i++)
            {
                List.DaldeliaItem compare = lv.Items[i] as List.DaldeliaItem;
                if(compare != null && compare == item)
                {
                    lv.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Raised with the menu as sender and null event args, so handlers must not read the args.
        /// </summary>
        internal event EventHandler ContextMenuOpened;
        private void context_Opened(object sender, RoutedEventArgs e)
        {
            if(ContextMenuOpened != null)
                ContextMenuOpened(sender, null);
        }

        /// <summary>
        /// Moves the selection one row at a time and keeps it in view. Down and Right select row 0
        /// when nothing is selected and stop at the last row. For example, with five items and
        /// index 4 selected, Down keeps index 4 and still marks the key as handled. Up, Left and
        /// Home act only when a row is already selected. PageUp and PageDown scroll without
        /// changing the selection. Other keys, and keys that find nothing to act on, go to the base
        /// handler.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Down || e.Key == Key.Right)
            {
                if (lv.Items.Count > 0)
                {
                    if (lv.SelectedIndex < 0)
                        lv.SelectedIndex = 0;
                    else
                    {
                        int sel = lv.SelectedIndex + 1;
                        if (sel < lv.Items.Count)
                            lv.SelectedIndex = sel;
                    }
                    lv.ScrollIntoView(lv.SelectedItem);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.Up || e.Key == Key.Left)
            {
                if (lv.Items.Count > 0 && lv.SelectedIndex >= 0)
                {
                    int sel = lv.SelectedIndex - 1;
                    if (sel >= 0)
                        lv.SelectedIndex = sel;
                    lv.ScrollIntoView(lv.SelectedItem);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.PageDown)
            {
                if (lv.Items.Count > 0)
                {
                    var viewer = GetVisualChild<ScrollViewer>(lv);
                    if (viewer != null)
                    {
                        viewer.PageDown();
                        e.Handled = true;
                        return;
                    }
                }
            }
            if (e.Key == Key.PageUp)
            {
                if (lv.Items.Count > 0)
                {
                    var viewer = GetVisualChild<ScrollViewer>(lv);
                    if (viewer != null)
                    {
                        viewer.PageUp();
                        e.Handled = true;
                        return;
                    }
                }
            }
            if (e.Key == Key.Home)
            {
                if (lv.Items.Count > 0 && lv.SelectedIndex >= 0)
                {
                    lv.SelectedIndex = 0;
                    lv.ScrollIntoView(lv.SelectedItem);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.End)
            {
                if (lv.Items.Count > 0)
                {
                    lv.SelectedIndex = lv.Items.Count - 1;
                    lv.ScrollIntoView(lv.SelectedItem);
                    e.Handled = true;
                    return;
                }
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Go down on visual tree to find verticalScrollBar.
        /// </summary>
        private static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            // Searches the visual tree depth-first, in child order, and returns the first element
            // of type T. It returns null when there is none, for example before the grid's
            // template has been applied.
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)(object)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
        /// <summary>
        /// Hides the panel first, then raises the cancel event with the token source that
        /// BeginAnimation stored. The token is null if the Tag holds no CancellationTokenSource.
        /// </summary>
        private void btnCancelThirdParty_Click(object sender, RoutedEventArgs e)
        {
            DispatchEndAnimation();
            Globals.Instance.Events.OnThirdPartySearchCanceled(btnCancelThirdParty.Tag as CancellationTokenSource);
        }
        
        /// <summary>
        /// Show seconds counting until third party search times-out
        /// </summary>
        private Guid _searchContext;
        /// <summary>
        /// Each time the panel becomes visible, a new context id is stored and a thread-pool loop
        /// counts down from PluginTimeout / 1000 seconds, one step per second. For example, 15000
        /// ms shows 15 down to 1. A newer search replaces the id, which stops the older loop and
        /// keeps it from resetting the button text. Integer division drops partial seconds, so a
        /// timeout below 1000 ms shows no countdown.
        /// </summary>
        private void pnlSearchAnim_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool)
            {
                if ((bool)e.NewValue)
                {
                    this._searchContext = Guid.NewGuid();
                    // Runs off the UI thread, so the UI updates go through WpfUtility and
                    // ShowPosterBkg, which queue to the dispatcher when needed.
                    ThreadPool.QueueUserWorkItem(async (args) =>
                    {
                        WpfUtility.SetVisibilityAsync(tbStartTip, Visibility.Collapsed);
                        this.ShowPosterBkg(false);

                        Guid searchContext = (Guid)args;
                        for (int i = SettingsProvider.Properties.PluginTimeout / 1000; i > 0; i--)
                        {
                            if (searchContext != this._searchContext)
                                break;
                            WpfUtility.SetText(tbCancelThirdParty, string.Format(Globals.Instance.TranslationManager.GetText("TabSearch_SearchInProgress_Button_CancelSearchingThirdPartyWithTimeout", "Cancel searching third party databases ({0}s)"), i));
                            await Task.Delay(1000).ConfigureAwait(false);
                        }
                        if (searchContext == this._searchContext)
                        {
                            WpfUtility.SetText(tbCancelThirdParty, Globals.Instance.TranslationManager.GetText("TabSearch_SearchInProgress_Button_CancelSearchingThirdParty", "Cancel searching third party databases"));
                        }
                    }, _searchContext);
                }
            }
        }

        #region IMultilingual Members
        private void Events_TranslationRequested(object sender, EventArgs e)
        {
            Translate();
        }

        /// <summary>
        /// Sets the headers by position, so the grid must have at least six columns in the order
        /// title, language, rate, downloads, publisher, submitted. Each lookup falls back to the
        /// given English text.
        /// </summary>
        public void Translate()
        {
            this.lv.Columns[0].Header = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_Column_Title", "title");
            this.lv.Columns[1].Header = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_Column_Language", "language");
            this.lv.Columns[2].Header = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_Column_Rate", "rate");
            this.lv.Columns[3].Header = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_Column_Downloads", "downloads");
            this.lv.Columns[4].Header = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_Column_Publisher", "publisher");
            this.lv.Columns[5].Header = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_Column_Submitted", "submitted");

            this.tbStartTip.Text = Globals.Instance.TranslationManager.GetText("TabSearch_SearchResults_StartTip", "Access millions of subtitles with simple double-click.\r\nStart by drag & dropping video file here or manually search for subtitles.");
            // Called again so the tip's visibility and the poster match the current item count
            // after the text changes.
            SetStartTipIfNeeded();
        }
        #endregion

        #region UI_Item
        /// <summary>
        /// Row model that adapts one result record for binding. Every getter reads the wrapped data
        /// afresh, so values follow that record until Free drops it. An item with no data is either
        /// an ad or an empty row. The setters discard assigned values.
        /// </summary>
        public class DaldeliaItem
        {
            private Daldelia.Controls.SuperListItem.Data _data;

            /// <summary>
            /// Builds an ad row with no wrapped data. Its Title and Releases come from the ad
            /// branches, and Highlight skips it.
            /// </summary>
            internal static DaldeliaItem CreateAd()
            {
                return new DaldeliaItem(null)
                {
                    IsAd = true,
                    AdUrl = new AdDetails("test12345")
                };
            }

            internal DaldeliaItem(Daldelia.Controls.SuperListItem.Data item)
            {
                _data = item;
            }

            public bool IsAd
            { get; private set; }

            internal AdDetails AdUrl
            { get; private set; }

            internal Daldelia.Controls.SuperListItem.Data Data
            {
                get { return _data; }
                private set { _data = value; }
            }

            /// <summary>
            /// Releases the wrapped data and drops the reference. After this, the getters return
            /// their empty or null results, and a second call does nothing.
            /// </summary>
            public void Free()
            {
                if (Data != null)
                {
                    Data.Free();
                    Data = null;
                }
            }

            /// <summary>
            /// Joins the title, the year in parentheses and a season-episode tag, with two-digit
            /// padding. For example, "Name" with Season 1 and Episode 2 gives "Name, S01E02". A
            /// season without an episode adds no tag.
            /// </summary>
            public string Title
            {
                get
                {
                    if (_data == null)
                    {
                        if (IsAd)
                            return "Sponsored Ad";
                        return string.Empty;
                    }

                    Subtitle subtitle = _data.Subtitle;
                    if (subtitle == null)
                        return string.Empty;

                    StringBuilder sb = new StringBuilder();

                    sb.Append(subtitle.Title);

                    if (subtitle.Year.HasValue)
                        sb.AppendFormat(" ({0})", subtitle.Year);

                    if(subtitle.Season.HasValue)
                        if(subtitle.Episode.HasValue)
                            sb.AppendFormat(", S{0:00}E{1:00}", subtitle.Season, subtitle.Episode);

                    return sb.ToString();
                }
                set { }
            }

            /// <summary>
            /// Converts a rating on a 0 to 5 scale to a percentage. For example, 4 gives 100 * 4 /
            /// 5 = 80. When the record has no rate, the subtitle's own rate is used only for that
            /// one named provider and only when it is at least 1. Every other case returns null.
            /// </summary>
            public double? Rate
            {
                get
                {
                    if (_data == null)
                        return null;

                    double? rate = _data.Rate;
                    if (rate == null)
                    {
                        //OpenSubtitles.org has no rates some times
                        if (_data.SubtitleProvider != null &&
                            _data.SubtitleProvider.ShortName == "OpenSubtitles.org" &&
                            _data.Subtitle.Rate >= 1)
                        {
                            return 100 * _data.Subtitle.Rate / 5;
                        }

                        return null;
                    }

                    return (100 * _data.Rate.Value / 5);
                }
            }

            /// <summary>
            /// Returns the disc count as text, for example "2", and returns empty when the count is
            /// zero or negative or the media type is Unknown.
            /// </summary>
            public string MediaType
            {
                get //It's hard to call it MEDIA"TYPE". It isn't more than number of media...
                {
                    if (_data == null || _data.Subtitle == null)
                        return string.Empty;

                    if (_data.Subtitle.NumberOfDiscs <= 0)
                        return string.Empty;
                    if (_data.Subtitle.MediaType == Daldelia.Types.MediaType.Unknown)
                        return string.Empty;
                    return string.Format("{0}", _data.Subtitle.NumberOfDiscs);
                }
                set { }
            }

            /// <summary>
            /// Passes the subtitle's language value to the translation manager as a lookup key, and
            /// shows its result.
            /// </summary>
            public string Language
            {
                get
                {
                    if (_data == null || _data.Subtitle == null)
                        return string.Empty;
                    return Globals.Instance.TranslationManager.GetText(_data.Subtitle.Language);
                }
                set { }
            }

            /// <summary>
            /// Adds the record's optional download count to the subtitle's count. For example, 10
            /// and 5 give 15. The result is null only when there is no record or no subtitle.
            /// </summary>
            public int? Downloads
            {
                get
                {
                    if (_data == null || _data.Subtitle == null)
                        return null;
                    int d = 0;
                    if (_data.Downloads != null)
                        d += _data.Downloads.Value;
                    d += _data.Subtitle.Downloads;
                    return d;
                }
                set { }
            }

            /// <summary>
            /// Null for any result that has a subtitle provider, so votes appear only for results
            /// without one.
            /// </summary>
            public int? Votes
            {
                get
                {
                    if (_data == null || _data.Subtitle == null || _data.SubtitleProvider != null)
                        return null;
                    return _data.Subtitle.Votes;
                }
                set { }
            }

            public string ExternalId
            {
                get
                {
                    if (_data == null || _data.Subtitle == null)
                        return null;
                    return _data.Subtitle.ExternalId;
                }
                set { }
            }

            /// <summary>
            /// Follows the same rule as Votes: null whenever a subtitle provider is set.
            /// </summary>
            public int? Reports
            {
                get
                {
                    if (_data == null || _data.Subtitle == null || _data.SubtitleProvider != null)
                        return null;
                    return _data.Subtitle.Reports;
                }
                set { }
            }

            public string Publisher
            {
                get
                {
                    if (_data == null || _data.Subtitle == null)
                        return string.Empty;

                    if (_data.SubtitleProvider != null)
                    {
                        string publisher;

                        if (!string.IsNullOrEmpty(_data.Subtitle.Publisher))
                            publisher = _data.Subtitle.Publisher;
                        else
                            publisher = string.Empty;

                        return string.Format("{0}@{1}", publisher, _data.SubtitleProvider.ShortName).Trim();
                    }
                    else
                    {
                        return string.Format("{0}@Daldelia", _data.Subtitle.Publisher);
                    }
                }
                set { }
            }

            /// <summary>
            /// DateTime.MinValue counts as "no date", so such rows show an empty cell instead of
            /// year 1.
            /// </summary>
            public DateTime? Submitted
            {
                get
                {
                    if (_data == null || _data.Subtitle == null || _data.Subtitle.Created == DateTime.MinValue)
                        return null;
                    return _data.Subtitle.Created;
                }
                set { }
            }

            /// <summary>
            /// An ad returns a one-element AdDetails array, so its details template receives its ad
            /// data in place of a release list.
            /// </summary>
            public object Releases
            {
                get
                {
                    if (_data == null)
                    {
                        if (IsAd)
                            return new AdDetails[] { AdUrl };
                        return null;
                    }

                    return _data.Releases;
                }
                set { }
            }

            /// <summary>
            /// Checks the states in priority order: voted bad, then linked, then release match,
            /// then normal. A row that is both voted bad and linked shows the voted-bad brush.
            /// </summary>
            public Brush BackgroundColor
            {
                get
                {
                    if (_data != null && _data.Subtitle != null)
                    {
                        if (_data.Subtitle.IsVotedBad)
                            return _backgroundColorVotedBad;
                        if (_data.Subtitle.IsLinked)
                            return _backgroundColorSynchronized;
                        if (IsReleaseMatch)
                            return _backgroundColorReleaseMatch;
                    }
                    return _backgroundColorNormal;
                }
                set { }
            }

            /// <summary>
            /// True when any release of the record has FlagReleaseMatch set. It is false with no
            /// record or no releases.
            /// </summary>
            protected bool IsReleaseMatch
            {
                get
                {
                    if (_data == null || _data.Releases == null)
                        return false;

                    return _data.Releases.Any(release => { return release.FlagReleaseMatch; });
                }
            }

            /// <summary>
            /// Uses the same priority as BackgroundColor, but picks the highlight brushes.
            /// </summary>
            public Brush HighlightBackgroundColor
            {
                get
                {
                    if (_data != null && _data.Subtitle != null)
                    {
                        if (_data.Subtitle.IsVotedBad)
                            return _backgroundColorVotedBadHigh;
                        if (_data.Subtitle.IsLinked)
                            return _backgroundColorSynchronizedHigh;
                        if (IsReleaseMatch)
                            return _backgroundColorReleaseMatchHigh;
                    }
                    return _backgroundColorNormalHigh;
                }
                set { }
            }

            /// <summary>
            /// Every item returns the same shared highlight text brush, whatever its state.
            /// </summary>
            public Brush HighlightTextColor
            {
                get { return _foregroundTextHigh; }
                set { }
            }
        }
        #endregion
    }
}
