/*
 * Shows an expiry notice whose buttons and text depend on Mode. Mode 2 offers upgrade or sign out
 * with a fixed message; any other value offers upgrade or the limited free version with a
 * translated message. Btn1 opens the purchase link and leaves the dialog open. Btn2 closes the
 * dialog, then either logs out or switches to limited functionality, again chosen by Mode.
 */
using System.Windows;
using Daldelia.MyUtility;
using Daldelia.Types.Translation;
using System.Text.RegularExpressions;

namespace Daldelia.WPF {
    /// <summary>
    /// Interaction logic for DialogLicenseExpired.xaml
    /// </summary>
    public partial class DialogLicenseExpired : BaseInlineWindow {
        public DialogLicenseExpired() {
            InitializeComponent();
        }


        /// <summary>
        /// Set before the dialog is shown. OnDialogShown and OnBtn2Click both read it, treating 2
        /// as one case and every other value, including the default 0, as the other.
        /// </summary>
        public int Mode { get; set; }

        internal override void OnDialogShown() {
            base.OnDialogShown();

            this.SetTitle(Globals.Instance.TranslationManager.GetText(TranslationKeys.Dialog_TrialExpired_Title, "trial expired"));

            if(Mode == 2) {
                this.SetupButtons(
                    Globals.Instance.TranslationManager.GetText(TranslationKeys.Dialog_TrialExpired_Button_UpgradeToPremium, "upgrade to premium"),
                    Globals.Instance.TranslationManager.GetText(TranslationKeys.MainWindow_TitleBar_Tooltip_SignOut, "sign out").ToLowerInvariant()
                );
                tbMsg.Text = "Your Daldelia version has expired.\n\nWe hope it saved your valuable time and that you enjoyed it. Now we invite you to upgrade to Daldelia Premium (really low cost subscription).\n\nPlease note: if you upgrade to Daldelia Premium do not forget to restart Daldelia.\n\nThank you very much!";
            } else {
                this.SetupButtons(
                    Globals.Instance.TranslationManager.GetText(TranslationKeys.Dialog_TrialExpired_Button_UpgradeToPremium, "upgrade to premium"),
                    Globals.Instance.TranslationManager.GetText(TranslationKeys.Dialog_TrialExpired_Button_UseFreeVersion, "use free version")
                );

                // The message marks list items with "<li>", and each marker becomes a bullet so
                // the plain text block reads as a list. For example, "\n<li>no batch mode" becomes
                // "\n • no batch mode".
                tbMsg.Text = Regex.Replace(Globals.Instance.TranslationManager.GetText(TranslationKeys.Dialog_TrialExpired_Message, "Your Daldelia Premium trial has expired.\n\nWe hope it saved your valuable time and that you will continue to support us by upgrading to Daldelia Premium.\n\nYou can also continue to use completely free version of Daldelia but with some limited functionality:\n<li>you can experience some waiting time before download\n<li>no batch mode\n<li>ad supported\n\nNote: if you upgrade to Daldelia Premium do not forget to restart Daldelia."), "<li>", " • ", RegexOptions.Singleline);
            }
        }

        internal override void OnBtn1Click() {
            base.OnBtn1Click();

            // The purchase link comes from a resource; a non-string or blank value opens no
            // browser.
            var purchaseUrl = this.FindResource("UrlPurchasePoints") as string;
            if(!string.IsNullOrWhiteSpace(purchaseUrl))
                Browser.OpenUrl(Main.GetPurchaseLink(purchaseUrl, Globals.Username));
        }

        internal override void OnBtn2Click() {
            base.OnBtn2Click();

            // Closing comes first, then the follow-up action chosen by Mode.
            this.CloseAll();

            if(Mode == 2)
                Globals.MainForm.DoLogout(true);
            else
                Main.ForceLimitedFunctionality();
        }
    }
}
