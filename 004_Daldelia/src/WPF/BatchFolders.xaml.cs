/*
 * Keeps the batch folder list in SettingsProvider.Properties.BatchFolders and shows it in
 * lbFolders. Adding a folder, by button or drag and drop, and removing folders both rewrite and
 * save the settings array and then call BindFoldersAsync. That method checks which folders exist
 * on a thread-pool thread, then rebuilds the list box on the dispatcher. The shared _bindVersion
 * counter lets a worker drop its result when a newer rebind was requested after it started. The
 * Remove button's enabled state follows the list box selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Daldelia.MyTypes;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for BatchFolders.xaml
    /// </summary>
    public partial class BatchFolders : UserControl, IDisposable
    {
        /// <summary>
        /// Guards against repeated Loaded events, so the first bind runs only once per instance.
        /// </summary>
        private bool _initialized;
        private bool _isDisposed;
        /// <summary>
        /// Bumped once per rebind request and read by worker threads, so it is accessed only
        /// through Interlocked and Volatile.
        /// </summary>
        private int _bindVersion;

        public BatchFolders()
        {
            InitializeComponent();
            Loaded += BatchFolders_Loaded;
        }


        private void BatchFolders_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized == false)
            {
                _initialized = true;

                BindFoldersAsync();
            }
        }

        private void BindFoldersAsync()
        {
            // The counter is incremented before the work is queued, so a worker already running
            // sees a different value when it reaches the dispatcher and discards its now outdated
            // list.
            Interlocked.Increment(ref _bindVersion);
            ThreadPool.QueueUserWorkItem(o =>
            {
                BindFoldersSync();
            });
        }

        /// <summary>
        /// Folder entry of list of Batch folders
        /// </summary>
        private class FolderEntry
        {
            public string Path { get; set; }
            public bool Exists { get; set; }
        }

        private void BindFoldersSync()
        {
            // The version is read before the settings. Any add or remove that saves new settings
            // after this point also bumps the counter, which marks this result as stale.
            int version = Volatile.Read(ref _bindVersion);
            string[] str = SettingsProvider.Properties.BatchFolders;

            List<FolderEntry> lstFolders = new List<FolderEntry>();

            // look which folders are available
            if (str != null)
            {
                foreach (string strPath in str)
                {
                    // Existence checks run here, off the UI thread. A missing folder is still
                    // listed so it can be shown and removed.
                    if (Directory.Exists(strPath))
                    {
                        lstFolders.Add(new FolderEntry { Path = strPath, Exists = true });
                    }
                    else
                    {
                        // add unavailable path to list
                        lstFolders.Add(new FolderEntry { Path = strPath, Exists = false });
                    }
                }
            }

            // Invoke blocks this worker until the UI update has run. The version comparison
            // happens on the UI thread, where every rebind request is also made.
            Dispatcher.Invoke(() =>
            {
                // Only the most recently requested rebind may update the list box.
                if (version == Volatile.Read(ref _bindVersion)) BindFoldersUi(lstFolders);
            });
        }

        private void BindFoldersUi(List<FolderEntry> lstFolders)
        {
            // The list is cleared first. A null or empty result becomes a single disabled
            // placeholder item, which has no Tag and so is skipped by the remove handler.
            lbFolders.Items.Clear();

            if (lstFolders == null || lstFolders.Count == 0)
            {
                lbFolders.Items.Add(new ListFolderItem { IsEnabled = false, Content = "(please add at least one folder)" });
            }
            else
            {
                try
                {
                    // BeginInit and EndInit batch the item additions. The finally block keeps
                    // EndInit paired even if FindResource or an Add throws.
                    lbFolders.BeginInit();

                    foreach (var folder in lstFolders)
                    {
                        // Unavailable folders stay enabled so they can still be selected and
                        // removed. In both cases Tag carries the raw stored path that
                        // btnFolderRemove_Click matches against.
                        if (folder.Exists)
                        {
                            // available path
                            lbFolders.Items.Add(new ListFolderItem
                            {
                                IsEnabled = true,
                                Content = folder.Path,
                                Tag = folder.Path,
                                ToolTip = folder.Path
                            });
                        }
                        else 
                        {
                            // add unavailable path
                            lbFolders.Items.Add(new ListFolderItem
                            {
                                IsEnabled = true,
                                Content = String.Format("not available: {0}", folder.Path),
                                Status = ListFolderItem.FolderStatus.FolderNotAvailable,
                                Tag = folder.Path,
                                ToolTip = folder.Path,
                                Style = lbFolders.FindResource("FolderNotAvailable") as Style
                            });
                        }
                    }
                }
                finally
                {
                    lbFolders.EndInit();
                }
            }

            // sync state
            ListFolderItem foldSel = lbFolders.SelectedItem as ListFolderItem;
            // After Items.Clear the previous selection is gone, so the button reflects whatever is
            // selected after the rebuild.
            btnFolderRemove.IsEnabled = (foldSel != null);
        }


        private void btnFolderAdd_Click(object sender, RoutedEventArgs e)
        {
            WpfUtility.CreateFolderSelectDialog(selectedFolder =>
            {
                TryAddFolder(selectedFolder);
            });
        }

        private void TryAddFolder(string newDir)
        {
            // Blank or whitespace input is ignored and nothing is saved.
            if (String.IsNullOrWhiteSpace(newDir)) return;

            var lstFolders = new List<string>();

            string[] str = SettingsProvider.Properties.BatchFolders;
            if (str != null)
            {
                lstFolders.AddRange(str);
            }

            // check, if item already exists
            if (!lstFolders.Where(i => String.Compare(i, newDir, true) == 0).Any())
            {
                // add new item
                lstFolders.Add(newDir);
            }

            // The settings are saved and the list rebound even when the duplicate check found the
            // folder already present, for example when adding "c:\data" while "C:\Data" is stored.
            SettingsProvider.Properties.BatchFolders = lstFolders.ToArray();
            SettingsProvider.SaveLocalAsync();


            BindFoldersAsync();
        }

        private void btnFolderRemove_Click(object sender, RoutedEventArgs e)
        {
            IList foldersSel = lbFolders.SelectedItems;

            if (foldersSel == null || foldersSel.Count == 0) return;

            // Used as a set of lower-invariant paths. Selecting "D:\Photos" therefore removes a
            // stored "d:\photos" as well, and selecting the same path twice adds it only once.
            var hashSelected = new Dictionary<string, bool>();
            foreach (object itemSel in foldersSel)
            {
                ListFolderItem lfi = itemSel as ListFolderItem;
                if (lfi == null) continue;

                string path = lfi.Tag as string;
                if (!String.IsNullOrWhiteSpace(path))
                {
                    path = path.ToLowerInvariant();

                    if (!hashSelected.ContainsKey(path))
                    {
                        hashSelected.Add(path, true);
                    }
                }
            }

            var lstFoldersTo = new List<string>();

            // The kept list comes from the stored settings, not from the list box, so a folder
            // added while a rebind is still pending is kept; blank entries are left out.
            string[] str = SettingsProvider.Properties.BatchFolders ?? new string[0];
            for (int i = 0; i < str.Length; i++)
            {
                string path = str[i];
                if (!String.IsNullOrWhiteSpace(path))
                {
                    // Stored entries are lowered the same way before lookup, so the match ignores
                    // case on both sides.
                    if (!hashSelected.ContainsKey(path.ToLowerInvariant()))
                    {
                        lstFoldersTo.Add(path);
                    }
                }
            }

            SettingsProvider.Properties.BatchFolders = lstFoldersTo.ToArray();
            SettingsProvider.SaveLocalAsync();

            BindFoldersAsync();
        }

        private void lstFolders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListFolderItem lfiSelected = lbFolders.SelectedItem as ListFolderItem;

            btnFolderRemove.IsEnabled = (lfiSelected != null);
        }

        private void grid_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // FileDrop data is an array of dropped paths. Only existing directories or paths
                // NetUtil accepts as network paths are added. Each one goes through TryAddFolder
                // separately, so each triggers its own save and rebind, and the version counter
                // leaves only the last rebind on screen. Any exception ends the loop without a
                // message.
                var array = (Array)e.Data.GetData(DataFormats.FileDrop);
                if (array != null)
                {
                    int iLength = array.GetLength(0);

                    for (int i = 0; i < iLength; i++)
                    {
                        string dirTemp = array.GetValue(i).ToString();

                        if (NetUtil.IsNetworkFilePath(dirTemp) || Directory.Exists(dirTemp))
                        {
                            TryAddFolder(dirTemp);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void lnkFileExplorer_Click(object sender, RoutedEventArgs e)
        {
            // Starts Explorer with no argument, so it opens at its default location.
            Process.Start("explorer.exe");
        }

        public void Dispose()
        {
            // Repeated calls do nothing. Disposing only unhooks the Loaded handler.
            if (_isDisposed) return;
            
            _isDisposed = true;

            Loaded -= BatchFolders_Loaded;
        }
    }
}
