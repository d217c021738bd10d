/*
 * Shows and edits the subtitle options: output encoding, whether the language name is appended to
 * subtitle file names, and whether formatting is removed. OnFirstTimeDisplayed copies the stored
 * SettingsProvider values into the controls. The control handlers report user edits through
 * OnSettingsChangedByUser. SaveSettings validates the controls and writes them back. Change
 * reports are dropped until the first load has finished.
 */
namespace Daldelia.WPF
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Daldelia.MyUtility;
    using Daldelia.Types;


    public partial class SettingSubtitle : BaseSettings
    {
        /// <summary>
        /// Stays false while the first load runs, so IsChecked values set by InitContent are not
        /// reported as user edits.
        /// </summary>
        private bool _initialized;

        public SettingSubtitle()
        {
            InitializeComponent();
        }

        public override void OnFirstTimeDisplayed()
        {
            base.OnFirstTimeDisplayed();
            try
            {
                this.InitContent();
            }
            finally
            {
                // This is set in finally so that edit reports still start working if loading
                // throws.
                _initialized = true;
            }
        }


        private void InitContent()
        {
            this.InitEncoding();

            // ------------------------ name ------------------------
            cbAppendLanguage.IsChecked = SettingsProvider.Properties.SubtitleNamingAppendLanguageName;

            // ------------------------ formatting ------------------------
            cbRemoveFormatting.IsChecked = SettingsProvider.Properties.RemoveSubtitleFormatting;
        }

        private void InitEncoding()
        {
            // When no custom code page is stored, the box is prefilled with the system default
            // code page as invariant text, so it always holds a parseable number.
            if (string.IsNullOrWhiteSpace(SettingsProvider.Properties.SubtitleEncodingCustomCodePage))
            {
                tbCodePage.Text = Encoding.Default.CodePage.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                tbCodePage.Text = SettingsProvider.Properties.SubtitleEncodingCustomCodePage;
            }


            // Any stored value other than the three named ones, including Ansi, selects the ANSI
            // button.
            if (SettingsProvider.Properties.SubtitleEncoding == MySubtitleEncoding.CustomCodePage)
            {
                rbCodePage.IsChecked = true;
            }
            else if (SettingsProvider.Properties.SubtitleEncoding == MySubtitleEncoding.Utf8)
            {
                rbUtf8.IsChecked = true;
            }
            else if (SettingsProvider.Properties.SubtitleEncoding == MySubtitleEncoding.Unicode)
            {
                rbUnicode.IsChecked = true;
            }
            else
            {
                rbAnsi.IsChecked = true;
            }
        }

        private void rbEncoding_Checked(object sender, RoutedEventArgs e)
        {
            this.OnSettingsChangedByUser();
            // This runs even before initialization, because OnSettingsChangedByUser only skips the
            // report. The code page box is therefore enabled exactly when the custom option is
            // checked, including during the first load.
            tbCodePage.IsEnabled = rbCodePage.IsChecked == true;
        }

        private void cbAppendLanguage_Checked(object sender, RoutedEventArgs e)
        {
            this.OnSettingsChangedByUser();
        }

        public override void OnSettingsChangedByUser()
        {
            if (_initialized == false)
            {
                return;
            }
            base.OnSettingsChangedByUser();
        }

        /// <summary>
        /// Every check returns before any property is written, so a failed save leaves the stored
        /// settings unchanged.
        /// </summary>
        public override bool SaveSettings(bool quietMode, out string error)
        {
            error = null;

            if (rbCodePage.IsChecked == true)
            {
                int codePage;
                // TryParse accepts surrounding whitespace, so " 1251 " passes and is stored below
                // as "1251". Letters or an empty box fail here.
                if (Int32.TryParse(tbCodePage.Text, out codePage) == false)
                {
                    error = "invalid code page";
                    return false;
                }

                // check if code page is supported
                try
                {
                    // GetEncoding throws for values outside 0 to 65535 and for code pages the
                    // runtime does not provide. The returned encoding is discarded; only the
                    // success matters.
                    Encoding.GetEncoding(codePage);
                }
                catch
                {
                    error = "invalid code page";
                    return false;
                }

                SettingsProvider.Properties.SubtitleEncoding = MySubtitleEncoding.CustomCodePage;
                // The stored value is kept when another encoding is chosen later, so it reappears
                // in the box on the next load.
                SettingsProvider.Properties.SubtitleEncodingCustomCodePage = codePage.ToString();
            }
            else if (rbUtf8.IsChecked == true)
            {
                SettingsProvider.Properties.SubtitleEncoding = MySubtitleEncoding.Utf8;
            }
            else if (rbUnicode.IsChecked == true)
            {
                SettingsProvider.Properties.SubtitleEncoding = MySubtitleEncoding.Unicode;
            }
            else if (rbAnsi.IsChecked == true)
            {
                SettingsProvider.Properties.SubtitleEncoding = MySubtitleEncoding.Ansi;
            }
            else
            {
                error = "subtitle encoding not supported";
                return false;
            }

            // append language to file name
            SettingsProvider.Properties.SubtitleNamingAppendLanguageName = cbAppendLanguage.IsChecked == true;

            // remove subtitle formatting
            SettingsProvider.Properties.RemoveSubtitleFormatting = cbRemoveFormatting.IsChecked == true;

            return true;
        }

        private void cbRemoveFormatting_Checked(object sender, RoutedEventArgs e)
        {
            this.OnSettingsChangedByUser();
        }
    }
}
