/*
 * Lets a translator pick a language, load the server's latest strings for it, filter and edit them
 * in a grid, preview them in the main window and submit the changed ones. BindLanguages fills the
 * language box. Each selection change runs BindTranslationsAsync, which fetches entries off the UI
 * thread and stores them in _selectedTransDetails. The grid, filter, editor box, preview and
 * submit all read that array or its entries. Edits in tbEditor are written straight into the
 * grid's selected entry. Submit sends only the entries whose Translation differs from
 * TranslationOriginal, then reloads everything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using Daldelia.MyTypes;
using System.Collections.Generic;

namespace Daldelia.WPF
{
    public partial class EditorWindow : Window
    {
        /// <summary>
        /// Holds the full list for the current language; the grid may show a filtered subset. It is
        /// null while loading or when no language is selected.
        /// </summary>
        private TransDetails[] _selectedTransDetails;
        /// <summary>
        /// Set while the editor text is changed by code, so tbEditor_TextChanged does not copy that
        /// text into the selected entry.
        /// </summary>
        private bool _cancelTextCopy;

        public EditorWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(EditorWindow_Loaded);
        }

        void EditorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler is attached before BindLanguages, so selecting the default language
            // there also triggers loading its translations.
            cbLanguages.SelectionChanged += new SelectionChangedEventHandler(cbLanguages_SelectionChanged);
            BindLanguages();
        }

        void cbLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BindTranslationsAsync();
        }

        private async void BindTranslationsAsync()
        {
            lblTransCoverage.Text = string.Empty;
            // Clearing the field first makes ApplyFilter and preview see no data while a new
            // language loads.
            _selectedTransDetails = null;

            // check
            var selectedLanguage = cbLanguages.SelectedItem as LanguageDetails;
            if (selectedLanguage == null) return;

            grid.Columns[2].Header = string.Format("Submitted {0} translation (edit below)", selectedLanguage.EnglishName);
            tbEditHeader.Text = string.Format("Enter new {0} translation here:", selectedLanguage.EnglishName);

            // load
            bool result;
            string error;

            TransUserDetails transUserDetails = null;
            TransDetails[] loadedTransDetails = null;
            // The server call runs off the UI thread. The list it fills is copied to the field
            // after the await, back on the UI thread, only if the language is still selected.
            await System.Threading.Tasks.Task.Run(() =>
            {
                result = Globals.DaldeliaServerProxyInstance.GetLatestTranslation(selectedLanguage.Code, out loadedTransDetails, out transUserDetails, out error);
            });

            // Another language may have been chosen during the await. The stale result is dropped
            // so it cannot overwrite the newer one.
            if (cbLanguages.SelectedItem != selectedLanguage) return;
            _selectedTransDetails = loadedTransDetails;

            grid.ItemsSource = _selectedTransDetails;

            if (transUserDetails != null && !string.IsNullOrWhiteSpace(transUserDetails.ContactEmail))
                tbEmail.Text = transUserDetails.ContactEmail;

            if (_selectedTransDetails != null && _selectedTransDetails.Length > 0)
            {
                // Coverage is the share of entries with a non-blank translation. For example, 150
                // filled out of 200 gives "75.00 %" and a count of 200.
                var transCount = _selectedTransDetails.Count(trans => !string.IsNullOrWhiteSpace(trans.Translation));
                lblTransCoverage.Text = string.Format("Latest translation coverage for '{0}': {1:0.00} %, all resources count: {2}", selectedLanguage.Code, 1.0 * transCount / _selectedTransDetails.Length * 100, _selectedTransDetails.Length);
            }

            ApplyFilter();
        }

        private async void BindLanguages(bool selectExistingAndRefreshTranslations = false)
        {
            string error;
            tbEditor.Text = string.Empty;

            // backup user selection
            var previouslySelectedLanguage = cbLanguages.SelectedItem as LanguageDetails;

            // load langs
            cbLanguages.ItemsSource = null;
            LanguageDetails[] languages = null;
            // The server call runs off the UI thread. The combo box stays empty until it returns.
            await System.Threading.Tasks.Task.Run(() =>
            {
                languages = Globals.DaldeliaServerProxyInstance.GetTranslationLanguages(out error);
            });

            if (languages != null && languages.Length > 0)
                cbLanguages.ItemsSource = languages;
            else
                MessageBox.Show("Could not get language list.");

            // select language
            if (selectExistingAndRefreshTranslations)
            {
                btnTranslationSubmit.IsEnabled = true;

                if (previouslySelectedLanguage != null)
                {
                    for (int i = 0; i < cbLanguages.Items.Count; i++)
                    {
                        var lang = cbLanguages.Items[i] as LanguageDetails;
                        if (lang != null && string.Compare(lang.Code, previouslySelectedLanguage.Code, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            cbLanguages.SelectedIndex = i;
                            break;
                        }
                    }
                }
                // anyway ...
                BindTranslationsAsync();
            }
            else
            {
                // select best display language
                var lang = MyUtility.TranslationManager.GetBestDisplayLanguage(languages);
                for (int i = 0; i < cbLanguages.Items.Count; i++)
                {
                    var item = cbLanguages.Items[i] as LanguageDetails;
                    if (item != null && string.Compare(item.Code, lang.Code, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        cbLanguages.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void btnFilterClear_Click(object sender, RoutedEventArgs e)
        {
            tbFilter.Text = string.Empty;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_selectedTransDetails == null) return;

            if (string.IsNullOrWhiteSpace(tbFilter.Text))
                grid.ItemsSource = _selectedTransDetails;
            else
            {
                var results = new List<TransDetails>();
                foreach (var trans in _selectedTransDetails)
                {
                    // The match is a case-insensitive substring test on the key, the translation
                    // or the English text. Filter "save" matches key "Btn_Save". The result list
                    // holds the same reference-type entries, so edits made through a filtered grid
                    // still change _selectedTransDetails.
                    if ((trans.Key != null && trans.Key.IndexOf(tbFilter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    || (trans.Translation != null && trans.Translation.IndexOf(tbFilter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    || (trans.TranslationEn != null && trans.TranslationEn.IndexOf(tbFilter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0))
                        results.Add(trans);
                }
                grid.ItemsSource = results;
            }
        }

        private void SelectTextEditor()
        {
            var selected = grid.SelectedItem as TransDetails;
            if (selected == null) return;

            // set edit text
            if (string.IsNullOrWhiteSpace(selected.Translation))
            {
                try
                {
                    _cancelTextCopy = true;
                    tbEditor.Text = string.Format("copied from English version, please edit{0}{1}", Environment.NewLine, selected.TranslationEn);
                }
                finally
                {
                    _cancelTextCopy = false;
                }
            }
            else
                tbEditor.Text = selected.Translation;

            // set edit focus
            tbEditor.Focus();
            // All text is selected so typing replaces the seed or the old translation.
            tbEditor.SelectAll();
        }

        private void grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectTextEditor();
        }

        private void tbEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_cancelTextCopy) return;
            // get selected translation entry if any
            var selected = grid.SelectedItem as TransDetails;
            if (selected == null) return;
            // Each keystroke updates the entry in place. This is what later marks the entry as
            // changed on submit.
            selected.Translation = tbEditor.Text;
        }

        private void tbEditor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // get selected translation entry if any
            var selected = grid.SelectedItem as TransDetails;
            // With no row selected, keys are marked handled because no entry could receive the
            // text.
            if (selected == null)
            {
                e.Handled = true;
                return;
            }
        }

        private void btnTranslationPreview_Click(object sender, RoutedEventArgs e)
        {
            Globals.MainForm.Activate();

            // Preview loads the in-memory entries, including unsubmitted edits, as a dynamic
            // translation and asks the main window to apply it.
            Globals.Instance.TranslationManager.TryLoadDynamicTranslation(_selectedTransDetails);
            Globals.Instance.Events.OnTranslationRequested();
        }

        private async void btnTranslationSubmit_Click(object sender, RoutedEventArgs e)
        {
            var selectedLanguage = cbLanguages.SelectedItem as LanguageDetails;
            if (selectedLanguage == null)
            {
                MessageBox.Show("Please select your language.");
                return;
            }

            if (string.IsNullOrWhiteSpace(tbEmail.Text))
            {
                MessageBox.Show("Please enter your contact email.");
                tbEmail.Focus();
                return;
            }

            // The button stays disabled while sending. It is re-enabled on failure, or by
            // BindLanguages(true) on success.
            btnTranslationSubmit.IsEnabled = false;

            // send onlly translations that actually changed
            var updatedTranslations = new List<TransDetails>();
            if (_selectedTransDetails != null)
                updatedTranslations.AddRange(_selectedTransDetails.Where(trans => trans.Translation != trans.TranslationOriginal));

            // send changes
            string error = null;
            bool result = false;
            var userDetails = new TransUserDetails() { ContactEmail = tbEmail.Text };
            await Task.Run(() =>
            {
                result = Globals.DaldeliaServerProxyInstance.SubmitTranslation(selectedLanguage.Code, updatedTranslations.ToArray(), userDetails, out error);
            });

            if (result)
            {
                MessageBox.Show("Thank you, your translation was submitted!");
                BindLanguages(true);
            }
            else
            {
                MessageBox.Show(string.Format("Error while sending translations: {0}", error));
                btnTranslationSubmit.IsEnabled = true;
            }
        }
    }
}
