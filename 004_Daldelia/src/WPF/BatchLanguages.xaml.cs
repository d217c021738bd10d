/*
 * Shows the user's subtitle language priority as a reorderable list, plus two checkboxes, with
 * initial values read from SettingsProvider.Properties. The list is rebuilt from LanguagePriority
 * on first load and again whenever the global UserSubtitleLanguagesChanged event fires. Reordering
 * or toggling raises SettingsChanged, and the owner reads the current state back through
 * GetLangugePriorites, IsAutoSubtitleLanguagePriority and IsLinkBeforeLanguage; the control never
 * writes settings itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Daldelia.MyUtility;
using Daldelia.Types;

namespace Daldelia.WPF
{
    public partial class BatchLanguages : UserControl
    {
        /// <summary>
        /// Set after the first Loaded run, even if setup throws, so later Loaded events skip setup
        /// and programmatic checkbox changes during setup raise no SettingsChanged.
        /// </summary>
        private bool _initialized;

        public BatchLanguages()
        {
            InitializeComponent();

            Globals.Instance.Events.UserSubtitleLanguagesChanged += Events_UserSubtitleLanguagesChanged;
            Loaded += BatchLanguages_Loaded;
        }

        internal event EventHandler SettingsChanged;
        protected void OnSettingsChanged()
        {
            if (SettingsChanged != null)
                SettingsChanged(this, null);
        }


        void Events_UserSubtitleLanguagesChanged(object sender, EventArgs e)
        {
            BindLanguages();
        }

        void BatchLanguages_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            try
            {
                BindLanguages();

                // Handlers are attached before IsChecked is assigned so that gLangOrder gets
                // enabled or disabled from the stored setting; the handler only runs if the
                // assigned value differs from the current one.
                cbAutoLanguage.Checked += cbAutoLanguage_Checked;
                cbAutoLanguage.Unchecked += cbAutoLanguage_Checked;
                cbAutoLanguage.IsChecked = SettingsProvider.Properties.AutoSubtitleLanguagePriority;

                // Assigned before subscribing, so loading the stored value raises nothing.
                cbLinkPriority.IsChecked = SettingsProvider.Properties.LinkedSubtitlesBeforeLanguagePriority;
                cbLinkPriority.Checked += cbLinkPriority_Checked;
                cbLinkPriority.Unchecked += cbLinkPriority_Checked; 
            }
            finally
            {
                _initialized = true;
            }
        }

        void cbLinkPriority_Checked(object sender, RoutedEventArgs e)
        {
            OnSettingsChanged();
        }


        private void BindLanguages()
        {
            try
            {
                lbLanguages.BeginInit();
                // Cleared first, so a null LanguagePriority leaves an empty list and
                // GetLangugePriorites then returns null.
                lbLanguages.ItemsSource = null;

                var userLanguages = SettingsProvider.Properties.LanguagePriority;

                if (userLanguages != null)
                {
                    var items = new ObservableCollection<MyListBoxItem>();
                    foreach (var l in userLanguages)
                    {
                        // Name is the translated display text, and Tag keeps the language value
                        // that GetLangugePriorites returns.
                        items.Add(new MyListBoxItem
                                      {
                                          Name = Globals.Instance.TranslationManager.GetText(l),
                                          Tag = l
                                      });
                    }
                    lbLanguages.ItemsSource = items;
                }
            }
            finally
            {
                lbLanguages.EndInit();
            }
        }

        private void lbLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selIndex = lbLanguages.SelectedIndex;
            // With 3 items, index 0 enables only Down, index 2 enables only Up, and -1 (no
            // selection) disables both.
            btnMoveUp.IsEnabled = selIndex > 0;
            btnMoveDown.IsEnabled = selIndex >= 0 && selIndex < lbLanguages.Items.Count - 1;
        }

        private void btnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var items = lbLanguages.ItemsSource as ObservableCollection<MyListBoxItem>;
            if (items == null) return;
            int idx = lbLanguages.SelectedIndex;
            int newIdx = idx - 1;
            // Covers index 0, which gives -1, and no selection, which gives -2.
            if (newIdx < 0) return;

            var removedItem = items[idx];
            items.RemoveAt(idx);
            items.Insert(newIdx, removedItem);
            // Moves the selection to the moved item, which raises SelectionChanged and refreshes
            // the button states.
            lbLanguages.SelectedIndex = newIdx;

            OnSettingsChanged();
        }

        /// <summary>
        /// Returns languages in the order currently shown, which reflects any unsaved moves.
        /// </summary>
        internal SubtitleLanguage[] GetLangugePriorites()
        {
            var list = new List<SubtitleLanguage>();

            var items = lbLanguages.ItemsSource as ObservableCollection<MyListBoxItem>;
            if (items == null) return null;
            foreach (MyListBoxItem item in items)
            {
                list.Add(item.Tag);
            }

            return list.ToArray();
            
        }

        internal bool IsAutoSubtitleLanguagePriority
        {
            // A null (indeterminate) state counts as checked.
            get { return cbAutoLanguage.IsChecked != false; }
        }
     
        internal bool IsLinkBeforeLanguage
        {
            get { return cbLinkPriority.IsChecked != false; }
        }

        private void btnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var items = lbLanguages.ItemsSource as ObservableCollection<MyListBoxItem>;
            if (items == null) return;
            int idx = lbLanguages.SelectedIndex;
            int newIdx = idx + 1;
            // At the last index, for example 2 of 3 items, newIdx 3 equals Count and nothing
            // moves.
            if (newIdx >= items.Count) return;

            var removedItem = items[idx];
            items.RemoveAt(idx);
            items.Insert(newIdx, removedItem);
            lbLanguages.SelectedIndex = newIdx;

            OnSettingsChanged();
        }

        private void cbAutoLanguage_Checked(object sender, RoutedEventArgs e)
        {
            // During first-load setup _initialized is still false, so only the enabling below
            // happens.
            if (_initialized) OnSettingsChanged();

            // The manual order list is usable only when auto priority is explicitly unchecked.
            gLangOrder.IsEnabled = cbAutoLanguage.IsChecked != true;
        }

        private void btnChangeLanguages_Click(object sender, RoutedEventArgs e)
        {
            var c = new DialogFilter
                        {
                            Title = "change your subtitle languages",
                            OnOkClick = () =>
                                            {
                                            }
                        };
            // The list is not rebuilt here; it rebuilds when UserSubtitleLanguagesChanged fires.
            Globals.InlineWindowTemplate.ShowControl(c);
        }

        private class MyListBoxItem
        {
            public string Name { get; set; }
            public SubtitleLanguage Tag { get; set; }
        }
    }
}
