using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Daldelia.MyTypes;
using Daldelia.MyUtility;
using Daldelia.Types.Translation;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for Main.xaml: the main window. It hosts the tabs, the settings pages and the one
    /// InlineWindowTemplate every dialog is shown in, signs the user in and out and applies the licence.
    /// </summary>
    public partial class Main : Window
    {
        /// <summary>The check-license answer's licenseMode: 1 premium (paid or trial), 2 this version has expired, else free.</summary>
        private const int LICENSE_MODE_PREMIUM = 1;
        private const int LICENSE_MODE_VERSION_EXPIRED = 2;

        /// <summary>The theme brushes: key, light theme colour, dark theme colour.</summary>
        private static readonly string[] ThemeBrushes =
        {
            "WindowBackground", "#FFFFFFFF", "#FF252526",
            "TextBrush", "#FF222222", "#FFEEEEEE",
            "ListItemForeground", "#FF222222", "#FFEEEEEE",
            "ListItemForegroundHighlight", "#FFFFFFFF", "#FFFFFFFF",
            "ListItemNormal", "#00FFFFFF", "#00000000",
            "ListItemNormalHighlight", "#FF2B579A", "#FF3F3F46",
            "ListItemReleaseMatch", "#FFDFF0D8", "#FF2D4A2D",
            "ListItemReleaseMatchHighlight", "#FF3C763D", "#FF3C763D",
            "ListItemSynchronized", "#FFD9EDF7", "#FF2A4250",
            "ListItemSynchronizedHighlight", "#FF31708F", "#FF31708F",
            "ListItemVotedBad", "#FFF2DEDE", "#FF4A2D2D",
            "ListItemVotedBadHigh", "#FFA94442", "#FFA94442",
        };

        private readonly TaskCompletionSource<bool> _loginNoGuiDone = new TaskCompletionSource<bool>();
        private readonly List<BaseSettings> _displayedSettings = new List<BaseSettings>();
        private Debugger _debugger;
        private IList<string> _pendingArgs;
        /// <summary>The free version's notice when it came during the first-run wizard: shown once the wizard is finished.</summary>
        private DialogLicenseExpired _licenseDialogAfterWizard;

        public Main()
        {
            // Subscribed first, so the theme is swapped before the other controls read its brushes again.
            Globals.Instance.Events.ThemeChanged += Events_ThemeChanged;
            Globals.MainForm = this;
            UIScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            List.TryInitBackgroundBitmap();

            InitializeComponent();

            Globals.InlineWindowTemplate = inlineWindow;
            inlineWindow.OverlayElement = overlay;
            inlineWindow.TransitionElement = transition;

            var events = Globals.Instance.Events;
            events.UserLogIn += Events_UserLogIn;
            events.UserLogout += Events_UserLogout;
            events.UserCloudSettingsLoaded += Events_UserCloudSettingsLoaded;
            events.PointsUpdated += Events_PointsUpdated;
            events.TranslationRequested += (s, e) => Dispatcher.BeginInvoke(new Action(Translate));
            events.AppCommandLineArgs += Events_AppCommandLineArgs;
            events.AfterWebServiceCall += (method, ms) => events.OnDebugMessage("{0}: {1} ms", method, ms);
            events.LoadSettingsError += (s, error) => ShowMessageWarning("settings", string.Format("Your settings could not be loaded ({0}).", error));

            // A later launch's arguments come through SingleInstance; the first instance's own go the same way.
            events.OnAppCommandLineArgs(Environment.GetCommandLineArgs().Skip(1).ToList());
        }

        internal TaskScheduler UIScheduler { get; private set; }

        internal bool IsContentRendered { get; private set; }

        /// <summary>check-license said this version has expired: its dialog stays in the overlay until the user signs out.</summary>
        internal bool IsVersionExpired { get; private set; }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            WindowManager.Initialize(this);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            IsContentRendered = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The diagnostics window must not keep the program alive.
            Application.Current.Shutdown();
        }

        #region Themes

        /// <summary>
        /// Merges the program's resources and the brushes of the chosen theme into the window; prime is the base
        /// theme (light or dark), secondary the accent.
        /// </summary>
        internal static void InitThemes(Main main, out string primeThemeSettings, out string secondaryThemeSettings)
        {
            // The saved theme: App.OnStartup gets here while the local settings may still be loading, and the
            // theme first read stays for the session.
            Task.Run(SettingsProvider.TryEnsureLocalSettingsLoadedAsync).Wait();
            var theme = SettingsProvider.Properties.AppTheme;
            var dark = Globals.IsDarkTheme;
            primeThemeSettings = dark ? "BaseDark" : "BaseLight";
            secondaryThemeSettings = theme == AppTheme.LightGreen ? "Green" : dark ? "Gray" : "Blue";

            var brushes = new ResourceDictionary();
            for (int i = 0; i < ThemeBrushes.Length; i += 3)
                brushes[ThemeBrushes[i]] = FrozenBrush(ThemeBrushes[i + (dark ? 2 : 1)]);
            brushes["AppMenuBackground"] = FrozenBrush(theme == AppTheme.LightGreen ? "#FF388E3C" : dark ? "#FF444444" : "#FF2B579A");

            main.Resources.MergedDictionaries.Clear();
            main.Resources.MergedDictionaries.Add(new MyResourceDictionary());
            main.Resources.MergedDictionaries.Add(brushes);
        }

        private static Brush FrozenBrush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        private void Events_ThemeChanged(object sender, EventArgs e)
        {
            Action apply = () =>
            {
                string prime, secondary;
                InitThemes(this, out prime, out secondary);
                SettingsProvider.SaveLocalAsync();
            };
            if (Dispatcher.CheckAccess())
                apply();
            else
                Dispatcher.Invoke(apply);
        }

        #endregion

        #region Sign-in, sign-out, licence

        /// <summary>Signs in with the credentials remembered on this computer, if any; onDone runs in every case.</summary>
        internal async Task TryLoginNoGui(Action onDone)
        {
            try
            {
                await SettingsProvider.TryEnsureLocalSettingsLoadedAsync();

                var username = SettingsProvider.Properties.Username;
                var password = SettingsProvider.Properties.Password;
                var thirdPartySession = SettingsProvider.Properties.ThirdPartySessionId;
                if (SettingsProvider.Properties.RememberMeOnThisComputer &&
                    (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password) || !string.IsNullOrWhiteSpace(thirdPartySession)))
                {
                    await Globals.DaldeliaServerProxyInstance.LogInAsync(username, password, thirdPartySession,
                        args =>
                        {
                            if (args.Success)
                                DialogLogin.HandleSuccessfulLoginLogic(args, false);
                        },
                        ex => Globals.DebugWriteLine("TryLoginNoGui: {0}", ex.Message), null);
                }
            }
            finally
            {
                _loginNoGuiDone.TrySetResult(true);
                onDone();
            }
        }

        /// <summary>Shows the login dialog when nobody is signed in, once the sign-in with remembered credentials is over.</summary>
        internal void EnsureUserIsLoggedIn()
        {
            if (!_loginNoGuiDone.Task.IsCompleted)
            {
                _loginNoGuiDone.Task.ContinueWith(t => EnsureUserIsLoggedIn(), UIScheduler);
                return;
            }

            if (Globals.Session != Guid.Empty)
                return;

            inlineWindow.ShowControl(new DialogLogin
            {
                Username = SettingsProvider.Properties.Username,
                RememberMe = SettingsProvider.Properties.RememberMeOnThisComputer
            });
        }

        /// <summary>Signs out (saving the settings first), forgets the remembered credentials and, when asked, shows the login dialog.</summary>
        internal void DoLogout(bool loginAgain)
        {
            var session = Globals.Session;
            Task.Run(async () =>
            {
                Globals.DaldeliaServerProxyInstance.Logout(session, false);
                // Logout cleared the settings in memory: the local ones are read again before the credentials go.
                await SettingsProvider.TryEnsureLocalSettingsLoadedAsync();
                DialogLogin.ClearLocalSettings(false);
                SettingsProvider.SaveLocalSafe();
            }).ContinueWith(t =>
            {
                if (loginAgain)
                    EnsureUserIsLoggedIn();
            }, UIScheduler);
        }

        private void Events_UserLogIn(object sender, bool isAnonymous, object state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbUser.Text = Globals.Username;
                List.TryDownloadNewPosterIfNeededAsync(null);
                // The seen tab shows the list of the user now signed in.
                Globals.Instance.Events.OnSeenEntryUpdated();
            }));
        }

        private void Events_UserLogout(object sender, EventArgs e)
        {
            Globals.Session = Guid.Empty;
            Globals.Username = null;
            Globals.UserId = Guid.Empty;
            Globals.IsPremium = false;
            Globals.TrialExpired = false;
            IsVersionExpired = false;
            _licenseDialogAfterWizard = null;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbUser.Text = null;
                btnPoints.Content = null;
                ApplyLicense();
            }));
        }

        private void Events_UserCloudSettingsLoaded(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The settings pages read their values once: made anew, they show this user's, not the previous one's.
                foreach (TabItem item in tabsSettings.Items)
                {
                    (item.Content as IDisposable)?.Dispose();
                    item.Content = Activator.CreateInstance(item.Content.GetType());
                }
                _displayedSettings.Clear();
                btnSaveSettings.IsEnabled = false;
                DisplaySelectedSettingsPage();
                ShowHideMessagesTab(SettingsProvider.Properties.MessagesVisible ? Visibility.Visible : Visibility.Collapsed);
                if (SettingsProvider.Properties.ShowDaldelia4Intro)
                    inlineWindow.ShowControl(new DialogInitialWizard { Finalizer = FinishInitialWizard });
            }));
        }

        /// <summary>After the first-run wizard (finished or skipped): not shown again, and the search help follows.</summary>
        private void FinishInitialWizard(IDisposable wizard)
        {
            wizard.Dispose();
            SettingsProvider.Properties.ShowDaldelia4Intro = false;
            SettingsProvider.SaveCloudAsync("Main.FinishInitialWizard");
            helpOverlay.Visibility = Visibility.Visible;
            if (_licenseDialogAfterWizard != null)
                inlineWindow.ShowControl(_licenseDialogAfterWizard);
            _licenseDialogAfterWizard = null;
        }

        private void Events_PointsUpdated(double points, DateTime? validUntil)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnPoints.Content = string.Format("{0:0.##} points", points);
                btnPoints.ToolTip = validUntil == null ? null : string.Format("valid until {0:d}", validUntil.Value.ToLocalTime());
            }));
        }

        /// <summary>
        /// Asks the server for the user's licence (after each sign-in). Its answer alone sets IsPremium and
        /// TrialExpired; without an answer the user is not premium. An expired version must be upgraded or the user
        /// signs out; an expired trial is told once, after the first-run wizard. The command line waits for the answer,
        /// and the monitored folders are watched for a premium user only.
        /// </summary>
        internal static void CheckLicense()
        {
            Globals.DaldeliaServerProxyInstance.CheckLicenseAsync((licenseMode, daysLeft, error) =>
            {
                Globals.IsPremium = error == null && licenseMode == LICENSE_MODE_PREMIUM;
                Globals.TrialExpired = !Globals.IsPremium;
                Globals.DebugWriteLine("check-license: mode {0}, days left {1}, error {2}", licenseMode, daysLeft, error);

                var main = Globals.MainForm;
                if (main == null)
                    return;
                main.Dispatcher.BeginInvoke(new Action(() =>
                {
                    main.IsVersionExpired = error == null && licenseMode == LICENSE_MODE_VERSION_EXPIRED;
                    main.ApplyLicense();
                    if (Globals.IsPremium)
                        MonitoredFolderAgent.Initialize();
                    else
                        main.ctrlAd.RotateAd();
                    main.TryHandlePendingArgs();
                    if (Globals.IsPremium || error != null)
                        return;

                    var dialog = new DialogLicenseExpired { Mode = licenseMode };
                    if (!main.IsVersionExpired)
                    {
                        if (SettingsProvider.Properties.TrialExpiredMessageShown)
                            return;
                        SettingsProvider.Properties.TrialExpiredMessageShown = true;
                        SettingsProvider.SaveCloudAsync("Main.CheckLicense");
                        if (SettingsProvider.Properties.ShowDaldelia4Intro)
                        {
                            main._licenseDialogAfterWizard = dialog;
                            return;
                        }
                    }
                    main.inlineWindow.ShowControl(dialog);
                }));
            });
        }

        /// <summary>The free version: ads shown, no batch mode.</summary>
        internal static void ForceLimitedFunctionality()
        {
            Globals.IsPremium = false;
            Globals.TrialExpired = true;
            var main = Globals.MainForm;
            if (main != null)
                main.Dispatcher.BeginInvoke(new Action(main.ApplyLicense));
        }

        private void ApplyLicense()
        {
            ctrlAd.Visibility = Globals.IsPremium ? Visibility.Collapsed : Visibility.Visible;
            tabBatch.IsEnabled = Globals.IsPremium;
            if (!Globals.IsPremium && tabBatch.IsSelected)
                ShowSearchTabIfNotVisible();
        }

        /// <summary>The purchase page for the user: the username is added to the address.</summary>
        internal static string GetPurchaseLink(string url, string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return url;
            return string.Format("{0}{1}user={2}", url, url.Contains("?") ? "&" : "?", WebText.UrlEncode(username));
        }

        #endregion

        #region Command line

        private void Events_AppCommandLineArgs(object sender, IList<string> args)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _pendingArgs = args;
                TryHandlePendingArgs();
            }));
        }

        /// <summary>
        /// Acts on the last command line once someone is signed in and the licence is known (and has not expired):
        /// file= searches the file's subtitles, file-play= also downloads the first one and plays the video, dir=
        /// searches the folder in batch mode.
        /// </summary>
        private void TryHandlePendingArgs()
        {
            var args = _pendingArgs;
            if (args == null || Globals.Session == Guid.Empty || !Globals.IsPremium && !Globals.TrialExpired || IsVersionExpired)
                return;
            _pendingArgs = null;

            foreach (var arg in args)
            {
                if (arg.StartsWith(SharedGlobals.CMD_ARG_FILE_PLAY, StringComparison.OrdinalIgnoreCase))
                    SearchFile(arg.Substring(SharedGlobals.CMD_ARG_FILE_PLAY.Length), true);
                else if (arg.StartsWith(SharedGlobals.CMD_ARG_FILE, StringComparison.OrdinalIgnoreCase))
                    SearchFile(arg.Substring(SharedGlobals.CMD_ARG_FILE.Length), false);
                else if (arg.StartsWith(SharedGlobals.CMD_ARG_DIR, StringComparison.OrdinalIgnoreCase))
                    StartBatch(arg.Substring(SharedGlobals.CMD_ARG_DIR.Length));
            }
        }

        private void SearchFile(string file, bool play)
        {
            ShowSearchTabIfNotVisible();
            tabSearch.AutoDetectTitleAndSearch(file, true, found =>
            {
                if (found && play)
                    tabSearch.DownloadFirstSubtitleAndPlay();
            });
        }

        private void StartBatch(string folder)
        {
            TabBatch.Start(new[] { folder }, AppEvents.Source.Batch);
        }

        #endregion

        #region Tabs, settings, overlays

        private void tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != tabs)
                return;
            var tab = (tabs.SelectedItem as TabItem)?.Content as BaseTab;
            if (tab == null)
                return;
            tab.OnDisplayed();
            tab.IsFirstTimeDisplayed = false;
        }

        private void tabsSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == tabsSettings)
                DisplaySelectedSettingsPage();
        }

        private void DisplaySelectedSettingsPage()
        {
            var page = (tabsSettings.SelectedItem as TabItem)?.Content as BaseSettings;
            if (page == null || _displayedSettings.Contains(page))
                return;
            _displayedSettings.Add(page);
            page.SettingsChangedByUser += (s, a) => btnSaveSettings.IsEnabled = true;
            page.OnFirstTimeDisplayed();
        }

        /// <summary>Saves the changed pages, then stores the settings and tells the program.</summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            var errors = new List<string>();
            foreach (var page in _displayedSettings.Where(p => p.IsChanged))
            {
                string error;
                if (!page.SaveSettings(false, out error))
                    errors.Add(error);
            }

            SettingsProvider.Save();
            Globals.Instance.Events.OnSettingsChanged(false);

            if (errors.Count > 0)
                DialogMessage.ShowErrorWithList("error while saving settings", "Some settings could not be saved.", errors.ToArray());
            else
                btnSaveSettings.IsEnabled = false;
        }

        internal void ShowSearchTabIfNotVisible()
        {
            if (!tiSearch.IsSelected)
                tiSearch.IsSelected = true;
        }

        internal void ShowPublish()
        {
            tiPublish.IsSelected = true;
        }

        internal void ShowHideMessagesTab(Visibility visibility)
        {
            if (visibility != Visibility.Visible && tiMessages.IsSelected)
                ShowSearchTabIfNotVisible();
            tiMessages.Visibility = visibility;
        }

        /// <summary>At start: no help over the page, the messages tab as the settings say, and it blinks to be seen.</summary>
        internal void ResetPanelsAndAnimateMessageButtonStart()
        {
            HideHelpOverlay();
            ShowHideMessagesTab(SettingsProvider.Properties.MessagesVisible ? Visibility.Visible : Visibility.Collapsed);
            if (tiMessages.Visibility == Visibility.Visible)
                tiMessages.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromSeconds(0.8)) { RepeatBehavior = new RepeatBehavior(3) });
        }

        internal void HideHelpOverlay()
        {
            helpOverlay.Visibility = Visibility.Collapsed;
        }

        internal void DispatchSearchPageReady()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowSearchTabIfNotVisible();
                tabSearch.Focus();
            }));
        }

        /// <summary>The title bar's buttons are off while a dialog is shown.</summary>
        internal void EnableDisableCustomTitlebarButtons(bool enable)
        {
            Dispatcher.BeginInvoke(new Action(() => titleBarButtons.IsEnabled = enable));
        }

        internal void Translate()
        {
            var tm = Globals.Instance.TranslationManager;
            tiSearch.Header = tm.GetText("MainWindow_Tab_Search", "search");
            tabBatch.Header = tm.GetText("MainWindow_Tab_Batch", "batch");
            tiSeen.Header = tm.GetText("MainWindow_Tab_Seen", "seen");
            tiPublish.Header = tm.GetText("MainWindow_Tab_Publish", "publish");
            tiMessages.Header = tm.GetText("MainWindow_Tab_Messages", "messages");
            tiSettings.Header = tm.GetText("MainWindow_Tab_Settings", "settings");
            tiAbout.Header = tm.GetText("MainWindow_Tab_About", "about");
            btnSignOut.Content = tm.GetText(TranslationKeys.MainWindow_TitleBar_Tooltip_SignOut, "sign out").ToLower();
            btnSignOut.ToolTip = tm.GetText(TranslationKeys.MainWindow_TitleBar_Tooltip_SignOut, "sign out");
            helpOverlay.Translate();
        }

        internal Window ShowDebugger()
        {
            if (_debugger == null || _debugger.IsClosed)
                _debugger = new Debugger();
            _debugger.Show();
            return _debugger;
        }

        internal void ShowMessageInfo(string title, string message)
        {
            ShowMessage(DialogMessage.MessageType.Info, title, message);
        }

        internal void ShowMessageWarning(string title, string message)
        {
            ShowMessage(DialogMessage.MessageType.Warning, title, message);
        }

        private void ShowMessage(DialogMessage.MessageType type, string title, string message)
        {
            Dispatcher.BeginInvoke(new Action(() => inlineWindow.ShowControl(new DialogMessage { Type = type, Title = title, Message = message })));
        }

        #endregion

        #region Window events

        private void Main_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                btnHelp.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                e.Handled = true;
            }
            else if (overlay.Visibility == Visibility.Visible && e.Key == Key.Escape)
                e.Handled = inlineWindow.SendMessage(InlineWindowTemplate.DialogMessage.KeyEscape);
            else if (overlay.Visibility == Visibility.Visible && e.Key == Key.Enter)
                e.Handled = inlineWindow.SendMessage(InlineWindowTemplate.DialogMessage.KeyEnter);
        }

        private void Main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            inlineWindow.AdjustSize();
        }

        private void Main_Closing(object sender, CancelEventArgs e)
        {
            SettingsProvider.SaveLocalSafe();
            SettingsProvider.SaveCloudSafe("Main.Closing");
        }

        private void btnPoints_Click(object sender, RoutedEventArgs e)
        {
            inlineWindow.ShowControl(new DialogPoints());
        }

        private void btnShare_Click(object sender, RoutedEventArgs e)
        {
            inlineWindow.ShowControl(new DialogShare());
        }

        private void btnFeedback_Click(object sender, RoutedEventArgs e)
        {
            inlineWindow.ShowControl(new DialogFeedback());
        }

        private void btnSignOut_Click(object sender, RoutedEventArgs e)
        {
            DoLogout(true);
        }

        #endregion
    }
}
