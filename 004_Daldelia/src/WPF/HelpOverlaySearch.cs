/*
 * Shows a beginner help panel for searching, as a Canvas overlay whose texts are translated in its
 * constructor. Both buttons hide it through the main window when one exists, or else collapse the
 * overlay itself. The help button also opens the online help page from a main window resource.
 * Dispose only records that it has run.
 */
using System;
using System.Windows;

namespace Daldelia.WPF
{
    public partial class HelpOverlaySearch : System.Windows.Controls.Canvas, Daldelia.MyTypes.IMultilingual, IDisposable
    {
        public HelpOverlaySearch()
        {
            InitializeComponent();
            // Translate sets text on named child elements, which exist only after
            // InitializeComponent.
            Translate();
        }

        #region HelpOverlay

        private bool _isDisposed;

        private void HideOverlay()
        {
            if (Globals.MainForm != null)
            {
                // Hiding through the main window also tells it that the search page is ready.
                Globals.MainForm.HideHelpOverlay();
                Globals.MainForm.DispatchSearchPageReady();
            }
            else
            {
                this.Visibility = Visibility.Collapsed;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            HideOverlay();
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            HideOverlay();

            // show help
            string url = Globals.MainForm.FindResource("UrlOnlineHelp") as string;
            if (!string.IsNullOrWhiteSpace(url))
                MyUtility.Browser.OpenUrl(url);
        }

        public void Translate()
        {
            Globals.Instance.TranslationManager.SetText(this.Dialog_BeginnerHelp_Title, "How do you search subtitles?");
            Globals.Instance.TranslationManager.SetText(this.Dialog_BeginnerHelp_DragDropVideoFile, "1. drag & drop your video file here");
            Globals.Instance.TranslationManager.SetText(this.Dialog_BeginnerHelp_ManualSearch, "2. or manually enter title if\n • you don't have video file\n • title is not correctly identified (please flag such title as incorrect)");
            Globals.Instance.TranslationManager.SetText(this.Dialog_BeginnerHelp_Button_MoreHelp, "More help (F1 key)");
            Globals.Instance.TranslationManager.SetText(this.Dialog_BeginnerHelp_Button_StartUsingDaldelia, "Okay, start using Daldelia!");
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // A second call is a no-op. No other resources are released.
            if (_isDisposed)
                return;

            _isDisposed = true;
        }

        #endregion
    }
}
