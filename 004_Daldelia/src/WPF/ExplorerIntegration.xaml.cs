/*
 * Lists the configured video extensions as checkboxes, each showing whether it is currently
 * registered for the Explorer context menu under ShellKeyName. On save, it hands the chosen sets
 * of extensions to register and unregister to an external "register-explorer" run.
 * OnFirstTimeDisplayed builds the list through BindExtensions and only then sets _initialized, so
 * OnSettingsChangedByUser ignores anything raised while loading. The checkbox handler sets
 * _changed, and SaveSettings does no work unless that flag is set. The constructor subscribes to
 * the global translation event, and Dispose detaches it at most once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Daldelia.MyUtility.Explorer;
using MyUtil = Daldelia.MyUtility;
using Daldelia.WPF;
using Daldelia.MyTypes;
using System.Windows.Media;

namespace Daldelia.WPF
{
    /// <summary>
    /// Explorer integration settings dialog.
    /// </summary>
    public partial class SettingExplorerIntegration : BaseSettings, IMultilingual, IDisposable
    {
        /// <summary>
        /// Source.
        /// </summary>
        public enum Source
        {
            /// <summary>
            /// Settings.
            /// </summary>
            Settings,
            /// <summary>
            /// Wizard.
            /// </summary>
            Wizard,
        }

        #region Fields
        /// <summary>
        /// Shell key name used for context menu registration.
        /// </summary>
        internal const string ShellKeyName = "Daldelia";
        /// <summary>
        /// Stays false until the first display has run InitContent; while false,
        /// OnSettingsChangedByUser returns without calling the base.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set true by cbExtension_Checked; while false, SaveSettings reports success without
        /// running the registration or calling base.SaveSettings.
        /// </summary>
        private bool _changed;
        /// <summary>
        /// Guards Dispose so the translation handler is removed only on the first call.
        /// </summary>
        private bool _isDisposed;
        #endregion

        #region Ctor
        /// <summary>
        /// Ctor.
        /// </summary>
        public SettingExplorerIntegration()
        {
            InitializeComponent();
            // The global events object holds this handler, and so this page, until Dispose removes
            // it.
            Globals.Instance.Events.TranslationRequested += new EventHandler(Events_TranslationRequested);
            // Defaults to Settings; a caller that sets Wizard makes SaveSettings skip rebinding
            // the list after saving.
            Caller = Source.Settings;
        }
        #endregion

        #region Loading
        /// <summary>
        /// Called the first time the settings are displayed.
        /// </summary>
        public override void OnFirstTimeDisplayed()
        {
            base.OnFirstTimeDisplayed();
            try
            {
                // The finally block sets _initialized even if InitContent throws, so later user
                // changes are still passed on.
                InitContent();
            }
            finally
            {
                _initialized = true;
            }
        }

        /// <summary>
        /// Sets the compact size of the dialog (for wizard integration).
        /// </summary>
        public void SetCompactSize()
        {
            // Invoke runs the sizing synchronously on the dispatcher thread that owns the image.
            this.imgExplorer.Dispatcher.Invoke(() =>
            {
                imgExplorer.Width = 322.5;
                imgExplorer.Height = 122.25;
                imgExplorer.StretchDirection = StretchDirection.Both;
                imgExplorer.Stretch = System.Windows.Media.Stretch.UniformToFill;
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(this.imgExplorer, System.Windows.Media.BitmapScalingMode.HighQuality);
            });
            // The tip text is hidden in the compact layout.
            MyUtil.WpfUtility.SetVisibility(this.tbExplorerTip, Visibility.Collapsed);
        }

        /// <summary>
        /// Inits the content.
        /// </summary>
        private void InitContent()
        {
            BindExtensions();
        }

        /// <summary>
        /// Bind extensions from registry with the listbox.
        /// </summary>
        private void BindExtensions()
        {
            // A new collection is built on each call and replaces ItemsSource, so rebinding after
            // a save shows the registration state read afresh.
            var lstItems = new ObservableCollection<ExtensionItem>();

            foreach (var vExt in Globals.VideoExtensions)
            {
                // Blank entries are skipped so no bare "." item appears.
                if (string.IsNullOrWhiteSpace(vExt))
                    continue;                
                bool cb;
                try
                {
                    // The lookup takes the dotted form, e.g. "mkv" becomes ".mkv", together with
                    // ShellKeyName.
                    if (Daldelia.MyUtility.Explorer.ContextMenu.IsRegistered(string.Format(".{0}", vExt), ShellKeyName))
                        cb = true;
                    else cb = false;
                }
                catch
                {
                    // Any failure while checking is shown as unregistered instead of stopping the
                    // whole list.
                    cb = false;
                }

                // Text holds the dotted form for display; Value keeps the raw extension, which
                // SaveSettings uses to build its arguments.
                lstItems.Add(new ExtensionItem
                                 {
                                     IsChecked = cb,
                                     Text = string.Format(".{0}", vExt),
                                     Value = vExt,
                                 });

            }
            lstExtensions.ItemsSource = lstItems;
        }
        #endregion
        #region Settings
        /// <summary>
        /// Gets/sets the source (where the settings screen is displayed from).
        /// </summary>
        public Source Caller { get; set; }
        /// <summary>
        /// Saves the settings.
        /// </summary>
        /// <param name="quietMode">Don't show any messages.</param>
        /// <param name="error">Error.</param>
        /// <returns>True for success.</returns>
        public override bool SaveSettings(bool quietMode, out string error)
        {
            // No checkbox was toggled, so the method succeeds with a null error and skips the
            // external run.
            if (!this._changed)
            {
                error = null;
                return true;
            }

            // A missing main module throws here instead of returning false with an error.
            if (Process.GetCurrentProcess().MainModule == null)
                throw new Exception("Could not get instance of MainModule.");

            string exepath;
            // The configured launcher is used when set; otherwise the current executable is used.
            // The result is passed as ExeLocation.
            if (string.IsNullOrWhiteSpace(Globals.LauncherPath))
                exepath = Process.GetCurrentProcess().MainModule.FileName;
            else exepath = Globals.LauncherPath;
            var strArgs = new List<string>();
            // The first two arguments are positional: the application path, then the launcher
            // path, or an empty string when it is null.
            strArgs.Add(Globals.ApplicationPath);
            strArgs.Add(Globals.LauncherPath ?? string.Empty);

            StringBuilder sbExtensions = new StringBuilder();
            // When VideoExtensions is null, this argument is an empty string instead of
            // "Extensions=".
            if (Globals.VideoExtensions != null)
            {
                sbExtensions.Append("Extensions=");
                foreach (string vExt in Globals.VideoExtensions)
                    sbExtensions.AppendFormat(".{0};", vExt);
            }

            strArgs.Add(sbExtensions.ToString());
            strArgs.Add(string.Format("ShellKeyName={0}", ShellKeyName));

            strArgs.Add(string.Format("TransBatchDownload={0}", "Batch subtitle download..."));
            strArgs.Add(string.Format("ExeLocation={0}", exepath));
            StringBuilder sbRegister = new StringBuilder();
            sbRegister.Append("RegisterExtensions=");
            StringBuilder sbUnregister = new StringBuilder();
            sbUnregister.Append("UnregisterExtensions=");
            // Checked items go to RegisterExtensions and unchecked items to UnregisterExtensions.
            // For example, .avi checked and .mkv unchecked give "RegisterExtensions=.avi;" and
            // "UnregisterExtensions=.mkv;". An empty set leaves only the key and "=".
            foreach (var item in this.lstExtensions.Items)
            {
                var extension = item as ExtensionItem;
                if (extension == null)
                    continue;
                if (extension.IsChecked)
                    sbRegister.AppendFormat(".{0};", extension.Value);
                else sbUnregister.AppendFormat(".{0};", extension.Value);
            }
            strArgs.Add(sbRegister.ToString());
            strArgs.Add(sbUnregister.ToString());
            strArgs.Add("BatchDownload=0");
            strArgs.Add(string.Format("DaldeliaFind={0}", "Find subtitles with Daldelia"));
            strArgs.Add(string.Format("DaldeliaFeelLucky={0}", "Play with Daldelia (I'm Feeling Lucky)"));

            // Starts the "register-explorer" action with the collected argument array.
            var retval = MyUtil.InstallUtil.Run("register-explorer",
                                                true,
                                                strArgs.ToArray(),
                                                true, false);

            // Only a return value of 1 counts as failure; any other value continues to the base
            // save.
            if (retval == 1)
            {
                error = "Could not register extensions";
                return false;
            }

            // Rebinding reads the registration state again so the checkboxes match what was
            // actually applied.
            if (Caller == Source.Settings)
                BindExtensions();

            // The final result and error come from the base implementation.
            return base.SaveSettings(quietMode, out error);
        }

        /// <summary>
        /// Called when the user changed the settings or selected another option.
        /// </summary>
        public override void OnSettingsChangedByUser()
        {
            if (!_initialized)
                return;  // do not do anything when we're initializing this screen

            base.OnSettingsChangedByUser();
        }

        /// <summary>
        /// Checkbox/time time of the extenion's list.
        /// </summary>
        private class ExtensionItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Text.
            /// </summary>
            public string Text { get; set; }
            /// <summary>
            /// Value.
            /// </summary>
            public string Value { get; set; }
            private bool _isChecked;
            /// <summary>
            /// Returns if item is checked/dekected.
            /// </summary>
            public bool IsChecked
            {
                get { return _isChecked; }
                // Raising PropertyChanged lets bound checkboxes update when Select all or Unselect
                // all changes IsChecked in code.
                set { _isChecked = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsChecked")); }
            }

            /// <summary>
            /// Event raised when properties of this instance changed.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Extension was checked/unchecked.
        /// </summary>
        /// <param name="sender">Source.</param>
        /// <param name="e">Event arguments.</param>
        private void cbExtension_Checked(object sender, RoutedEventArgs e)
        {
            _changed = true;
            // Goes through the override, so the change is dropped while the page is still loading.
            OnSettingsChangedByUser();
        }

        /// <summary>
        /// Select all button.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // The cast holds because ItemsSource is only ever set to ExtensionItem objects in
            // BindExtensions.
            foreach(ExtensionItem item in this.lstExtensions.Items)
                item.IsChecked = true;
        }

        /// <summary>
        /// Unselect all button.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void btnUnselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (ExtensionItem item in this.lstExtensions.Items)
                item.IsChecked = false;
        }
        #endregion
        #region Transl
        /// <summary>
        /// Translate window.
        /// </summary>
        public void Translate()
        {
            Globals.Instance.TranslationManager.SetText(Dialog_InitialWizard_ExplorerIntegration_Header
                , "Add Windows Explorer shortcuts for following extensions:");
            // The translated button captions are shown in lower case.
            btnSelectAll.Content = Globals.Instance.TranslationManager.GetText("Common_Button_SelectAll", "Select all").ToLower();
            btnUnselectAll.Content = Globals.Instance.TranslationManager.GetText("Common_Button_UnselectAll", "Unselect all").ToLower();
        }
        /// <summary>
        /// Translation event.
        /// </summary>
        /// <param name="sender">Source.</param>
        /// <param name="e">Event arguments.</param>
        private void Events_TranslationRequested(object sender, EventArgs e)
        {
            Translate();
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Dispose resources (for event detach).
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            // A new delegate for the same method on the same instance compares equal, so this
            // removes the handler added in the constructor.
            Globals.Instance.Events.TranslationRequested -= new EventHandler(Events_TranslationRequested);
        }
        #endregion
    }
}
