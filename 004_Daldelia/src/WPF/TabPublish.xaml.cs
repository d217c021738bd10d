/*
 * Publish tab that reads the values entered in ctrlPublish, builds a Subtitle from them and sends
 * it, with the selected subtitle files, to the server proxy. The app bar is disabled while the
 * publish call is in flight and is re-enabled by the proxy's final callback or by ErrorHandler.
 * After a success, work is queued on the dispatcher to link the video file's hashes to the new
 * subtitle id and to send any rating. The same hash link is also queued when the error callback
 * reports SubtitleAlreadyExists with an id. Dropping a supported video file on the tab fills the
 * video field.
 */
namespace Daldelia.WPF
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    using Daldelia.MyTypes;
    using Daldelia.MyUtility;
    using Daldelia.Types;
    using Utility.Video;

    using SubtitleLanguage = Daldelia.Types.SubtitleLanguage;

    /// <summary>
    /// Interaction logic for TabPublish.xaml
    /// </summary>
    public partial class TabPublish : BaseTab
    {
        public TabPublish()
        {
            this.InitializeComponent();
        }

        internal override void OnDisplayed()
        {
            base.OnDisplayed();

            // Init runs only when the base reports a first display, so later visits leave the
            // form's current values in place.
            if (this.IsFirstTimeDisplayed)
            {
                this.Init();
            }
        }

        private void Init()
        {
            this.ctrlPublish.Init();
        }

        private void btnPublish_Click(object sender, RoutedEventArgs e)
        {
            this.HideTip();
            // On failed validation the tip is shown and nothing is sent, so the app bar stays
            // enabled.
            if (!this.ctrlPublish.Validate())
            {
                this.ShowError("Please enter missing values and/or check marked fields");
                return;
            }

            try
            {
                string[] subs = this.ctrlPublish.ctrlSubtitleSelector.SelectedSubtitles;

                // GetComboBoxItem dereferences the selected item, so an empty combo box throws
                // here and the catch below reports it through ErrorHandler.
                var subtitle = new Subtitle
                {
                    IMDB = Globals.TryGetImdbId(this.ctrlPublish.tbImdb.Text),
                    Language = GetComboBoxItem<SubtitleLanguage>(this.ctrlPublish.cbLanguage),
                    Genre = GetComboBoxItem<Genre>(this.ctrlPublish.cbType)
                };

                // A release is sent only for a non-blank name, and then as a one-element array;
                // otherwise Releases is not assigned here.
                if (!string.IsNullOrWhiteSpace(this.ctrlPublish.tbRelease.Text))
                {
                    subtitle.Releases = new Types.Release[1];
                    subtitle.Releases[0] = new Types.Release { Name = this.ctrlPublish.tbRelease.Text };
                }

                subtitle.Comment = this.ctrlPublish.tbComment.Text;
                subtitle.IsHearingImpaired = (this.ctrlPublish.cbHearingImpaired.IsChecked == true);
                subtitle.Season = this.ctrlPublish.Season;
                subtitle.Episode = this.ctrlPublish.Episode;

                // Disabled before the call; the last callback passed below re-enables it when the
                // call finishes.
                WpfUtility.SetIsEnabled(this.appbar, false);
                Globals.DaldeliaServerProxyInstance.PublishSubtitle(
                subtitle,
                subs,
                (subtitleId) =>
                {
                    // The success callback receives the server's id; AddHashLinkIfNeeded ignores
                    // Guid.Empty, so no link is made without a real id.
                    this.AddHashLinkIfNeeded(subtitleId, subtitle);
                    this.AddRateIfNeeded(subtitle);
                    DialogMessage.ShowInfo(
                       "Thank you.", null, "subtitle successfully published", null);
                },
                ErrorHandler,
                () => WpfUtility.SetIsEnabled(this.appbar, true));
            }
            catch (Exception ex)
            {
                // Exceptions raised while building the request or starting the call go through the
                // same handler with an empty id and no subtitle, which re-enables the app bar and
                // skips the hash link.
                ErrorHandler(Guid.Empty, null, ex.Message);
            }
        }

        /// <summary>
        /// The rating is captured now, but the video path is read later inside the queued action,
        /// and a blank path is sent as null.
        /// </summary>
        private void AddRateIfNeeded(Subtitle subtitle)
        {
            var rating = this.ctrlPublish.Rating;
            if (rating == null) return;
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    var videoPath = this.ctrlPublish.tbVideo.Text;
                    if (string.IsNullOrWhiteSpace(videoPath)) 
                        videoPath = null;
                    Globals.DaldeliaServerProxyInstance.RateSubtitle(SubtitleDetails.CreateFromNative(subtitle), rating.Value, videoPath);
                }));
        }

        private void AddHashLinkIfNeeded(Guid subtitleId, Subtitle subtitle)
        {
            if (subtitleId == Guid.Empty || subtitle == null) return;
            // Queued on the dispatcher because it reads tbVideo, which belongs to the UI thread.
            Dispatcher.BeginInvoke(
                new Action(async () =>
                {
                    var videoPath = this.ctrlPublish.tbVideo.Text;
                    // Without an existing video file there is nothing to hash, so the link is
                    // silently skipped.
                    if (string.IsNullOrWhiteSpace(videoPath) || !System.IO.File.Exists(videoPath))
                        return;
                    // The first hash is computed synchronously on the dispatcher thread and the
                    // second is awaited; both are sent together as one array.
                    var hash1 = Checksum.Compute(videoPath);
                    var hash2 = await Checksum.ComputeHash2Async(videoPath);
                    // The server id is written into the shared Subtitle before conversion so the
                    // details passed to AddHashLink carry it.
                    subtitle.SubtitleID = subtitleId;
                    Globals.DaldeliaServerProxyInstance.AddHashLink(
                        AddHashType.Manual, 
                        new [] {hash1, hash2}, 
                        SubtitleDetails.CreateFromNative(subtitle), 
                        videoPath, () => { }, () => { }, () => { });
                }));
        }

        /// <summary>
        /// The Tag must hold a boxed T of exactly that type, otherwise the unboxing cast throws
        /// InvalidCastException.
        /// </summary>
        private static T GetComboBoxItem<T>(ComboBox cb) where T: struct
        {
            return (T)(cb.SelectedItem as ComboBoxItem).Tag;
        }

        private void ErrorHandler(Guid subtitleId, Subtitle subtitle, string error)
        {
            WpfUtility.SetIsEnabled(this.appbar, true);

            // Only an exact ordinal match on SubtitleAlreadyExists with a non-empty id still links
            // the video hashes to the existing subtitle; the error dialog is shown in every case.
            if (string.CompareOrdinal(error, "SubtitleAlreadyExists") == 0 
                && subtitleId != Guid.Empty)
            {
                this.AddHashLinkIfNeeded(subtitleId, subtitle);
            }

            DialogMessage.ShowErrorWithList(
                "error while trying to publish subtitle",
                string.Empty,
                new[] { error });
        }

        private void HideTip()
        {
            WpfUtility.SetVisibility(pnlAppBarTip, Visibility.Collapsed);
        }

        private void ShowError(string message)
        {
            WpfUtility.SetText(lblAppBarTip, message);
            WpfUtility.SetVisibility(pnlAppBarTip, Visibility.Visible);
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            this.HideTip();
            this.ctrlPublish.Clear();
        }

        private void tabPublish_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used, and only if it is a supported video; anything
            // else leaves the form unchanged.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            var filePath = files[0];
            if (!Globals.IsVideoFileSupported(filePath)) return;
            WpfUtility.SetText(this.ctrlPublish.tbVideo, filePath, false);
            this.ctrlPublish.OnVideoSelected(filePath);
        }

        private void tabPublish_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the event handled in the preview stage keeps child controls from overriding
            // the Move effect, so drops are accepted anywhere on the tab.
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }
}
