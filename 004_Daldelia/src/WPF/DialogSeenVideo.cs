/*
 * Collects when a video was seen and which title it was, either for a new entry or for editing an
 * existing one. OnDialogShown fills the date, time, season, episode and preselected title from
 * Prefilled when it is set, or else from the current clock and SelectedSubtitle. Choosing a title
 * in ctrlTitle updates a short label. The OK handler validates the inputs, closes the dialog and
 * passes an IMDb id with season and episode, plus the local date and time, to OnItemSelected. Both
 * properties must be set before the dialog is shown to take effect.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Daldelia.WPF
{
    public partial class DialogSeenVideo : BaseInlineWindow
    {
        const string USER_TIP = "please enter title and select it from list";
        /// <summary>
        /// Called only after every input in OnBtn1Click has passed its checks, and after the dialog
        /// has closed; nothing is raised on cancel or on invalid input.
        /// </summary>
        public Action<Daldelia.Types.IMDb, DateTime> OnItemSelected;

        public DialogSeenVideo()
        {
            InitializeComponent();
            ctrlTitle.SelectionChanged += title_SelectionChanged;
            lblSelectedTitle.Text = USER_TIP;
        }

        internal string CustomTitle { get; set; }

        internal Daldelia.Types.Seen Prefilled { get; set; }

        internal Daldelia.Types.Subtitle SelectedSubtitle { get; set; }

        internal override void OnDialogShown()
        {
            base.OnDialogShown();
            this.SetTitle(this.CustomTitle, null, true);
            this.SetupButtonsOkCancel();

            // A null Prefilled means a new entry. The edit branch below takes every field from the
            // existing record instead.
            if (Prefilled == null)
            {
                // load default time
                dtPicker.SelectedDate = DateTime.Today;
                tbHour.Text = DateTime.Now.ToString("HH");
                tbMinute.Text = DateTime.Now.ToString("mm");

                // prefilled with something to watch?
                if (this.SelectedSubtitle != null)
                {
                    // first try if we can get IMDB from subtitle
                    string imdbId = Globals.TryGetImdbId(this.SelectedSubtitle.IMDB);
                    // The IMDb id and title are both needed to preselect an exact entry. Without
                    // them the subtitle title is only typed into the search box. A missing year
                    // becomes 0. Once Prefilled is assigned here, a later OnDialogShown call would
                    // take the edit branch.
                    if (!string.IsNullOrWhiteSpace(imdbId) && !string.IsNullOrWhiteSpace(this.SelectedSubtitle.Title))
                    {
                        Prefilled = new Daldelia.Types.Seen() { IMDb = imdbId, Season = this.SelectedSubtitle.Season ?? null, Episode = this.SelectedSubtitle.Episode, Title = this.SelectedSubtitle.Title, Year = this.SelectedSubtitle.Year ?? 0 };
                        ctrlTitle.Preselected = new Types.IMDb() { Id = Prefilled.IMDb, Title = Prefilled.Title, Year = Prefilled.Year };
                    }
                    else
                    {
                        // use the title (and assume best choice)
                        ctrlTitle.PreselectedText = this.SelectedSubtitle.Title;
                    }

                    // Show selected Season/Episode.
                    if (this.SelectedSubtitle.Season != null)
                        tbSeason.Text = this.SelectedSubtitle.Season.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    if (this.SelectedSubtitle.Episode != null)
                        tbEpisode.Text = this.SelectedSubtitle.Episode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else
            {
                // SeenOnLocal gives both the date and the two-digit hour and minute, so the edited
                // entry starts from its stored time.
                dtPicker.SelectedDate = this.Prefilled.SeenOnLocal.Date;
                tbHour.Text = this.Prefilled.SeenOnLocal.ToString("HH");
                tbMinute.Text = this.Prefilled.SeenOnLocal.ToString("mm");

                if (this.Prefilled.Season != null)
                    tbSeason.Text = this.Prefilled.Season.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (this.Prefilled.Episode != null)
                    tbEpisode.Text = this.Prefilled.Episode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

                ctrlTitle.Preselected = new Types.IMDb() { Id = Prefilled.IMDb, Title = Prefilled.Title, Year = Prefilled.Year };
            }
        }

        internal override void UiReadyDispatcher()
        {
            base.UiReadyDispatcher();
            ctrlTitle.FocusEntry();
        }

        private void title_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CtrlTitle ctrl = sender as CtrlTitle;
            if (ctrl == null) return;

            // Titles longer than 30 characters are cut and get "..." added. A 35-character title
            // shows its first 30 characters, then "...", then the year in parentheses.
            if (ctrl.SelectedItem == null)
                lblSelectedTitle.Text = USER_TIP;
            else
                lblSelectedTitle.Text = string.Format("{0} ({1})", ctrl.SelectedItem.Title.Length > 30 ? ctrl.SelectedItem.Title.Substring(0, 30) + "..." : ctrl.SelectedItem.Title, ctrl.SelectedItem.Year);
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();

            // Each failed check returns without closing, so the dialog stays open for the user to
            // correct the input.
            if (ctrlTitle.SelectedItem == null)
                return;

            if (dtPicker.SelectedDate == null || string.IsNullOrWhiteSpace(tbHour.Text) || string.IsNullOrWhiteSpace(tbMinute.Text))
                return;

            int hour;
            // The hour must be 0 to 23 and the minute 0 to 59. Hour "7" and minute "5" become
            // 07:05:00 on the picked day.
            if (int.TryParse(tbHour.Text, out hour) == false || hour < 0 || hour > 23)
                return;

            int minute;
            if (int.TryParse(tbMinute.Text, out minute) == false || minute < 0 || minute > 59)
                return;

            int? season = null;
            // Season and episode are optional. Blank text gives null, while non-numeric text
            // cancels the OK.
            if (string.IsNullOrWhiteSpace(tbSeason.Text) == false)
            {
                int tmpSeason;
                if (int.TryParse(tbSeason.Text, out tmpSeason) == false)
                    return;
                season = tmpSeason;
            }

            int? episode = null;
            if (string.IsNullOrWhiteSpace(tbEpisode.Text) == false)
            {
                int tmpEpisode;
                if (int.TryParse(tbEpisode.Text, out tmpEpisode) == false)
                    return;
                episode = tmpEpisode;
            }

            // The dialog closes before the callback runs. The callback's IMDb object carries only
            // Id, Season and Episode, not the title or year.
            CloseAll();

            if (this.OnItemSelected != null)
                this.OnItemSelected(new Daldelia.Types.IMDb() { Id = ctrlTitle.SelectedItem.Id, Season = season, Episode = episode }, new DateTime(dtPicker.SelectedDate.Value.Year, dtPicker.SelectedDate.Value.Month, dtPicker.SelectedDate.Value.Day, hour, minute, 0));
        }

        internal override void OnBtn2Click()
        {
            base.OnBtn2Click();
            this.CloseAll();
        }
    }
}
