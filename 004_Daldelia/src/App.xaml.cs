namespace Daldelia
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Remoting.Lifetime;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Microsoft.Shell;
    using MyUtility;
    using Daldelia.Plugins.SubtitleProvider;
    using WPF;
    using Application = System.Windows.Application;
    using MessageBox = System.Windows.MessageBox;
    using Point = System.Windows.Point;
    using Select = System.Windows.Controls.Primitives;

    #endregion

    /// <summary>
    /// Implements ISingleInstanceApp so that SingleInstance&lt;App&gt; can hand a later launch's
    /// command line to this running instance.
    /// </summary>
    public class App : Application, ISingleInstanceApp
    {
        #region Public Utilities

        internal static bool TryHandleKB2468871(Exception ex)
        {
            if (ex == null)
                return false;

            var fex = ex as System.IO.FileLoadException;
            if (fex != null)
            {
                var fileName = fex.FileName;
                if (fileName != null
                    && fileName.IndexOf("System.Core", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && fileName.IndexOf("2.0.5.0", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    App.HandleKB2468871();
                    return true;
                }
            }
            else
            {
                var message = ex.Message;
                if (message.IndexOf("System.Core", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && message.IndexOf("2.0.5.0", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    App.HandleKB2468871();
                    return true;
                }
            }

            if (ex.InnerException != null && TryHandleKB2468871(ex.InnerException))
                return true;

            return false;
        }

        /// <summary>
        /// Always returns true. The window work is posted with BeginInvoke so it runs on the UI
        /// thread whatever thread calls this. MainForm is checked again inside the callback because
        /// the window may be gone by the time the callback runs. The event is raised right away on
        /// the calling thread, without waiting for the window to come forward.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            if (Globals.MainForm != null)
            {
                this.Dispatcher.BeginInvoke((Action)
                    (() =>
                    {
                        if (Globals.MainForm != null)
                        {
                            if (Globals.MainForm.WindowState == WindowState.Minimized)
                                Globals.MainForm.WindowState = WindowState.Normal;

                            // Topmost is turned on only briefly and then restored, so the window
                            // comes in front of other windows without staying pinned there.
                            var topmost = Globals.MainForm.Topmost;
                            Globals.MainForm.Topmost = true;
                            Globals.MainForm.Activate();
                            Globals.MainForm.Focus();
                            Globals.MainForm.Topmost = topmost;
                        }
                    }));
            }

            Globals.Instance.Events.OnAppCommandLineArgs(args);
            return true;
        }

        #endregion Public Utilities

        #region Constants

        /// <summary>
        /// Key passed to InitializeAsFirstInstance; launches that use the same key count as one
        /// application.
        /// </summary>
        private const string Unique = "DaldeliaLabs.Daldelia.5";

        internal const string MSG_COMMON_TITLE = "Daldelia";

        #endregion Constants

        #region Private fields

        /// <summary>
        /// Static because Main creates it before any App instance exists; TryCloseSplashScreen sets
        /// it back to null.
        /// </summary>
        private static SplashScreen _splashScreen;

        /// <summary>
        /// Set by the two startup tasks in OnStartup and read through AllTasksDone by
        /// WaitContentRenderedThread on another thread.
        /// </summary>
        private bool _taskTranslationLoaded;
        private bool _taskLogIn;

        #endregion Private fields

        #region Constructors

        public App() : base()
        {
            Jit.TryEnableMultiCoreJit();
        }

        public void InitializeComponent()
        {
        }

        #endregion Constructors

        #region Application startup

        [STAThread]
        public static void Main()
        {
            // Subscribed first so that failures anywhere in startup are logged. If ExceptionObject
            // is not an Exception, ex is null and TryHandleKB2468871 returns false.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                FileLogger.TryLog(ex);

                TryHandleKB2468871(ex);
            };

            // In single-instance mode only the first launch runs the application, and Cleanup
            // follows once Run has returned. Any later launch leaves Main without starting
            // anything.
            if (SettingsProvider.Properties.IsSingleInstanceApp)
            {
                bool isFirstInstance = SingleInstance<App>.InitializeAsFirstInstance(Unique);
                if (isFirstInstance)
                {
                    App.AppInitializer();
                    SingleInstance<App>.Cleanup();
                }
            }
            else
            {
                App.AppInitializer();
            }
        }

        /// <summary>
        /// The unhandled-exception handler can fire on any thread, so the prompt is marshalled to
        /// the dispatcher. Invoke is synchronous, so the caller waits until the prompt has been
        /// answered.
        /// </summary>
        private static void HandleKB2468871()
        {
            if (Current.Dispatcher.CheckAccess())
            {
                ShowMsgKB2468871AndShutdown();
            }
            else
            {
                Current.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(ShowMsgKB2468871AndShutdown));
            }
        }

        /// <summary>
        /// Picks the x64 or x86 installer to match the bitness of the process. Answering No shuts
        /// the application down.
        /// </summary>
        private static void ShowMsgKB2468871AndShutdown()
        {
            const string baseUrl = "http://download.microsoft.com/download/2/B/F/2BF4D7D1-E781-4EE0-9E4F-FDD44A2F8934";
            string url;
            if (Environment.Is64BitProcess)
            {
                url = string.Format("{0}/NDP40-KB2468871-v2-x64.exe", baseUrl);
            }
            else
            {
                url = string.Format("{0}/NDP40-KB2468871-v2-x86.exe", baseUrl);
            }

            if (System.Windows.MessageBox.Show(
                string.Format(
                    "Your system is missing update which is required for Daldelia to run.{0}Update can be installed from Microsoft website: http://www.microsoft.com/en-us/download/details.aspx?id=3556{0}{0}Would you like to install update now?",
                    Environment.NewLine),
                "Daldelia - system update required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Hand) == MessageBoxResult.Yes)
            {
                MyUtility.Browser.OpenUrl(url);

                Thread.Sleep(60000);
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// The splash is shown before the App is built so it stays visible through startup. Run
        /// blocks until the application shuts down.
        /// </summary>
        private static void AppInitializer()
        {
            _splashScreen = new SplashScreen("resources/ResourcesMetro/SplashScreen.png");
            // Passing false turns off auto-close, so the splash stays until TryCloseSplashScreen
            // closes it.
            _splashScreen.Show(false);

            var app = new Daldelia.App();
            app.InitializeComponent();

            app.Run();
        }

        /// <summary>
        /// Fades the splash out over 100 ms. Any exception from Close is swallowed and the field is
        /// cleared in every case, so later calls do nothing.
        /// </summary>
        private static void TryCloseSplashScreen()
        {
            if (_splashScreen != null)
            {
                try
                {
                    _splashScreen.Close(TimeSpan.FromMilliseconds(100));
                }
                catch
                {
                }
                finally
                {
                    _splashScreen = null;
                }
            }
        }

        /// <summary>
        /// Becomes true only when both tasks have finished. Each task sets its flag in a finally
        /// block, so a task that fails still counts as done.
        /// </summary>
        private bool AllTasksDone
        {
            get
            {
                return this._taskTranslationLoaded && this._taskLogIn;
            }
        }

        /// <summary>
        /// Shows the source tag next to the full exception text, stack included.
        /// </summary>
        private static void ShowException(string source, Exception ex)
        {
            System.Windows.MessageBox.Show(
                source + ": " + ex.ToString(),
                "Please send this error to: contact@support.example");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Turns on software rendering for the whole process before any window is shown.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            var frameworkElementType = typeof(FrameworkElement);
            // Makes every FrameworkElement default to the current culture's language, so WPF
            // formats bound values by the user's culture and not by the en-US default.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                frameworkElementType,
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(
                        System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);

            // Local settings must load before the translation, because the language to load is
            // read from them. Errors are shown, and the flag is still set so that the watcher
            // thread does not wait forever.
            Task.Run(async () =>
            {
                try
                {
                    await SettingsProvider.TryEnsureLocalSettingsLoadedAsync();

                    Globals.Instance.TranslationManager.TrySmartLoadTranslation(SettingsProvider.Properties.AppLanguage);
                }
                catch (Exception ex)
                {
                    App.ShowException("L1705171328", ex);
                }
                finally
                {
                    this._taskTranslationLoaded = true;
                }
            });


            // Created here on the UI thread and shared by the login task, the theme setup and the
            // watcher thread.
            var app = new Daldelia.WPF.Main();
            Task.Run(async () =>
            {
                try
                {
                    ClientManager.InitServicePointManager();

                    // The login flag is set by this callback or, at the latest, by the finally
                    // block below.
                    await app.TryLoginNoGui(
                        () =>
                        {
                            this._taskLogIn = true;
                        });
                }
                catch (Exception ex)
                {
                    App.ShowException("L1705171329", ex);
                }
                finally
                {
                    this._taskLogIn = true;
                }
            });

            string primeThemeSettings;
            string secondaryThemeSettings;
            WPF.Main.InitThemes(app, out primeThemeSettings, out secondaryThemeSettings);

            // Polls every 50 ms until the AppMenuBackground resource resolves. Only then is the
            // window shown and the watcher thread started.
            while (true)
            {
                var item = app.TryFindResource("AppMenuBackground");
                if (item != null)
                {
                    app.Show();

                    var th = new Thread(new ParameterizedThreadStart(WaitContentRenderedThread));
                    th.Start(app);
                    break;
                }

                System.Threading.Thread.Sleep(50);
                continue;
            }
        }

        /// <summary>
        /// Runs on its own thread so it can poll without holding the UI thread. The final steps run
        /// on the UI thread through the synchronous Invoke, and each of the last three has its own
        /// try/catch, so a failure in one does not stop the steps after it.
        /// </summary>
        private void WaitContentRenderedThread(object args)
        {
            var app = args as WPF.Main;
            if (app == null)
            {
                return;
            }

            // Leaves only once the window has rendered and both tasks are done.
            while (!app.IsContentRendered || !AllTasksDone)
            {
                Thread.Sleep(50);
                continue;
            }

            TryCloseSplashScreen();

            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    app.Translate();

                    try
                    {
                        app.ResetPanelsAndAnimateMessageButtonStart();
                    }
                    catch (Exception ex)
                    {
                        App.ShowException("L1705171330", ex);
                    }

                    try
                    {
                        WindowManager.AdjustMaxWindowSize(app);
                    }
                    catch (Exception ex)
                    {
                        App.ShowException("L1705171331", ex);
                    }

                    try
                    {
                        app.EnsureUserIsLoggedIn();
                    }
                    catch (Exception ex)
                    {
                        App.ShowException("L1705171331", ex);
                    }
                }));
        }

        #endregion Application startup
    }
}
