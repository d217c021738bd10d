/*
 * Shows the monitored folders stored in the settings in a list box and lets the user add folders
 * by dialog or drag and drop, or remove selected ones. Each binding runs on a thread-pool thread.
 * There the stored paths are checked with Directory.Exists under a lock, and the results are then
 * handed to the UI thread through the dispatcher. Every add or remove rewrites the settings, saves
 * them locally, rebinds the list and reinitialises MonitoredFolderAgent. Binding on Loaded happens
 * only the first time the control loads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using Daldelia.MyUtility;
using Daldelia.MyTypes;
using System.Windows.Shell;
using System.Diagnostics;
using Style = System.Windows.Style;

namespace Daldelia.WPF
{
    public partial class BatchMonitoredFolders : UserControl, IDisposable
    {
        #region Fields

        /// <summary>
        /// Prevents a second bind when the control is loaded again, for example after being removed
        /// and re-added to the visual tree.
        /// </summary>
        private bool _initialized;

        private bool _isDisposed;

        /// <summary>
        /// Serialises background binds. Dispatcher.Invoke waits for the UI update, so one bind
        /// finishes filling the list before the next one reads the settings.
        /// </summary>
        private readonly object _bindLock = new object();

        #endregion

        #region Constructors

        public BatchMonitoredFolders()
        {
            InitializeComponent();
            Loaded += BatchFolders_Loaded;
        }

        #endregion

        #region Event Handlers

        void BatchFolders_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;

            _initialized = true;

            BindFoldersAsync();
        }

        #endregion

        #region Internal functions

        private void BindFoldersAsync()
        {
            // Directory.Exists can take time on unreachable paths, and here it runs away from the
            // UI thread.
            ThreadPool.QueueUserWorkItem(o => BindFoldersSync());
        }

        private void BindFoldersSync()
        {
            lock (_bindLock)
            {
            string[] settingFolders = SettingsProvider.Properties.BatchMonitoredFolders;

            List<FolderEntry> lstFolders = new List<FolderEntry>();

            if (null != settingFolders)
            {
                foreach (var folder in settingFolders)
                {
                    if (Directory.Exists(folder))
                    {
                        // Each stored path is kept whether or not it exists; the flag only chooses
                        // how it is displayed.
                        lstFolders.Add(new FolderEntry {Path = folder, Exists = true});
                    }
                    else
                    {
                        lstFolders.Add(new FolderEntry { Path = folder, Exists = false });
                    }
                }
            }

            // Runs the list update synchronously on the UI thread while the lock is still held.
            Dispatcher.Invoke(() => BindFoldersUi(lstFolders));
            }
        }

        private void BindFoldersUi(List<FolderEntry> lstFolders)
        {
            lbFolders.Items.Clear();

            if (null == lstFolders || 0 == lstFolders.Count)
            {
                // The placeholder has no Tag, so the remove handler skips it even if it is
                // selected.
                lbFolders.Items.Add(new ListFolderItem { IsEnabled = false, Content = "(please add at least one folder)" });
            }
            else
            {
                try
                {
                    lbFolders.BeginInit();

                    foreach (var folder in lstFolders)
                    {
                        if (folder.Exists)
                        {
                            lbFolders.Items.Add(new ListFolderItem {IsEnabled = true, Content = folder.Path, Tag = folder.Path, ToolTip = folder.Path});
                        }
                        else
                        {
                            // Tag always holds the raw stored path, and the remove handler matches
                            // on it, not on the displayed "not available:" text.
                            lbFolders.Items.Add(new ListFolderItem { IsEnabled = true, Content = string.Format("not available: {0}", folder.Path), Status = ListFolderItem.FolderStatus.FolderNotAvailable, Tag = folder.Path, ToolTip = folder.Path, Style = lbFolders.FindResource("FolderNotAvailable") as Style });
                        }
                    }
                }
                finally
                {
                    lbFolders.EndInit();
                }
            }

            ListFolderItem selectedFolder = lbFolders.SelectedItem as ListFolderItem;
            // Clearing the items drops the selection, so after every rebind the remove button is
            // disabled until the user selects again.
            btnFolderRemove.IsEnabled = null != selectedFolder;
        }

        #endregion

        #region UI Event Handlers

        private void btnFolderAdd_Click(object sender, RoutedEventArgs e)
        {
            WpfUtility.CreateFolderSelectDialog(selectedFolder => TryAddFolder(selectedFolder));
        }

        /// <summary>
        /// Duplicates are compared case-insensitively. If "C:\Media" is stored, adding "c:\media"
        /// leaves the list unchanged, but the settings are still saved, the list is rebound and the
        /// agent is reinitialised.
        /// </summary>
        private void TryAddFolder(string newDir)
        {
            if (string.IsNullOrWhiteSpace(newDir)) return;

            List<string> lstFolders = new List<string>();
            var settingsDirs = SettingsProvider.Properties.BatchMonitoredFolders;

            if (null != settingsDirs)
            {
                lstFolders.AddRange(settingsDirs);
            }

            bool alreadyExisting = lstFolders.Where(i => string.Compare(i, newDir, true) == 0).Any();
            if (!alreadyExisting)
            {
                lstFolders.Add(newDir);
            }

            SettingsProvider.Properties.BatchMonitoredFolders = lstFolders.ToArray();
            SettingsProvider.SaveLocalAsync();

            BindFoldersAsync();

            // Reinitialised after the settings change, so the agent's next setup sees the new
            // folder list.
            MonitoredFolderAgent.Initialize();
        }

        private void btnFolderRemove_Click(object sender, RoutedEventArgs e)
        {
            var selFoldersRaw = lbFolders.SelectedItems;
            if (null == selFoldersRaw || 0 == selFoldersRaw.Count) return;

            // Used as a set of lower-cased tags. Selecting the same path twice, or two spellings
            // that differ only in case, adds one key.
            Dictionary<string, bool> dicRemoveDirs = new Dictionary<string, bool>();
            foreach (var rawItem in selFoldersRaw)
            {
                ListFolderItem folder = rawItem as ListFolderItem;
                if (null == folder) continue;

                string tag = folder.Tag as string;
                if (string.IsNullOrWhiteSpace(tag)) continue;

                tag = tag.ToLowerInvariant();
                if (dicRemoveDirs.ContainsKey(tag)) continue;

                dicRemoveDirs.Add(tag, true);
            }

            // The new list is rebuilt from the stored settings, keeping their order; blank
            // entries are dropped.
            List<string> newFolders = new List<string>();
            var settingsDirs = SettingsProvider.Properties.BatchMonitoredFolders ?? new string[0];
            for (int i = 0; i < settingsDirs.Length; i++)
            {
                string path = settingsDirs[i];
                if (string.IsNullOrWhiteSpace(path)) continue;

                string tag = path.ToLowerInvariant();
                // Matching is case-insensitive, so removing "C:\Media" also drops a stored
                // "c:\MEDIA".
                if (dicRemoveDirs.ContainsKey(tag)) continue;

                newFolders.Add(path);
            }

            SettingsProvider.Properties.BatchMonitoredFolders = newFolders.ToArray();
            SettingsProvider.SaveLocalAsync();

            BindFoldersAsync();

            MonitoredFolderAgent.Initialize();
        }

        private void lstFolders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListFolderItem selectedFolder = lbFolders.SelectedItem as ListFolderItem;
            btnFolderRemove.IsEnabled = null != selectedFolder;
        }

        private void grid_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // FileDrop data is an array of dropped paths. Only directories or network paths
                // are added; plain files are ignored.
                var dragData = (Array)e.Data.GetData(DataFormats.FileDrop);
                if (null != dragData)
                {
                    int iCount = dragData.GetLength(0);
                    for (int i = 0; i < iCount; i++)
                    {
                        string path = dragData.GetValue(i).ToString();
                        if (NetUtil.IsNetworkFilePath(path) || Directory.Exists(path))
                        {
                            // Each accepted path runs a separate save, rebind and agent
                            // reinitialisation. Any exception while reading the drop data ends the
                            // loop silently.
                            TryAddFolder(path);
                        }
                    }
                }
            }
            catch
            {
                // an error occured
            }
        }

        private void lnkFileExplorer_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe");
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

            // Only the Loaded handler is detached, because this control subscribes to no app-wide
            // events.
            Loaded -= BatchFolders_Loaded;
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// Carries the result of the existence check from the worker thread to the UI update.
        /// </summary>
        private class FolderEntry
        {
            public string Path { get; set; }
            public bool Exists { get; set; }
        }

        #endregion
    }
}
