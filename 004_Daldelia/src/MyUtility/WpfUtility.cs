/*
 * Static helpers that move reads and writes of WPF element properties onto each element's
 * dispatcher thread, so background code can touch controls. It also holds file, save and folder
 * dialog factories and a recursive visual-tree search. Setters ignore a null element; some queue
 * the change with BeginInvoke and return at once, others block with Invoke until the UI thread has
 * applied it. The video dialog pair shares SettingsProvider.Properties.DefaulVideoSelectDir:
 * CreateVideoSelectDialog reads it as the start folder, and CreateVideoSelectDialogOkHandler
 * records the chosen file's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Daldelia.MyUtility
{
    internal static class WpfUtility
    {
        #region Fields

        #endregion

        #region Constructors

        #endregion
    
        #region Methods

        /// <summary>
        /// Extension form of SetVisibilityAsync: the change is queued on the element's dispatcher
        /// and the method returns before it is applied.
        /// </summary>
        internal static void SetVisibility(this UIElement el, Visibility visibility)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.BeginInvoke(new Action(() =>
            {
                el.Visibility = visibility;
            }));
        }

        internal static void SetVisibilityAsync(UIElement el, Visibility visibility)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.BeginInvoke(new Action(() =>
            {
                el.Visibility = visibility;
            }));
        }

        internal static void SetFocusAsync(UIElement el)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.BeginInvoke(new Action(() =>
            {
                el.Focus();
            }));
        }

        internal static void SetIsEnabled(UIElement el, Boolean isEnabled)
        {
            if (el == null)
            {
                return;
            }

            // Invoke blocks until the UI thread has applied the value; when called on the UI
            // thread itself it runs at once.
            el.Dispatcher.Invoke(() =>
            {
                el.IsEnabled = isEnabled;
            });
        }

        internal static void SetText(this ContentControl el, string text)
        {
            if (el == null)
            {
                return;
            }

            // Sets Content to the string, so any previous content of the control is replaced.
            el.Dispatcher.Invoke(() =>
            {
                el.Content = text;
            });
        }

        internal static void SetOpacity(UIElement el, double opacity)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.BeginInvoke(new Action(() =>
            {
                el.Opacity = opacity;
            }));
        }

        internal static void SetTooltip(FrameworkElement el, string text)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.BeginInvoke(new Action(() =>
            {
                el.ToolTip = text;
            }));
        }

        internal static void SetText(TextBox el, string text, Boolean wait = false)
        {
            if (el == null)
            {
                return;
            }

            // Both branches block until the text is set: with wait the change is queued with
            // BeginInvoke and the returned operation is waited on, and the other path uses Invoke
            // directly.
            if (wait)
            {
                el.Dispatcher.BeginInvoke(new Action(() =>
                {
                    el.Text = text;
                })).Wait();
            }
            else
            {
                el.Dispatcher.Invoke(() =>
                {
                    el.Text = text;
                });
            }
        }

        internal static void SetText(TextBlock el, string text)
        {
            if (el == null)
            {
                return;
            }

            // Dispatcher.Invoke throws TaskCanceledException when the queued call is aborted, such
            // as when the dispatcher shuts down; that case is ignored.
            try
            {
                el.Dispatcher.Invoke(() =>
                {
                    el.Text = text;
                });
            }
            catch (TaskCanceledException)
            {
            }
        }

        internal static void SetTextAsync(TextBlock el, string text)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.BeginInvoke(new Action(() =>
            {
                el.Text = text;
            }));
        }

        internal static void SetPassword(PasswordBox el, string text)
        {
            if (el == null)
            {
                return;
            }

            el.Dispatcher.Invoke(() =>
            {
                el.Password = text;
            });
        }

        internal static string GetText(TextBox el)
        {
            string res = null;
            // Unlike the setters there is no null check, so the element must not be null; the
            // value is read on the UI thread into a captured local and returned after Invoke
            // finishes.
            el.Dispatcher.Invoke(() =>
            {
                res = el.Text;
            });

            return res;
        }

        internal static string GetText(PasswordBox el)
        {
            string res = null;
            el.Dispatcher.Invoke(() =>
            {
                res = el.Password;
            });

            return res;
        }

        internal static void CreateVideoSelectDialogOkHandler(string selectedFile)
        {
            // Remembers the folder of a chosen video for the next dialog, so D:\Movies\a.mkv
            // stores D:\Movies. A missing file, missing directory or any exception leaves the
            // setting unchanged.
            try
            {
                if (!File.Exists(selectedFile))
                {
                    return;
                }

                var fi = new FileInfo(selectedFile);
                if (fi.Directory == null)
                {
                    return;
                }

                string path = fi.Directory.FullName;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                SettingsProvider.Properties.DefaulVideoSelectDir = path;
            }
            catch 
            {
            }
        }

        internal static OpenFileDialog CreateVideoSelectDialog()
        {
            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.DefaultExt = ".avi";
            openDlg.Filter = Globals.DialogVideoExtensionFilter;

            string dir = SettingsProvider.Properties.DefaulVideoSelectDir;
            // A stored folder that no longer exists is cleared in the settings, not just skipped.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                dir = string.Empty;
                SettingsProvider.Properties.DefaulVideoSelectDir = dir;
            }

            if (string.IsNullOrWhiteSpace(dir))
            {
                try
                {
                    // With no stored folder the dialog opens at the system drive root, so
                    // C:\Windows\system32 gives C:\.
                    dir = Path.GetPathRoot(Environment.SystemDirectory);
                }
                catch
                {
                    dir = string.Empty;
                }
            }
            
            openDlg.InitialDirectory = dir;

            openDlg.CheckPathExists = true;
            openDlg.CheckFileExists = true;

            return openDlg;
        }

        internal static OpenFileDialog CreateSelectDialog()
        {
            OpenFileDialog openDlg = new OpenFileDialog();
            return openDlg;
        }

        internal static SaveFileDialog CreateSaveFileDialog()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            return dlg;
        }


        internal static void CreateFolderSelectDialog(Action<string> selectedFolderHandler)
        {
            // The Vista-style folder picker needs platform support; without it the Windows Forms
            // folder browser is used instead. In both cases the handler runs only on OK, and only
            // if it is not null.
            if (!CommonFileDialog.IsPlatformSupported)
            {
                using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                        selectedFolderHandler != null)
                    {
                        selectedFolderHandler(dlg.SelectedPath);
                    }
                }

                return;
            }

            using (CommonOpenFileDialog dlg = new CommonOpenFileDialog())
            {
                dlg.IsFolderPicker = true;
                dlg.Multiselect = false;

                if (dlg.ShowDialog() == CommonFileDialogResult.Ok &&
                    selectedFolderHandler != null)
                {
                    selectedFolderHandler(dlg.FileName);
                }
            }
        }

        internal static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Depth-first walk of the visual tree: each matching child is yielded before its
            // descendants, children of other types are still searched, and a null root yields
            // nothing. Each result passes through one nested iterator per level above it.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);

                    if (child != null && child is T)
                    {
                        yield return (T) child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        #endregion
    }
}
