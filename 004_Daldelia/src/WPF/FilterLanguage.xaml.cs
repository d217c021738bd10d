/*
 * Shows the supported subtitle languages as a check list and returns the checked ones. Bind builds
 * one item per language, with its translated name and whether it is in the user's settings, and
 * binds the list to them. CanContinue later reads those items' IsChecked values and enforces the
 * count limits, and Dispose detaches and empties the list.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Daldelia.MyTypes;
using Daldelia.MyUtility;
using Daldelia.Types;

namespace Daldelia.WPF
{
    /// <summary>
    /// Check list of the subtitle languages, the user's own checked.
    /// </summary>
    public partial class FilterLanguage : UserControl, IDisposable
    {
        /// <summary>
        /// Starting as an empty array means CanContinue before Bind reports "no language" instead
        /// of failing on a null.
        /// </summary>
        private LanguageItem[] _items = new LanguageItem[0];

        public FilterLanguage()
        {
            InitializeComponent();
        }

        /// <summary>Fills the list from the supported languages, checking the user's subtitle languages.</summary>
        public void Bind()
        {
            // An item is checked exactly when its language is in this saved list.
            var selected = SettingsProvider.Properties.UserSubtitleLanguages;
            _items = TranslationManager.SupportedSubtitleLanguages
                .Select(l => new LanguageItem
                {
                    Language = l,
                    Text = Globals.Instance.TranslationManager.GetText(l),
                    IsChecked = selected.Contains(l)
                })
                .ToArray();
            lstLanguages.ItemsSource = _items;
        }

        /// <summary>The checked languages; false with the reason when none or more than the maximum are checked.</summary>
        public bool CanContinue(out SubtitleLanguage[] languages, out string error)
        {
            // The result keeps the order of SupportedSubtitleLanguages, not the order in which
            // items were checked.
            languages = _items.Where(i => i.IsChecked).Select(i => i.Language).ToArray();
            error = null;
            // Zero checked gives the no-language error. Above Consts.MaxLanguages, the error shows
            // that limit: with a limit of 3, four checked languages give "at most 3". Reaching the
            // limit exactly is allowed.
            if (languages.Length == 0)
                error = Globals.Instance.TranslationManager.GetText("Dialog_SubtitleLanguages_Error_NoLanguage", "Please select at least one language.");
            else if (languages.Length > Consts.MaxLanguages)
                error = string.Format(Globals.Instance.TranslationManager.GetText("Dialog_SubtitleLanguages_Error_TooManyLanguages", "Please select at most {0} languages."), Consts.MaxLanguages);
            return error == null;
        }

        public void Dispose()
        {
            // Detaching the ItemsSource first means the list never shows the discarded items.
            lstLanguages.ItemsSource = null;
            _items = new LanguageItem[0];
        }

        /// <summary>
        /// Plain properties with no change notification, so Bind's values are what the list first
        /// shows.
        /// </summary>
        public class LanguageItem
        {
            public SubtitleLanguage Language { get; set; }

            public string Text { get; set; }

            public bool IsChecked { get; set; }
        }
    }
}
