/*
 * Builds the subtitle-provider plugin settings page: every discovered plugin is listed with an
 * enable checkbox, a home-page link and its info, the user can reorder the list, and a timeout is
 * edited in seconds. Content is loaded on first display, and the _initialized flag keeps checkbox,
 * selection and text events raised during that load from being reported as user edits.
 * SaveSettings writes the list order and checked states back as one "Name=1;" / "Name=0;" string,
 * stores the timeout in milliseconds, and raises the global plugins-changed event while this
 * page's own handler is detached. When another part of the program raises that event, the page
 * rebuilds only the plugin list.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Navigation;
using Daldelia.MyUtility;
using Daldelia.Plugins.SubtitleProvider;
using System.Linq;
using System.Windows.Shell;
using Daldelia.MyTypes;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for SettingPlugins.xaml
    /// </summary>
    public partial class SettingPlugins : BaseSettings
    {
        /// <summary>
        /// One row of the plugin list; Value holds the plugin type's name that goes into the saved
        /// order string, while Name is the provider's short display name.
        /// </summary>
        private class PluginItem
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string Link { get; set; }
            public string DisplayLink { get; set; }
            public bool IsChecked { get; set; }
            public string Info { get; set; }
        }

        /// <summary>
        /// Set once the first display finishes, even if loading throws; until then change handlers
        /// do not mark the page as edited.
        /// </summary>
        private bool _initialized;

        public SettingPlugins()
        {
            InitializeComponent();
            // With this subscription, plugin refreshes requested elsewhere rebuild this page;
            // SaveSettings removes it for the duration of its own raise.
            Globals.Instance.Events.PluginsChanged += Events_PluginsChanged;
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
                // Because this runs in finally, a failed load still marks the page initialized, so
                // later displays do not call InitContent again.
                _initialized = true;
            }
        }

        /// <summary>
        /// Init Content
        /// </summary>
        private void InitContent(bool initOnlyPlugins = false)
        {
            // Both lists are read from the plugin directory using the saved order string; the
            // second is the enabled subset used to pre-check the boxes.
            var availablePlugins = PluginManager.GetAllPlugins(SettingsProvider.Properties.PluginDir, SettingsProvider.Properties.Plugins_SubtitleProviderOrder);
            var selectedPlugins = PluginManager.GetPlugins(SettingsProvider.Properties.PluginDir, SettingsProvider.Properties.Plugins_SubtitleProviderOrder);

            // Maps each available type to its enabled state; selected types that are not among the
            // available ones are ignored.
            var pluginLookup = new Dictionary<Type, bool>();

            foreach (var plg in availablePlugins)
            {
                pluginLookup.Add(plg, false);
            }

            if (selectedPlugins != null)
            {
                foreach (var sp in selectedPlugins)
                {
                    if (pluginLookup.ContainsKey(sp))
                    {
                        pluginLookup[sp] = true;
                    }
                }
            }

            var pluginList = new List<PluginItem>();

            foreach (var plugin in availablePlugins)
            {
                ISubtitleProvider p;

                try
                {
                    // Each plugin is instantiated only to read its display data; types that fail
                    // to construct or do not implement ISubtitleProvider are left out of the list,
                    // and so also out of the saved string.
                    p = plugin.Assembly.CreateInstance(plugin.FullName) as ISubtitleProvider;
                }
                catch (Exception)
                {
                    continue;
                }

                if (p == null)
                {
                    continue;
                }

                // The home page is the Tag of the first action whose Id is "VisitHomePage", taken
                // as a string; with no such action Link stays null and no link is shown.
                var hpActions = p.GetActions("VisitHomePage");
                string plugH3Home = null;

                if (hpActions != null)
                {
                    foreach (var a in hpActions)
                    {
                        if (a.Id == "VisitHomePage")
                        {
                            plugH3Home = a.Tag as string;
                            break;
                        }
                    }
                }

                pluginList.Add(new PluginItem()
                {
                    Name = p.ShortName,
                    Value = plugin.Name,
                    Link = plugH3Home,
                    DisplayLink = plugH3Home != null ? plugH3Home.Replace("http://", String.Empty).Trim(' ', '/') : null,
                    Info = p.Info,
                    IsChecked = pluginLookup.ContainsKey(plugin) && pluginLookup[plugin],
                });
            }

            // A fresh ObservableCollection is used because the move buttons reorder it in place,
            // and that order is what SaveSettings writes.
            lstPlugins.ItemsSource = new ObservableCollection<PluginItem>(pluginList);

            if (lstPlugins.Items.Count > 0)
            {
                lstPlugins.SelectedIndex = 0;
            }

            if (!initOnlyPlugins)
            {
                // Stored in milliseconds, shown in whole seconds by integer division: 15000 shows
                // as "15", 2500 as "2".
                tbPluginTimeout.Text = (SettingsProvider.Properties.PluginTimeout / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Attached only on the full load, after the initial text is set, so that
                // assignment is not counted as an edit and plugin-only reloads do not attach the
                // handler again.
                tbPluginTimeout.TextChanged += tbPluginTimeout_TextChanged;
            }
        }

        /// <summary>
        /// Marks the page changed and selects the row that holds the clicked checkbox, so the move
        /// buttons act on that plugin.
        /// </summary>
        private void cbPluginChanged(object sender, RoutedEventArgs e)
        {
            if (!this._initialized)
            {
                return;
            }

            OnSettingsChangedByUser();

            var lvItem = VisualUpwardSearch<ListBoxItem>(sender as DependencyObject) as ListBoxItem;

            if (lvItem != null)
            {
                lvItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Walks visual parents until one has exactly type T (subclasses do not match); returns
        /// null if the root is passed.
        /// </summary>
        private static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            var targetType = typeof(T);

            while (source != null && source.GetType() != targetType)
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source;
        }

        public override bool SaveSettings(bool quietMode, out string error)
        {
            error = null;

            var entered = 0;

            // Rejects blank, non-integer and negative input; zero is accepted.
            if (string.IsNullOrWhiteSpace((tbPluginTimeout.Text)) || !int.TryParse(tbPluginTimeout.Text, out entered) || entered < 0)
            {
                error = "please enter valid positive number";
                return false;
            }

            var s = new System.Text.StringBuilder();
            var enabledPlug = 0;

            // Items are read in current display order; plugins A checked and B unchecked give
            // "A=1;B=0;".
            foreach (var p in lstPlugins.Items)
            {
                var pi = p as PluginItem;

                if (pi.IsChecked)
                {
                    s.AppendFormat("{0}=1;", pi.Value);
                    enabledPlug++;
                }
                else
                {
                    s.AppendFormat("{0}=0;", pi.Value);
                }
            }

            SettingsProvider.Properties.PluginTimeout = entered * 1000;
            SettingsProvider.Properties.Plugins_SubtitleProviderOrder = s.ToString();

            try
            {
                // Detached while raising so this page does not rebuild its list from what it just
                // saved; finally restores the subscription even if a listener throws.
                Globals.Instance.Events.PluginsChanged -= Events_PluginsChanged;
                Globals.Instance.Events.OnPluginsChanged();
            }
            finally
            {
                Globals.Instance.Events.PluginsChanged += Events_PluginsChanged;
            }

            return true;
        }

        private void lnkPlugin(object sender, RequestNavigateEventArgs e)
        {
            var l = sender as Hyperlink;

            if (l == null)
            {
                return;
            }

            Browser.OpenUrl(l.NavigateUri.AbsoluteUri);
        }

        /// <summary>
        /// Swaps the selected row with the one above and keeps it selected; on the first row, or
        /// with no selection (index -1), nextInd is negative and nothing moves.
        /// </summary>
        private void btnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var items = lstPlugins.ItemsSource as ObservableCollection<PluginItem>;

            if (items == null)
            {
                return;
            }

            var currInd = lstPlugins.SelectedIndex;
            var nextInd = currInd - 1;

            if (nextInd < 0)
            {
                return;
            }

            var itemCurr = items[currInd];
            items.RemoveAt(currInd);
            items.Insert(nextInd, itemCurr);

            lstPlugins.SelectedIndex = nextInd;
        }

        private void btnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var items = lstPlugins.ItemsSource as ObservableCollection<PluginItem>;

            if (items == null)
            {
                return;
            }

            var currInd = lstPlugins.SelectedIndex;
            var nextInd = currInd + 1;

            // The last row cannot move down; lstPlugins_SelectionChanged also keeps this button
            // disabled when nothing is selected.
            if (nextInd >= items.Count)
            {
                return;
            }

            var itemCurr = items[currInd];
            items.RemoveAt(currInd);
            items.Insert(nextInd, itemCurr);

            lstPlugins.SelectedIndex = nextInd;
        }

        /// <summary>
        /// Reordering through RemoveAt and the SelectedIndex reset also raises this event, so a
        /// move counts as a user change.
        /// </summary>
        private void lstPlugins_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initialized)
            {
                OnSettingsChangedByUser();
            }

            var selIndex = lstPlugins.SelectedIndex;

            // Up is enabled only below the first row; down only for a selected row above the last.
            btnMoveUp.IsEnabled = selIndex > 0;
            btnMoveDown.IsEnabled = selIndex >= 0 && selIndex < lstPlugins.Items.Count - 1;
        }

        private void tbPluginTimeout_TextChanged(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }

            OnSettingsChangedByUser();
        }

        void Events_PluginsChanged(object sender, EventArgs e)
        {
            // Rebuilds the list from saved settings, so unsaved reordering and checkbox changes
            // are replaced; the timeout box is left as it is.
            InitContent(true);
        }

        private void btnPodnapisiNetClearCredentials_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
