/*
 * Looks up an IMDb entry by title and optional year and returns the chosen entry through
 * OnItemSelected. DoSearch queries the server proxy, and a non-empty result fills the list. A
 * missing or empty result falls back to a Google search limited to imdb.com through SimpleBrowser,
 * and browser_SearchResults turns its hits into IMDb items. Ok stays disabled until a row is
 * selected. With ShowSeasonEpisode set, the season and episode inputs are copied onto the chosen
 * item.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Daldelia.MyUtility;
using Daldelia.Types;
using static Daldelia.WPF.DialogGoogleSearch;
using System.Collections.Generic;
using Daldelia.Types.Translation;

namespace Daldelia.WPF {
    /// <summary>
    /// Interaction logic for DialogSearchImdb.xaml
    /// </summary>
    public partial class DialogSearchImdb : BaseInlineWindow {
        /// <summary>
        /// Called with the chosen item after the dialog closes; a null callback is skipped.
        /// </summary>
        public Action<IMDb> OnItemSelected;

        public DialogSearchImdb() {
            InitializeComponent();
        }

        /// <summary>
        /// Used as the title in place of the default whenever it is not blank.
        /// </summary>
        internal string CustomTitle { get; set; }
        /// <summary>
        /// When set, grid row 2 is auto-sized in OnDialogShown and the season and episode values
        /// are copied in OnBtn1Click.
        /// </summary>
        internal bool ShowSeasonEpisode { get; set; }

        internal override void OnDialogShown() {
            base.OnDialogShown();

            if(string.IsNullOrWhiteSpace(CustomTitle))
                this.SetTitle("search imdb");
            else
                this.SetTitle(CustomTitle);

            if(ShowSeasonEpisode) {
                grid.RowDefinitions[2].Height = GridLength.Auto;
            }

            this.SetupButtonsOkCancel();
            // Ok starts disabled; lv_SelectionChanged enables it once a row is selected.
            WpfUtility.SetIsEnabled(Btn1, false);
        }

        internal override void UiReadyDispatcher() {
            base.UiReadyDispatcher();

            tbTitle.Focus();
        }

        internal override void OnBtn1Click() {
            base.OnBtn1Click();

            // Nothing happens without a selection, which also covers a double click on an empty
            // part of the list.
            var item = lv.SelectedItem as IMDb;
            if(item == null) return;

            // Season and episode are copied only when both boxes are filled. If either is not an
            // integer, the season is not positive or the episode is negative, the click is ignored
            // and the dialog stays open. Season 2 with episode 0 is accepted, while season 0 is
            // rejected.
            if(ShowSeasonEpisode && !string.IsNullOrWhiteSpace(tbSeason.Text) && !string.IsNullOrWhiteSpace(tbEpisode.Text)) {
                //both are there, check if they are numbers
                int season;
                if(!int.TryParse(tbSeason.Text, out season)) return;
                int episode;
                if(!int.TryParse(tbEpisode.Text, out episode)) return;
                if(season <= 0 || episode < 0) return;

                item.Season = season;
                item.Episode = episode;
            }

            this.CloseAll();

            if(OnItemSelected != null)
                OnItemSelected(item);
        }

        internal override void OnBtn2Click() {
            base.OnBtn2Click();

            WpfUtility.SetIsEnabled(Btn1, true);
            this.CloseAll();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e) {
            DoSearch();
        }

        /// <summary>
        /// Clearing the list first keeps old results from sitting next to a new query. The year is
        /// optional: blank, non-numeric, zero or negative input all end up as -1 and are sent as
        /// null.
        /// </summary>
        private void DoSearch() {
            lv.ItemsSource = null;
            if(string.IsNullOrWhiteSpace(tbTitle.Text)) return;
            int year = -1;
            if(!string.IsNullOrWhiteSpace(tbYear.Text)) {
                if(!int.TryParse(tbYear.Text, out year))
                    year = -1;
            }

            // Search stays disabled until results are shown on either path, which stops
            // overlapping queries.
            btnSearch.IsEnabled = false;
            Globals.DaldeliaServerProxyInstance.FindImdb(tbTitle.Text, (year <= 0 ? null : (int?) year), (args) => {
                // List updates go through the Dispatcher because the proxy callback may arrive off
                // the UI thread.
                if(args != null && args.Result != null && args.Result.Length > 0) {
                    this.Dispatcher.Invoke(new Action(delegate {
                        btnSearch.IsEnabled = true;
                        lv.ItemsSource = args.Result;

                        var gView = lv.View as GridView;
                        if(gView != null) {
                            // Setting a column width to NaN after a fixed value makes the GridView
                            // auto-size that column to the new rows. Columns already at NaN first
                            // get their actual width so that the switch back to NaN takes effect.
                            foreach(GridViewColumn gvc in gView.Columns) {
                                if(Double.IsNaN(gvc.Width)) gvc.Width = gvc.ActualWidth;
                                gvc.Width = Double.NaN;
                            }
                        }

                        // A single hit is pre-selected, which enables ok through
                        // lv_SelectionChanged.
                        if(lv.Items.Count == 1) {
                            lv.SelectedIndex = 0;
                        }

                        if(lv.Items.Count > 0) {
                            lv.Focus();
                        }
                    }));

                } else {
                    // Fallback used when the server returns nothing or no result.
                    this.Dispatcher.BeginInvoke(new Action(delegate {
                        // Disposed by browser_SearchResults once the results have arrived.
                        var browser = new SimpleBrowser();
                        browser.SearchResults += browser_SearchResults;
                        // The title is URL-encoded into the query, and the site term limits the
                        // hits to imdb.com pages.
                        browser.Navigate(string.Format("https://www.google.com/search?q={0}+site:imdb.com", WebText.UrlEncode(tbTitle.Text)));
                    }));

                }
            }, () => {
            });
        }

        /// <summary>
        /// The browser that raised the event is unhooked and disposed before any items are built.
        /// Titles lose the "- IMDb" suffix, and items are tagged "NewImdb". A null sender or list
        /// yields an empty list, which still re-enables search.
        /// </summary>
        private void browser_SearchResults(object sender, EventArgs e) {
            List<SimpleBrowser.SearchResult> lst = null;

            if(sender != null) {
                var sb = sender as SimpleBrowser;
                if(sb != null) {
                    lst = sb.SearchResultItems;
                    sb.SearchResults -= browser_SearchResults;
                    sb.Dispose();
                }
            }

            var lstItems = new List<IMDb>();

            if(lst != null) {
                foreach(SimpleBrowser.SearchResult sr in lst) {
                    lstItems.Add(new IMDb() {
                        Title = sr.Title.Replace("- IMDb", string.Empty).Trim(),
                        Id = sr.Imdb,
                        Tag = "NewImdb",
                    });
                }
            }

            Dispatcher.Invoke(new Action(delegate {
                btnSearch.IsEnabled = true;
                lv.ItemsSource = lstItems.ToArray();
            }));
        }

        /// <summary>
        /// Enter in an input box runs the search, and marking it handled stops further routed
        /// handling of the key.
        /// </summary>
        private void common_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Return) {
                DoSearch();

                e.Handled = true;
            }
        }

        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            WpfUtility.SetIsEnabled(Btn1, lv.SelectedIndex >= 0);
        }

        /// <summary>
        /// A double click behaves like ok and returns the selected row.
        /// </summary>
        private void lb_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            OnBtn1Click();
        }
    }
}
