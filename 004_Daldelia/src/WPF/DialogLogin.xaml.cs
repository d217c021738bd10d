/*
 * Runs the username-and-password sign-in dialog. OnDialogShown translates the texts, builds the
 * link line from markup and fills the fields on the first show only, and it can start a sign-in at
 * once. OnBtn1Click checks the fields, records the remember-me choice and calls LogInAsync on a
 * worker thread; a success closes the dialogs and runs the static HandleSuccessfulLoginLogic,
 * which Main's silent sign-in also calls. The static helpers handle the link markup, forgetting
 * stored credentials and testing the internet connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for DialogLogin.xaml: sign-in with username and password (login-4); registration and Google
    /// sign-in open from here and come back here.
    /// </summary>
    public partial class DialogLogin : BaseInlineWindow
    {
        /// <summary>Fetched to tell a broken internet connection from an unreachable Daldelia server.</summary>
        private const string INTERNET_CHECK_URL = "http://www.msftconnecttest.com/connecttest.txt";

        /// <summary>
        /// Set on the first OnDialogShown. When the dialog is shown again after DialogNewUser or
        /// DialogGoogleAuthenticator, the fields are not refilled and no automatic sign-in starts.
        /// </summary>
        private bool _initialized;

        public DialogLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Username, Password and RememberMe are read only on the first show, so a caller sets them
        /// before showing the dialog, as Main.EnsureUserIsLoggedIn does. A null becomes an empty
        /// field.
        /// </summary>
        internal string Username { get; set; }

        internal string Password { get; set; }

        internal bool RememberMe { get; set; }

        /// <summary>Signs in as soon as the dialog is shown (after registration).</summary>
        internal bool TryAutoLogin { get; set; }

        internal override void OnDialogShown()
        {
            base.OnDialogShown();

            this.SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_Login_Title", "log in to Daldelia").ToLower(), null, true);
            Globals.Instance.TranslationManager.SetText(this.Dialog_Login_Header, "Please enter your Daldelia username and password.");
            Globals.Instance.TranslationManager.SetText(this.Dialog_Login_Field_Username, "username:");
            Globals.Instance.TranslationManager.SetText(this.Dialog_Login_Field_Password, "password:");
            this.cbRememberMe.Content = Globals.Instance.TranslationManager.GetText("Dialog_Login_Field_RememberMeOnThisComputer", "remember me on this computer");

            // Each dictionary key must equal an id attribute in the link markup. A translated text
            // whose ids differ gives links that do nothing when clicked.
            var links = new Dictionary<string, RoutedEventHandler>();
            // The registration dialog gets the checkbox's current state, not the RememberMe
            // property.
            links.Add("SignUp", (s, e) => LoadControl(new DialogNewUser { RememberMe = cbRememberMe.IsChecked == true }));
            links.Add("Google", (s, e) => LoadControl(new DialogGoogleAuthenticator()));
            links.Add("ForgotPassword", (s, e) => ResetPassword());
            SetDynamicTextBlock(this.tbLinks, Globals.Instance.TranslationManager.GetText("Dialog_Login_Links", "<a id='SignUp'>sign up</a><span> | </span><a id='Google'>log in with google</a><span> | </span><a id='ForgotPassword'>forgot password?</a>"), links);

            SetupButtons(Globals.Instance.TranslationManager.GetText("Dialog_Login_Button_LogIn", "log in"), null);

            // The fields are filled once, so coming back from registration keeps what was typed.
            if (!_initialized)
            {
                _initialized = true;
                this.tbUsername.Text = Username ?? string.Empty;
                this.tbPassword.Password = Password ?? string.Empty;
                this.cbRememberMe.IsChecked = RememberMe;
                // The automatic sign-in uses the fields filled just above. The return skips the
                // focus step, because the dialog is already disabled and waiting.
                if (TryAutoLogin)
                {
                    OnBtn1Click();
                    return;
                }
            }

            // Focus is set through BeginInvoke, so it runs after the work already queued on the
            // dispatcher. An empty username field gets the focus; otherwise the password field
            // does.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (string.IsNullOrEmpty(this.tbUsername.Text))
                    this.tbUsername.Focus();
                else
                    this.tbPassword.Focus();
            }));
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();

            // Any earlier error is hidden before the new checks, so only the current problem is
            // shown.
            WpfUtility.SetVisibility(tbError, Visibility.Hidden);

            // The values are read here on the UI thread, because WPF controls cannot be read from
            // the worker that Task.Run uses below.
            var username = tbUsername.Text;
            var password = tbPassword.Password;
            // A value of spaces only counts as missing. These messages reuse the registration
            // dialog's keys.
            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_MissingUsername", "Please enter username"));
                return;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_MissingPassword", "Please enter password"));
                return;
            }

            // A password sign-in replaces a remembered Google session.
            SettingsProvider.Properties.RememberMeOnThisComputer = cbRememberMe.IsChecked == true;
            SettingsProvider.Properties.ThirdPartySessionId = string.Empty;

            // The dialog stays disabled behind a wait message until the last callback given to
            // LogInAsync re-enables it through the dispatcher.
            Wnd.ShowMessageWait();
            Wnd.EnableDialog(false);

            Task.Run(() => Globals.DaldeliaServerProxyInstance.LogInAsync(username, password, null,
                args =>
                {
                    if (args.Success)
                    {
                        // The dialogs close first, then the sign-in is recorded with interactive =
                        // true.
                        CloseAll();
                        HandleSuccessfulLoginLogic(args, true);
                    }
                    else
                    {
                        // A failed answer with a blank Error shows "Unknown error".
                        ShowError(string.IsNullOrWhiteSpace(args.Error) ? "Unknown error" : args.Error);
                    }
                },
                ex =>
                {
                    // The result of Debugger.ShowConnProblem is taken as whether the internet
                    // works, which selects the message text.
                    ShowError(ConnectionErrorText(ex, Debugger.ShowConnProblem("DialogLogin", ex)));
                },
                () => this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Wnd.EnableDialog(true);
                    Wnd.HideMessage();
                }))));
        }

        internal override bool OnMessageReceive(InlineWindowTemplate.DialogMessage message)
        {
            // Returning false while hidden lets Main leave the key unhandled.
            if (this.Visibility != Visibility.Visible)
                return false;

            // Escape does not close the dialog: the program needs a signed-in user.
            if (message == InlineWindowTemplate.DialogMessage.KeyEnter)
                OnBtn1Click();

            // Every message is consumed while the dialog is visible, Escape included, but only
            // Enter acts.
            return true;
        }

        private void ResetPassword()
        {
            // A reset needs a username; without one, no request is made.
            if (string.IsNullOrWhiteSpace(tbUsername.Text))
            {
                ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_MissingUsername", "Please enter username"));
                return;
            }

            // On success, the wait message is replaced by the notice. On failure, it is hidden and
            // the error is shown in the form.
            Wnd.ShowMessageWait();
            Globals.DaldeliaServerProxyInstance.ResetPassword(tbUsername.Text,
                () => Wnd.ShowMessage(Globals.Instance.TranslationManager.GetText("Dialog_Login_Msg_PasswordReset", "Instructions for a new password were sent to your email address.")),
                error =>
                {
                    Wnd.HideMessage();
                    ShowError(string.IsNullOrWhiteSpace(error) ? "Unknown error" : error);
                });
        }

        private void ShowError(string error)
        {
            WpfUtility.SetText(tbError, error);
            WpfUtility.SetVisibility(tbError, Visibility.Visible);
        }

        /// <summary>The text of a failed call to the server, which depends on whether the internet seems to work.</summary>
        private static string ConnectionErrorText(Exception ex, bool internetWorks)
        {
            // A null exception gives fixed text. A WebException adds its Status, for example "The
            // operation has timed out (Timeout)".
            var details = ex == null ? "exception ocurred" : ex.Message;
            var wex = ex as WebException;
            if (wex != null)
                details = string.Format("{0} ({1})", ex.Message, wex.Status);

            if (internetWorks)
                return string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetSeemsWorking", "Please check your network connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), details);
            return string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetDoesNotSeemToWork", "Please check if you have working internet connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), details);
        }

        /// <summary>
        /// After each sign-in (password, Google, a remembered one, or the proxy's automatic one), off the UI thread:
        /// sets the user, keeps the credentials when the user asked to be remembered, loads the cloud settings, tells
        /// the program and checks the licence. The answer's settings are "Key=Value" lines.
        /// </summary>
        internal static void HandleSuccessfulLoginLogic(DaldeliaServerProxy.LogInCompletedEventArgs args, bool interactive)
        {
            // Looks up a key in the answer's settings: a null Settings array counts as empty, and
            // the result is the text after "key=" in the first entry that starts with it, or null
            // if none does. For example, "DaldeliaUserId=abc" gives "abc" for the key
            // "DaldeliaUserId". The key "DaldeliaUser" does not match "DaldeliaUsername=x",
            // because the "=" is part of the test.
            Func<string, string> setting = key => (args.Settings ?? new Newtonsoft.Json.Linq.JArray()).Select(s => (string)s)
                .Where(s => s != null && s.StartsWith(key + "=", StringComparison.Ordinal))
                .Select(s => s.Substring(key.Length + 1)).FirstOrDefault();

            Guid userId;
            Globals.Username = string.IsNullOrWhiteSpace(args.Username) ? setting("DaldeliaUsername") : args.Username;
            // A missing or unparsable id leaves Guid.Empty.
            Globals.UserId = Guid.TryParse(setting("DaldeliaUserId"), out userId) ? userId : Guid.Empty;

            SettingsProvider.Properties.Username = Globals.Username;
            // Not remembered: the password and session are wiped, but the username is kept.
            // Remembered: the password is stored only when there is no third-party session id and
            // Globals.Password is set. A remembered Google session is kept.
            if (!SettingsProvider.Properties.RememberMeOnThisComputer)
                ClearLocalSettings(false);
            else if (string.IsNullOrEmpty(SettingsProvider.Properties.ThirdPartySessionId) && Globals.Password != null)
                SettingsProvider.Properties.Password = new NetworkCredential(string.Empty, Globals.Password).Password;
            SettingsProvider.SaveLocalAsync();

            // The local save is started before the cloud settings load, and the events below fire
            // after that.
            SettingsProvider.LoadCloudSafe(args.JsonSerializedSettings);

            // The points come first, then the sign-in, then the loaded cloud settings. The licence
            // check is started last, after these events.
            Globals.Instance.Events.OnPointsUpdated(args.Points, args.ValidUntil);
            Globals.Instance.Events.OnUserLogIn(false, interactive);
            Globals.Instance.Events.OnUserCloudSettingsLoaded();

            Main.CheckLicense();
        }

        /// <summary>
        /// Fills the text block from simple markup: &lt;span&gt;text&lt;/span&gt; and &lt;a id='Key'&gt;text&lt;/a&gt;, the
        /// link's click going to links[Key].
        /// </summary>
        internal static void SetDynamicTextBlock(TextBlock textBlock, string html, Dictionary<string, RoutedEventHandler> links)
        {
            // Clearing first stops repeated calls, one on every OnDialogShown, from adding the
            // inlines twice.
            textBlock.Inlines.Clear();
            // Group 1 is the tag, group 2 the optional id and group 3 the text; the \1
            // backreference requires a matching closing tag. Text outside the tags is dropped. For
            // example, "<a id='SignUp'>sign up</a><span> | </span>" gives a link "sign up" and
            // then the run " | ".
            foreach (Match m in Regex.Matches(html ?? string.Empty, @"<(span|a)(?:\s+id='([^']*)')?\s*>(.*?)</\1>", RegexOptions.Singleline))
            {
                // Markup inside a tag's text stays as literal text in the run.
                var run = new Run(m.Groups[3].Value);
                RoutedEventHandler handler;
                if (m.Groups[1].Value != "a")
                {
                    textBlock.Inlines.Add(run);
                    continue;
                }

                var link = new Hyperlink(run);
                // An <a> without an id looks up the empty string. An unknown id, or a null
                // dictionary, gives a link with no click handler.
                if (links != null && links.TryGetValue(m.Groups[2].Value, out handler))
                    link.Click += handler;
                textBlock.Inlines.Add(link);
            }
        }

        /// <summary>Forgets the remembered password and Google session; all also forgets the username.</summary>
        internal static void ClearLocalSettings(bool all)
        {
            // The username is cleared only when all is true.
            SettingsProvider.Properties.Password = string.Empty;
            SettingsProvider.Properties.ThirdPartySessionId = string.Empty;
            if (all)
                SettingsProvider.Properties.Username = string.Empty;
        }

        internal static bool TryCheckInternetConnection()
        {
            return TryCheckInternetConnectionEx() == null;
        }

        /// <summary>Null when a page outside Daldelia can be fetched, else the reason why not.</summary>
        internal static Exception TryCheckInternetConnectionEx()
        {
            try
            {
                // Only whether the download succeeds matters; the page content is never read. Any
                // exception, such as a timeout, is returned, not thrown.
                using (var wc = new ClientManager.MyWebClient { Timeout = 10000 })
                {
                    ClientManager.AutoInitWebClient(wc);
                    wc.DownloadString(INTERNET_CHECK_URL);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        internal static void NavigateGoogleAuthHelp()
        {
            Browser.OpenUrl(Globals.GetDaldeliaRelativeUrl("help/google-login"));
        }
    }
}
