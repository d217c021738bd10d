/*
 * Shows a dialog that promotes the application, where each button opens a share page on a public
 * service (Facebook, Twitter, Reddit, Digg, Delicious) or an email draft. Every web link is built
 * from the same tagline and project address, URL-encoded into that service's query string, and
 * opened through MyUtility.Browser. OnDialogShown sets the translated title and header and a
 * single close button, and OnBtn1Click closes the dialog. Once the UI is ready, focus moves to
 * Btn2 if it exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Daldelia.WPF
{
    public partial class DialogShare : BaseInlineWindow
    {
        private const string TAGLINE = "Check Daldelia, world's most popular subtitle downloader!";
        private const string URL = "http://www.subtitle-app.example";

        public DialogShare()
        {
            InitializeComponent();
        }

        internal override void OnDialogShown()
        {
            base.OnDialogShown();
            // The translated title is lowercased before it is shown, whatever case the translation
            // uses.
            SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_ShareDaldelia_Title", "share Daldelia with friends").ToLower(), null, true);
            Globals.Instance.TranslationManager.SetText(this.Dialog_ShareDaldelia_Header, "Love Daldelia? Tell your friends!");
            SetupButtonsClose();
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();
            CloseAll();
        }

        internal override void UiReadyDispatcher()
        {
            base.UiReadyDispatcher();
            if (this.Btn2 != null)
                this.Btn2.Focus();
        }

        private void btnShareFacebook_Click(object sender, RoutedEventArgs e)
        {
            MyUtility.Browser.OpenUrl(string.Format("https://www.facebook.com/sharer/sharer.php?u={0}", MyUtility.WebText.UrlEncode(URL)));
        }

        private void btnShareTwitter_Click(object sender, RoutedEventArgs e)
        {
            // Only the Twitter text turns the product name into a hashtag. Replace changes every
            // occurrence of "Daldelia" in the tagline.
            string tagline = TAGLINE.Replace("Daldelia", "#Daldelia");
            MyUtility.Browser.OpenUrl(string.Format("https://twitter.com/share?text={0}&url={1}", MyUtility.WebText.UrlEncode(tagline), MyUtility.WebText.UrlEncode(URL)));
        }

        private void btnShareReddit_Click(object sender, RoutedEventArgs e)
        {
            // Reddit and Digg take both the address and the tagline. Facebook and Delicious get
            // only the address.
            MyUtility.Browser.OpenUrl(string.Format("http://www.reddit.com/submit?url={0}&title={1}", MyUtility.WebText.UrlEncode(URL), MyUtility.WebText.UrlEncode(TAGLINE)));
        }

        private void btnShareEmail_Click(object sender, RoutedEventArgs e)
        {
            // The email draft gets the tagline as its subject. It has no recipient and no body,
            // and it is handed to the shell's mailto handler instead of the browser helper.
            System.Diagnostics.Process.Start(string.Format("mailto:?subject={0}", TAGLINE));
        }

        private void btnShareDigg_Click(object sender, RoutedEventArgs e)
        {
            MyUtility.Browser.OpenUrl(string.Format("http://digg.com/submit?url={0}&title={1}", MyUtility.WebText.UrlEncode(URL), MyUtility.WebText.UrlEncode(TAGLINE)));
        }

        private void btnShareDelicious_Click(object sender, RoutedEventArgs e)
        {
            MyUtility.Browser.OpenUrl(string.Format("http://del.icio.us/post?url={0}", MyUtility.WebText.UrlEncode(URL)));
        }
    }
}
