using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using Daldelia.MyTypes;
using MyUtil   = Daldelia.MyUtility;

using Daldelia.MyUtility;
using MahApps.Metro.Controls;

namespace Daldelia.WPF
{
    /// <summary>
    /// Subtitle selector on publish wizard.
    /// </summary>
    public partial class PublishSubtitleSelector : UserControl
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public PublishSubtitleSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets/sets an open file dialog default folder.
        /// </summary>
        internal string OpenFileDialogDefaultFolder { get; set; }

        #region Open subtitle handler
        /// <summary>
        /// Open subtitle button click.
        /// </summary>
        /// <param name="sender">Source.</param>
        /// <param name="e">Event arguments.</param>
        private void btnOpenFirst_Click(object sender, RoutedEventArgs e)
        {
            var xDlg = MyUtil.WpfUtility.CreateSelectDialog();
            if (!string.IsNullOrWhiteSpace(OpenFileDialogDefaultFolder))
                xDlg.InitialDirectory = OpenFileDialogDefaultFolder;
            xDlg.Filter = "SUB file (*.sub), SRT file (*.srt), SAMI file (*.sami)|*.sub;*.srt;*.sami|All files (*.*)|*.*";
            if (xDlg.ShowDialog() == true)
            {
                var subtitle = xDlg.FileName;
                tbSubtitle.Text = subtitle;
                // The event fires after the text is set, so a handler that reads the selector
                // already sees the new path.
                MoveCaretToEnd(tbSubtitle);
                OnSubtitleSelected(subtitle);
                PrepareNextSubtitleTemplate(tbSubtitle);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Delegate type for subtitle selected event.
        /// </summary>
        /// <param name="sender">Source.</param>
        /// <param name="path">Subtitle path.</param>
        internal delegate void SubtitleSelectedHandler(object sender, string path);
        /// <summary>
        /// Event raised when a subtitle was selected (either by typing path manually or oppening the open file dialog).
        /// </summary>
        internal event SubtitleSelectedHandler SubtitleSelected;

        /// <summary>
        /// Raises the subtitle selected event.
        /// </summary>
        /// <param name="path">Path of the subtitle to raise the event with.</param>
        protected void OnSubtitleSelected(string path)
        {
            if (SubtitleSelected != null)
                SubtitleSelected(this, path);
        }
        #endregion
        #region Methods
        #region Process Management
        /// <summary>
        /// Adds a subtitle file.
        /// </summary>
        /// <param name="path">Path of subtitle file.</param>
        internal void AddSubtitle(string path)
        {
            tbSubtitle.Text = path;
            OnSubtitleSelected(path);
            MoveCaretToEnd(tbSubtitle);
            PrepareNextSubtitleTemplate(tbSubtitle);
        }


        /// <summary>
        /// Validates the subtitle selector.
        /// </summary>
        /// <returns>True for success.</returns>
        public bool Validate()
        {
            var subtitles = SelectedSubtitles;
            // With no path entered at all, the first field is marked invalid even though it is
            // empty.
            if (subtitles == null || subtitles.Length == 0)
            {
                Publish.FieldValidator(tbSubtitle, ctrl => false);
                return false;
            }

            bool result = true;
            foreach (UIElement child in container.Children)
            {
                var tb = child as TextBox;
                if (tb != null)
                {
                    int row = Grid.GetRow(tb);
                    // Removed rows keep their RowDefinition, so tagged rows are skipped to avoid
                    // validating a removed part.
                    if (container.RowDefinitions[row].Tag as string == "removed")
                        continue;

                    string cSubtitle = tb.Text;
                    // Blank fields, including the trailing template, are left out of validation;
                    // only non-empty paths must exist on disk.
                    if (!string.IsNullOrWhiteSpace(cSubtitle))
                        if (!Publish.FieldValidator(tb, c => File.Exists(cSubtitle)))
                            result = false;
                }
            }
            return result;
        }
        #endregion
        #endregion
        #region Properties
        /// <summary>
        /// Gets a list of subtitles.
        /// </summary>
        /// <remarks>
        /// Can be null or empty.
        /// </remarks>
        public string[] SelectedSubtitles
        {
            get
            {
                var selected = new List<string>();

                foreach (var child in container.Children)
                {
                    var tb = child as TextBox;
                    if (tb != null)
                    {
                        int row = Grid.GetRow(tb);
                        if (container.RowDefinitions[row].Tag as string == "removed")
                            continue;

                        var cSubtitle = tb.Text;
                        // Blank entries are dropped, so the result is empty rather than null when
                        // nothing is selected.
                        if (!string.IsNullOrWhiteSpace(cSubtitle))
                            selected.Add(cSubtitle);
                    }
                }
                return selected.ToArray();
            }
        }
        #endregion
        #region Multipart subtitle functions
        /// <summary>
        /// Makes sure the next subtitle template has been added (so the user can subscribe a next part).
        /// </summary>
        /// <param name="tbCurrentEntry">Current subtitle entry.</param>
        private void PrepareNextSubtitleTemplate(TextBox tbCurrentEntry)
        {
            // Each entry owns one grid row, so a row below this entry's row means the empty
            // template for the next part already exists; only the last entry adds a new one.
            if (Grid.GetRow(tbCurrentEntry) + 1 <= container.RowDefinitions.Count - 1) // already there
                return;

            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tbSubtitleNext = new TextBox
            {
                IsReadOnly = true,
                Style = this.container.FindResource("PublishField") as Style,
            };
            // Added rows are read-only, so their path can only come from the open dialog.
            TextBoxHelper.SetWatermark(tbSubtitleNext, "next subtitle (only for multipart subtitles)");

            container.Children.Add(tbSubtitleNext);
            // The new row is always the last one, so Count - 1 is its index; the remove button's
            // tag below stores that same index.
            Grid.SetRow(tbSubtitleNext, container.RowDefinitions.Count - 1);
            Grid.SetColumn(tbSubtitleNext, 0);

            var grd = new Grid { Style = this.container.FindResource("PublishButton") as Style, };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, };
            // The open handler finds its target text box through this tag, so the button and text
            // box stay paired even after other rows are removed.
            var btnOpen = new Button { Content = "open...", Tag = new object[] { tbSubtitleNext } };
            sp.Children.Add(btnOpen);
            btnOpen.Click += btnOpen_Click;

            // Tag layout is { "remove", rowIndex }; SetRemoveVisibility and btnRemove_Click both
            // depend on exactly two entries with the marker string first.
            var btnRemove = new Button { Content = "remove", Margin = new Thickness(10,0,0,0), Visibility = Visibility.Collapsed, Tag = new object[] { "remove", container.RowDefinitions.Count - 1 } };
            btnRemove.Click += btnRemove_Click;
            sp.Children.Add(btnRemove);

            grd.Children.Add(sp);
            container.Children.Add(grd);
            Grid.SetRow(grd, container.RowDefinitions.Count - 1);
            Grid.SetColumn(grd, 1);
            SetRemoveVisibility();
        }

        /// <summary>
        /// Open file dialog button clicked.
        /// </summary>
        /// <param name="sender">Sender (Button).</param>
        /// <param name="e">Event arguments.</param>
        void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
                return;
            var tag = btn.Tag as object[];
            if (tag == null || tag.Length == 0)
                return;
            var tb = tag[0] as TextBox;
            if (tb == null)
                return;

            var xDlg = MyUtil.WpfUtility.CreateSelectDialog();
            if (!string.IsNullOrWhiteSpace(OpenFileDialogDefaultFolder))
                xDlg.InitialDirectory = OpenFileDialogDefaultFolder;
            xDlg.Filter = "SUB file (*.sub), SRT file (*.srt), SAMI file (*.sami)|*.sub;*.srt;*.sami|All files (*.*)|*.*";

            if (xDlg.ShowDialog() == true)
            {
                string file = xDlg.FileName;
                tb.Text = file;
                // Unlike the first entry, picking a later part raises no SubtitleSelected event.
                MoveCaretToEnd(tb);
                PrepareNextSubtitleTemplate(tb);
            }
        }

        /// <summary>
        /// Removes a subtitle row.
        /// </summary>
        /// <param name="sender">Sender (Button).</param>
        /// <param name="e">Event arguments.</param>
        void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
                return;
            var tag = btn.Tag as object[];
            if (tag == null || tag.Length == 0)
                return;

            // Rows are never taken out of RowDefinitions here, only tagged, so the stored index
            // still points at the same row after earlier removals.
            int row = (int)tag[1];

            var removedElements = new System.Collections.Generic.List<UIElement>();
            // Both the text box and the button grid of the row share this row index, so both are
            // collected; removal is deferred because the collection cannot change while it is
            // being enumerated.
            foreach (UIElement child in container.Children)
                if (Grid.GetRow(child) == row)
                {
                    var child2 = child as Control;
                    if (child2 != null)
                        child2.Tag = "removed";

                    removedElements.Add(child);
                }
            foreach (var child in removedElements)
                container.Children.Remove(child);
            removedElements.Clear();

            // The row definition stays in place with this tag so the indices of later rows don't
            // shift; Validate and SelectedSubtitles skip rows carrying it.
            container.RowDefinitions[row].Tag = "removed";

            SetRemoveVisibility();
        }
        #endregion
        #region Utility
        /// <summary>
        /// Focuses the text box and moves its caret to the end of the text.
        /// </summary>
        /// <param name="tb">Text box.</param>
        private static void MoveCaretToEnd(TextBox tb)
        {
            tb.Focus();
            // The caret can only move when there is text; the text box still gets focus when
            // empty.
            if (tb.Text.Length > 0)
            {
                tb.CaretIndex = tb.Text.Length;
                tb.ScrollToEnd();
            }
        }

        /// <summary>
        /// Sets the visibility state of remove buttons.
        /// </summary>
        private void SetRemoveVisibility()
        {
            int lastPart = container.RowDefinitions.Count - 2;
            while (lastPart > 0 && container.RowDefinitions[lastPart].Tag as string == "removed")
                lastPart--;
            foreach (var child in MyUtil.WpfUtility.FindVisualChildren<Button>(container))
            {
                var tag = child.Tag as object[];
                if (tag != null && tag.Length == 2 && string.Compare(tag[0] as string, "remove") == 0)
                {
                    int row = (int)tag[1];
                    // Only the last remaining part above the trailing empty template may be removed,
                    // so parts are taken off from the end; with the first entry and one template
                    // nothing is removable.
                    if (lastPart > 0 && row == lastPart)
                        child.Visibility = Visibility.Visible;
                    else child.Visibility = Visibility.Collapsed;
                }
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Clears up all fields and sets it to a fresh state.
        /// </summary>
        public void Clear()
        {
            // The default folder is reset too, so the next use of the dialog starts without a
            // prior folder.
            OpenFileDialogDefaultFolder = null;
            tbSubtitle.Text = string.Empty;
            Publish.FieldValidator(tbSubtitle, ctrl => true);

            var removedElements = new System.Collections.Generic.List<UIElement>();
            // Everything below row 0 is dynamic; the first entry and its open button live in row 0
            // from the XAML and are kept.
            foreach (UIElement child in container.Children)
                if (Grid.GetRow(child) > 0)
                {
                    var child2 = child as Control;
                    if (child2 != null)
                        child2.Tag = "removed";

                    removedElements.Add(child);
                }

            foreach (var child in removedElements)
                container.Children.Remove(child);
            removedElements.Clear();

            // Removing from index 1 until one row remains brings the grid back to its XAML layout,
            // including rows that were only tagged as removed.
            while (container.RowDefinitions.Count > 1)
                container.RowDefinitions.RemoveAt(1);
        }
        #endregion
    }
}
