/*
 * Offers to play a video right after its subtitles were saved, with one VideoPart row per saved
 * subtitle. The constructor creates each row with the provider, the subtitle, the video path, the
 * subtitle path and a default directory. When shown, the dialog gets the title "play video" and a
 * single Close button. Escape closes it, and Enter plays the first part.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;

namespace Daldelia.WPF
{
    // Used when you download subtitles and select 'play video' right after that.
    // Has support for multi-part videos.
    public partial class DialogMultipartVideo : BaseInlineWindow
    {
        /// <summary>
        /// A null savedSubtitles array leaves the list empty.
        /// </summary>
        internal DialogMultipartVideo(ISubtitleProvider provider, Subtitle subtitle, MyUtility.SubtitleSaver.SaveInfo[] savedSubtitles)
        {
            this.InitializeComponent();
            this.Provider = provider;

            if (savedSubtitles != null)
            {
                for (int i = 0; i < savedSubtitles.Length; i++)
                {
                    // Get existing directory.
                    var videoDir = savedSubtitles[i].VideoPath;
                    // The directory is taken from the video path only when that file exists.
                    // FileInfo can throw on illegal path characters, and the directory then
                    // becomes null.
                    if (videoDir != null && File.Exists(videoDir))
                    {
                        try
                        {
                            videoDir = new System.IO.FileInfo(videoDir).Directory.FullName;
                        }
                        catch (Exception)
                        {
                            // File info can throw illegal char exceptions.
                            videoDir = null;
                        }
                    }
                    // When an entry yields no directory, the first entry's folder is used. For
                    // example, if entry 0 is dir\a.avi (existing) and entry 1 has a null path,
                    // part 1 defaults to dir.
                    if (videoDir == null && savedSubtitles.Length > 0)
                    {
                        videoDir = savedSubtitles[0].VideoPath;
                        if (videoDir != null && File.Exists(videoDir))
                        {
                            try
                            {
                                videoDir = new System.IO.FileInfo(videoDir).Directory.FullName;
                            }
                            catch (Exception)
                            {
                                // File info can throw illegal char exceptions.
                                videoDir = null;
                            }
                        }
                    }

                    // Create control.
                    var ctrl = new VideoPart()
                    {
                        Provider = this.Provider,
                        Margin = new Thickness(0, 0, 0, 10),
                        Path = savedSubtitles[i].VideoPath,
                        DefaultDirectory = videoDir,
                        Subtitle = subtitle,
                        SubtitlePath = savedSubtitles[i].SubtitlePath
                    };
                    // Rows are added in savedSubtitles order, so child 0 is the first part.
                    this.ctrlVideos.Children.Add(ctrl);
                }
            }
        }  

        internal ISubtitleProvider Provider { get; set; }

        #region Events

        internal override void OnDialogShown()
        {
            base.OnDialogShown();

            this.SetTitle("play video");
            this.SetupButtonsClose();
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();

            this.CloseAll();
        }

        internal override Boolean OnMessageReceive(InlineWindowTemplate.DialogMessage message)
        {
            if (message == InlineWindowTemplate.DialogMessage.KeyEscape)
            {
                this.OnBtn1Click();
                return true;
            }
            else if (message == InlineWindowTemplate.DialogMessage.KeyEnter)
            {
                // Only the first part is played, after its Provider is reassigned from the
                // dialog's current Provider.
                if (this.ctrlVideos.Children.Count > 0)
                {
                    var ctrl = this.ctrlVideos.Children[0] as VideoPart;
                    if (ctrl != null)
                    {
                        ctrl.Provider = Provider;
                        ctrl.PlayVideo();
                    }
                }
                return true;
            }
            return false;
        }

        #endregion
    }
}
