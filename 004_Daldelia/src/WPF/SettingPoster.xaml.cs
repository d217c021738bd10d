/*
 * Lets the user choose when posters are downloaded, from a combo box holding one entry per
 * PosterDownloadSetting value, each shown with a readable label. The stored setting is preselected
 * on first display, and the change handler is attached only after that, so the preselection is not
 * reported as a user edit. Saving writes the chosen value only when it differs from the stored
 * one, and then raises the theme-change event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Daldelia.MyTypes;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for SettingPoster.xaml
    /// </summary>
    public partial class SettingPoster : BaseSettings
    {
        /// <summary>
        /// Wraps an enum value so the combo box shows the text from ToString instead of the enum
        /// name.
        /// </summary>
        private class PosterListItem
        {
            public PosterListItem(PosterDownloadSetting item)
            {
                Value = item;
            }

            public PosterDownloadSetting Value { get; private set; }

            public override string ToString()
            {
                switch (Value)
                {
                    case PosterDownloadSetting.None:
                        return "never";
                    case PosterDownloadSetting.Movies:
                        return "only for movies";
                    case PosterDownloadSetting.MoviesAndSeries:
                        return "for movies and TV Series";
                    default:
                        // Enum values without a label here appear as "N/A".
                        return "N/A";
                }
            }
        }

        /// <summary>
        /// Set after the first display, even if loading throws, so later displays skip InitContent.
        /// </summary>
        private bool _initialized;

        public SettingPoster()
        {
            InitializeComponent();
        }

        public override void OnFirstTimeDisplayed()
        {
            base.OnFirstTimeDisplayed();

            try
            {
                if (!_initialized)
                {
                    InitContent();
                }
            }
            finally
            {
                _initialized = true;
            }
        }

        /// <summary>
        /// Init Content
        /// </summary>
        private void InitContent()
        {
            cbVideoPoster.Items.Clear();

            foreach (PosterDownloadSetting i in Enum.GetValues(typeof(PosterDownloadSetting)))
            {
                cbVideoPoster.Items.Add(new PosterListItem(i));
            }

            // If the stored value matches no entry, nothing is selected and SaveSettings then
            // leaves the setting unchanged.
            foreach (PosterListItem pli in cbVideoPoster.Items)
            {
                if (pli.Value == SettingsProvider.Properties.PosterDownload)
                {
                    cbVideoPoster.SelectedItem = pli;
                    break;
                }
            }

            cbVideoPoster.SelectionChanged += cbVideoPoster_SelectionChanged;
        }

        private void cbVideoPoster_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this._initialized)
            {
                return;
            }

            OnSettingsChangedByUser();
        }

        public override bool SaveSettings(bool quietMode, out string error)
        {
            error = null;

            var newPosoter = cbVideoPoster.SelectedItem as PosterListItem;

            if (newPosoter != null)
            {
                var oldValue = SettingsProvider.Properties.PosterDownload;
                var newValue = newPosoter.Value;

                // Equal values are skipped, so saving without a change raises no theme-change
                // event.
                if (oldValue != newValue)
                {
                    SettingsProvider.Properties.PosterDownload = newPosoter.Value;
                    Globals.Instance.Events.OnThemeChange();
                }
            }

            return true;
        }
    }
}
