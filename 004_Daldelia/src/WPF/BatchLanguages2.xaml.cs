/*
 * Builds a vertical stack of combo boxes in which the user ranks subtitle languages for batch
 * runs, and stores that ranking in the settings. The Loaded event and the app-wide
 * UserSubtitleLanguagesChanged event both call BindLanguages, which rebuilds every box and then
 * re-selects the stored ranking. A user's selection change calls SaveBatchLanguages, which writes
 * the ranking without duplicates, saves it and rebinds. The _bindingInProgress flag stops the
 * selections made during binding from being saved back. OnBeforeBatchStart binds the boxes if
 * needed and saves, and Dispose unsubscribes from the app-wide event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Daldelia.MyUtility;
using Daldelia.MyTypes;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;

namespace Daldelia.WPF
{
    public partial class BatchLanguages2 : UserControl, IDisposable
    {
        #region Fields

        private bool _isDisposed;

        /// <summary>
        /// True only while BindLanguages applies the stored ranking. Without it, each SelectedIndex
        /// assignment would fire cb_SelectionChanged, which would save and rebind again in the
        /// middle of binding.
        /// </summary>
        private bool _bindingInProgress;

        #endregion

        #region Constructors

        public BatchLanguages2()
        {
            InitializeComponent();

            // The global event keeps a reference to this handler, so the control stays reachable
            // until Dispose removes the subscription.
            Globals.Instance.Events.UserSubtitleLanguagesChanged += Events_UserSubtitleLanguagesChanged;
            Loaded += BatchLanguages2_Loaded;
        }

        #endregion

        #region Event Handlers

        void BatchLanguages2_Loaded(object sender, RoutedEventArgs e)
        {
            BindLanguages();
        }

        void Events_UserSubtitleLanguagesChanged(object sender, EventArgs e)
        {
            BindLanguages();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposes the functional object.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            Globals.Instance.Events.UserSubtitleLanguagesChanged -= Events_UserSubtitleLanguagesChanged;
        }

        #endregion

        #region Internal functions

        /// <summary>
        /// Example: user languages [English, German] give three boxes, each listing &lt;not
        /// set&gt;, &lt;best match&gt;, English and German. A stored ranking of [German, Unknown]
        /// selects German in box 0 and &lt;best match&gt; in box 1, and box 2 stays at &lt;not
        /// set&gt;.
        /// </summary>
        private void BindLanguages()
        {
            // Handlers are detached before the boxes are cleared, so the discarded boxes can no
            // longer trigger saves.
            foreach (ComboBox cb in spLanguages.Children) 
            {
                cb.SelectionChanged -= cb_SelectionChanged;
            }

            spLanguages.Children.Clear();

            List<SubtitleLanguage> lstUserLang = new List<SubtitleLanguage>();
            // Unknown goes first, so every box offers <best match> as its first real choice and
            // there is one more box than user languages.
            lstUserLang.Add(SubtitleLanguage.Unknown);

            var userLangTryEnsure = SettingsProvider.Properties.UserSubtitleLanguages;
            if (null != userLangTryEnsure)
            {
                lstUserLang.AddRange(userLangTryEnsure);
            }

            // Every box receives the same option array, so all boxes share one option order.
            foreach (var lang in lstUserLang)
            {
                spLanguages.Children.Add(CreateLanguage(lstUserLang.ToArray()));
            }

            var tryEnsureLangs = SettingsProvider.Properties.BatchTryEnsureLanguages2;
            if (null == tryEnsureLangs || 0 == tryEnsureLangs.Length)
            {
                // With no stored ranking, box 0 falls back to <best match> instead of <not set>.
                tryEnsureLangs = new SubtitleLanguage[] { SubtitleLanguage.Unknown };
            }
            
            try
            {
                _bindingInProgress = true;
                // The position in the stored array selects the box, so ranking entry N lands in
                // box N. Entries beyond the number of boxes are ignored.
                for (int langIndex = 0; langIndex < tryEnsureLangs.Length; langIndex++)
                {
                    SubtitleLanguage batchLang = tryEnsureLangs[langIndex];
                    bool isApplicableLang = batchLang == SubtitleLanguage.Unknown;

                    // A stored language the user no longer has is skipped, and its box keeps <not
                    // set>; the index still advances, so later entries keep their positions.
                    if (!isApplicableLang)
                    {
                        if (lstUserLang.Any(lang => batchLang == lang))
                        {
                            isApplicableLang = true;
                        }
                    }

                    if (isApplicableLang && spLanguages.Children.Count > langIndex)
                    {
                        ComboBox cb = spLanguages.Children[langIndex] as ComboBox;
                        if (null != cb)
                        {
                            // Item 0 is the null <not set> entry, which the HasValue check skips.
                            for (int i = 0; i < cb.Items.Count; i++)
                            {
                                SettingsLanguageItem cbItem = cb.Items[i] as SettingsLanguageItem;
                                if (null == cbItem) continue;

                                if (true != cbItem.Language.HasValue) continue;
                                if (cbItem.Language.Value != batchLang) continue;

                                cb.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                _bindingInProgress = false;
            }
        }

        /// <summary>
        /// Returns a box whose items are a null &lt;not set&gt; entry followed by one entry per
        /// language passed in. The box starts at index 0 and is wired to save on change.
        /// </summary>
        private ComboBox CreateLanguage(SubtitleLanguage[] userLangauges)
        {
            List<SettingsLanguageItem> lstCbItems = new List<SettingsLanguageItem>();
            lstCbItems.Add(new SettingsLanguageItem { Language = null });

            if (null != userLangauges)
            {
                foreach (var language in userLangauges)
                {
                    SettingsLanguageItem cbItem = new SettingsLanguageItem { Language = language };
                    lstCbItems.Add(cbItem);
                }
            }

            ComboBox cb = new ComboBox();
            cb.Margin = new Thickness(0, 0, 0, 5);
            cb.ItemsSource = new ObservableCollection<SettingsLanguageItem>(lstCbItems);

            if (cb.Items.Count > 0)
            {
                // The default selection is set before the handler is attached, so creating a box
                // never triggers a save.
                cb.SelectedIndex = 0;
            }

            cb.SelectionChanged += cb_SelectionChanged;

            return cb;
        }

        void cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_bindingInProgress) return;

            SaveBatchLanguages();
        }

        internal void OnBeforeBatchStart()
        {
            // The languages page binds its boxes when first shown; a batch started before that saves the ranking
            // as bound from the settings, not an empty one.
            if (spLanguages.Children.Count == 0)
            {
                BindLanguages();
            }
            SaveBatchLanguages();
        }

        /// <summary>
        /// Reads the boxes top to bottom, skips &lt;not set&gt; and keeps only the first occurrence
        /// of each language. Example: German, German, &lt;best match&gt; is stored as [German,
        /// Unknown]. The rebind afterwards shows the second box as &lt;best match&gt; and the third
        /// as &lt;not set&gt;.
        /// </summary>
        private void SaveBatchLanguages()
        {
            List<SubtitleLanguage> lstLangs = new List<SubtitleLanguage>();

            foreach (ComboBox cb in spLanguages.Children)
            {
                SettingsLanguageItem cbItem = cb.SelectedItem as SettingsLanguageItem;
                if (null == cbItem) continue;

                if (true != cbItem.Language.HasValue) continue;

                SubtitleLanguage lang = cbItem.Language.Value;
                if (!lstLangs.Contains(lang))
                {
                    lstLangs.Add(lang);
                }
            }

            SettingsProvider.Properties.BatchTryEnsureLanguages2 = lstLangs.ToArray();
            SettingsProvider.SaveCloudAsync("BatchLanguages2.SaveBatchLanguages");

            // let's re-bind the languages so that the settings can no longer have double entries
            BindLanguages();
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// A cobobox item.
        /// </summary>
        private class SettingsLanguageItem
        {
            public SubtitleLanguage? Language { get; set; }

            /// <summary>
            /// ToString
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // The combo box displays items through ToString, so this decides the visible label
                // of each choice.
                if (null == this.Language) return "<not set>";
                if (this.Language.Value == SubtitleLanguage.Unknown) return "<best match>";

                return Globals.Instance.TranslationManager.GetText(this.Language.Value);
            }
        }

        #endregion
    }
}
