using System.IO;
using System.Windows;
using System.Windows.Controls;
using Daldelia.MyUtility;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;

namespace Daldelia.WPF
{
    /// <summary>
    /// One part of a downloaded video: its file (chosen by the user when unknown) and a button that plays it with
    /// its subtitle.
    /// </summary>
    public partial class VideoPart : UserControl
    {
        private string _path;

        public VideoPart()
        {
            InitializeComponent();
        }

        internal ISubtitleProvider Provider { get; set; }

        internal Subtitle Subtitle { get; set; }

        internal string SubtitlePath { get; set; }

        /// <summary>Where the video chooser starts.</summary>
        internal string DefaultDirectory { get; set; }

        internal string Path
        {
            get { return _path; }
            set
            {
                _path = value;
                tbVideo.Text = string.IsNullOrWhiteSpace(value) ? System.IO.Path.GetFileName(SubtitlePath ?? string.Empty) : System.IO.Path.GetFileName(value);
                btnPlay.IsEnabled = !string.IsNullOrWhiteSpace(value) && File.Exists(value);
            }
        }

        /// <summary>Plays the video with its subtitle; asks for the video player first when none is set.</summary>
        internal void PlayVideo()
        {
            if (string.IsNullOrWhiteSpace(Path) || !File.Exists(Path))
                return;
            string error;
            if (VideoPlayer.TryPlay(Path, SubtitlePath, out error))
                return;
            var dlg = new DialogVideoApp { HideNotSelected = true };
            dlg.VideoPlayerSet += (sender, e) =>
            {
                if (!VideoPlayer.TryPlay(Path, SubtitlePath, out error))
                    DialogMessage.ShowErrorWithList("play video", "The video could not be played.", error);
            };
            Globals.InlineWindowTemplate.ShowControl(dlg);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            PlayVideo();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = WpfUtility.CreateVideoSelectDialog();
            if (!string.IsNullOrWhiteSpace(DefaultDirectory) && Directory.Exists(DefaultDirectory))
                dlg.InitialDirectory = DefaultDirectory;
            if (dlg.ShowDialog() == true)
                Path = dlg.FileName;
        }
    }
}
