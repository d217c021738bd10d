/*
 * Lets the user pick a video player and its command-line parameters. The combo box holds an
 * optional "not set" entry, a "custom" entry with an executable path, and the detected players.
 * InitContent rebuilds the list and selects the stored player, and that selection fills the
 * parameter box through the SelectionChanged handler. SaveSettings validates the choice and writes
 * the player, path and parameters before calling the base save. The _initialized flag mutes change
 * reports while the list is rebuilt. The _canAutoSetParameters flag decides whether the parameter
 * box gets the player's defaults or the stored text.
 */
namespace Daldelia.WPF
{
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    using Daldelia.MyUtility;


    public partial class SetVideoApp : BaseSettings
    {
        /// <summary>
        /// When this is true, InitContent leaves out the "not set" entry.
        /// </summary>
        private bool _hideNotSelected;
        private bool _initialized;
        /// <summary>
        /// When true, SetParameters loads the selected player's default parameters; when false, it
        /// loads the stored VideoAppParams.
        /// </summary>
        private bool _canAutoSetParameters;
        /// <summary>
        /// Tag of the "not set" entry. SaveSettings turns it into an empty VideoApp.
        /// </summary>
        private const string ITEM_NOT_SELECTED = "-1";


        public SetVideoApp()
        {
            this.InitializeComponent();
        }

        public bool HideNotSelected
        {
            get
            {
                return _hideNotSelected;
            }
            set
            {
                // Hides the "not set" entry already in the list. Later rebuilds read the field and
                // do not add the entry at all.
                foreach (ComboBoxItem comboItem in cbPlayer.Items)
                {
                    if (comboItem.Tag as string == ITEM_NOT_SELECTED)
                    {
                        comboItem.SetVisibility(value ? Visibility.Hidden : Visibility.Visible);
                        break;
                    }
                }
                _hideNotSelected = value;
            }
        }


        public bool DoNotifyOnUserChange { get; set; }


        public override void OnFirstTimeDisplayed()
        {
            this.OnFirstTimeDisplayed(false);
        }

        public void OnFirstTimeDisplayed(bool canAutoSetParameters)
        {
            base.OnFirstTimeDisplayed();
            
            try
            {
                _canAutoSetParameters = canAutoSetParameters;
                this.InitContent();

                // Only a page opened with stored parameters subscribes, and it rebuilds its
                // content each time SettingsChanged is raised.
                if (canAutoSetParameters == false)
                {
                    Globals.Instance.Events.SettingsChanged += Events_SettingsChanged;
                }
            }
            finally
            {
                _initialized = true;
            }
        }

        private void Events_SettingsChanged(object sender, bool canAutoSetParameters)
        {
            try
            {
                _canAutoSetParameters = canAutoSetParameters;
                // Cleared before rebuilding so that selections made by InitContent are not
                // reported as user edits.
                _initialized = false;
                this.InitContent();
            }
            finally
            {
                _initialized = true;
            }
        }

        private UIElement CreateCustomContent(string text)
        {
            return new TextBlock()
            {
                Text = text,
                FontStyle = FontStyles.Italic,
                Padding = new Thickness(10, 0, 0, 0)
            };
        }

        private void InitContent()
        {
            // players
            cbPlayer.Items.Clear();

            if (HideNotSelected == false)
            {
                cbPlayer.Items.Add(new ComboBoxItem { Content = CreateCustomContent("not set"), Tag = ITEM_NOT_SELECTED });
            }

            cbPlayer.Items.Add(new ComboBoxItem { Content = CreateCustomContent("custom"), Tag = "Custom" });

            // The order is fixed: "not set" (unless hidden), then "custom", then each detected app
            // with its identifier as Tag.
            foreach (var app in VideoPlayer.GetDetectedApps())
            {
                cbPlayer.Items.Add(new ComboBoxItem { Content = VideoPlayer.GetName(app), Tag = app });
            }

            // select current app
            ComboBoxItem itemNotSelected = null;
            bool appFound = false;

            // The "not set" entry is first when present, so it is recorded before any break. For
            // example, a stored empty VideoApp (saved from "not set") matches no tag, the loop
            // ends with appFound false, and "not set" is selected. If that entry is hidden,
            // nothing is selected and SaveSettings asks the user to choose.
            foreach (ComboBoxItem item in cbPlayer.Items)
            {
                string tag = item.Tag as string;
                if (tag == ITEM_NOT_SELECTED)
                {
                    itemNotSelected = item;
                }

                if (SettingsProvider.Properties.VideoApp == tag)
                {
                    appFound = true;
                    item.IsSelected = true;
                    break;
                }
            }
            if (appFound == false && itemNotSelected != null)
            {
                itemNotSelected.IsSelected = true;
            }
        }


        public override void OnSettingsChangedByUser()
        {
            if (_initialized == false)
            {
                return;
            }
            base.OnSettingsChangedByUser();
        }


        private void cbPlayer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboItem = cbPlayer.SelectedItem as ComboBoxItem;
            // Clearing the list in InitContent can leave no selection, and the handler then does
            // nothing.
            if (comboItem == null)
            {
                return;
            }

            try
            {
                string app = comboItem.Tag as string;

                bool fileGridRowVisibility = true;
                if (app == ITEM_NOT_SELECTED)
                {
                    tbParams.IsEnabled = false;
                    tbParams.Text = string.Empty;
                }
                else if (app == "Custom")
                {
                    tbParams.IsEnabled = true;
                    fileGridRowVisibility = false;

                    // The custom entry shows the stored executable path in the location box.
                    tbLocation.Text = SettingsProvider.Properties.VideoAppPath;
                    this.SetParameters(app);
                }
                else
                {
                    tbParams.IsEnabled = true;
                    this.SetParameters(app);
                }


                // Row 1 of the grid gets automatic height only for the custom entry and zero
                // height for every other entry.
                if (fileGridRowVisibility)
                {
                    grid.RowDefinitions[1].Height = new GridLength(0);
                }
                else
                {
                    grid.RowDefinitions[1].Height = GridLength.Auto; ;
                }

                if (DoNotifyOnUserChange == false)
                {
                    this.OnSettingsChangedByUser();
                }
            }
            finally
            {
                // For example, when opened with canAutoSetParameters false, the load selects the
                // stored player and shows the saved parameters. A later pick by the user gets that
                // player's defaults, because this line has turned the flag on.
                _canAutoSetParameters = true;
            }
        }

        private void SetParameters(string app)
        {
            if (_canAutoSetParameters)
            {
                tbParams.Text = VideoPlayer.GetParameters(app);
            }
            else
            {
                tbParams.Text = SettingsProvider.Properties.VideoAppParams;
            }
        }


        internal bool CanAutoSetParameters
        {
            set
            {
                _canAutoSetParameters = value;
            }
        }

        internal bool IsVideoPlayerSelected
        {
            get
            {
                return cbPlayer.SelectedItem is ComboBoxItem;
            }
        }


        /// <summary>
        /// Every check returns before any property is written. VideoAppPath is replaced only when
        /// the custom entry is saved, so choosing a detected player keeps the previous path.
        /// </summary>
        public override bool SaveSettings(bool quietMode, out string error)
        {
            var comboItem = cbPlayer.SelectedItem as ComboBoxItem;
            if (comboItem == null)
            {
                error = "please select your video player";
                return false;
            }

            // player
            string app = comboItem.Tag as string;
            if (app == ITEM_NOT_SELECTED)
            {
                app = string.Empty;
            }
            else if (app == "Custom")
            {
                // custom player file
                string path = tbLocation.Text;
                // File.Exists also returns false for paths it cannot check, such as ones with
                // invalid characters.
                if (string.IsNullOrWhiteSpace(path))
                {
                    error = "video player file path not set";
                    return false;
                }
                else if (File.Exists(path) == false)
                {
                    error = "video player file path is not valid";
                    return false;
                }

                SettingsProvider.Properties.VideoAppPath = path;
            }
            SettingsProvider.Properties.VideoApp = app;

            // parameters
            SettingsProvider.Properties.VideoAppParams = tbParams.Text;

            // settins
            return base.SaveSettings(quietMode, out error);
        }


        private void btnLocationBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = WpfUtility.CreateSelectDialog();
            dlg.Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*";
            bool? result = dlg.ShowDialog();
            // A cancelled or closed dialog returns false or null and leaves the location text
            // unchanged.
            if (result == true)
            {
                string filename = dlg.FileName;
                tbLocation.Text = filename;
            }
        }
    }
}
