/*
 * Binds one option, whether watched items are added automatically, to a check box, and opens a
 * seen-provider registration page in the browser. The first display loads the stored value and
 * only then attaches the Checked and Unchecked handlers that report user edits. SaveSettings
 * writes the box back and always succeeds.
 */
namespace Daldelia.WPF
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using System;

    using Newtonsoft.Json;

    using Daldelia.MyUtility;
    using Daldelia.Types;

    


    public partial class SettingWatched : BaseSettings
    {
        private bool _initialized;

        public SettingWatched()
        {
            InitializeComponent();
        }


        public override void OnFirstTimeDisplayed()
        {
            base.OnFirstTimeDisplayed();
            try
            {
                // Guards against a second load, which would attach the handlers again and report
                // each edit twice.
                if (_initialized == false)
                {
                    this.InitContent();
                }
            }
            finally
            {
                _initialized = true;
            }
        }

        private void InitContent()
        {
            // The value is set before the handlers are attached, so loading it raises no change
            // report.
            cbAutoAddSeen.IsChecked = SettingsProvider.Properties.GeneralAutoAddSeen;

            cbAutoAddSeen.Checked += new RoutedEventHandler(cbAutoAddSeen_Checked);
            cbAutoAddSeen.Unchecked += new RoutedEventHandler(cbAutoAddSeen_Checked);
        }


        private void cbAutoAddSeen_Checked(object sender, RoutedEventArgs e)
        {
            if (_initialized == false)
            {
                return;
            }
            base.OnSettingsChangedByUser();
        }

            
        public override bool SaveSettings(bool quietMode, out string error)
        {
            error = null;

            SettingsProvider.Properties.GeneralAutoAddSeen = cbAutoAddSeen.IsChecked == true;
            return true;
        }


        private void RegisterSimkl_Click(object sender, MouseButtonEventArgs e)
        {
            RegisterSeenProviderSimkl();
        }

        private void RegisterSeenProviderSimkl()
        {
            // The session Guid is sent in "N" format, as 32 lowercase hex digits with no hyphens.
            Browser.OpenUrl(String.Format("http://www.seenhub.example/SeenProvider.aspx?register=true&provider=Simkl&s={0}", Globals.Session.ToString("N").ToLowerInvariant()));
        }
    }
}
