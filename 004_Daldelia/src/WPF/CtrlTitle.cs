/*
 * Editable combo box that suggests titles as the user types, or shows one fixed title. On Loaded
 * it finds the combo's inner text box. With Preselected set, it locks the combo to that single
 * item; otherwise it hooks TextChanged. Typing three or more characters that differ from the last
 * text (ignoring case) clears the items and asks the server proxy for suggestions tagged with an
 * incremented counter, and only the reply carrying the latest counter fills the list. Selection
 * changes close the dropdown and are raised again through SelectionChanged.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Daldelia.Types;
using System.Windows.Media;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for CtrlTitle.xaml
    /// </summary>
    public partial class CtrlTitle : UserControl
    {
        /// <summary>
        /// The combo's template text box, found on the first Loaded; until then it is null and
        /// FocusEntry does nothing.
        /// </summary>
        private TextBox _tb;
        /// <summary>
        /// Incremented for each suggestion request. Typing "abc" and then "abcd" sends 1 and then
        /// 2, and a late reply tagged 1 is discarded.
        /// </summary>
        private long _context;
        /// <summary>
        /// The last text handled, used to skip a search when only the letter case changed or when a
        /// selection set the text.
        /// </summary>
        private string _previousText;

        internal event SelectionChangedEventHandler SelectionChanged;

        public CtrlTitle()
        {
            InitializeComponent();

            Loaded += CtrlTitle_Loaded;
            cbTitle.SelectionChanged += cbTitle_SelectionChanged;
        }

        internal void FocusEntry()
        {
            if (_tb != null)
            {
                _tb.Focus();
            }
        }

        internal IMDb Preselected { get; set; }

        internal string PreselectedText { get; set; }

        private void cbTitle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbTitle.IsDropDownOpen = false;

            if (SelectedItem != null)
            {
                // Stores the chosen title so the TextChanged that the selection causes matches it
                // and starts no new search.
                _previousText = SelectedItem.Title;
            }

            if (SelectionChanged != null)
            {
                SelectionChanged(this, e);
            }
        }

        private void CtrlTitle_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first Loaded event sets things up; later Loaded events neither search again
            // nor attach a second handler.
            if (_tb == null)
            {
                _tb = FindChild<TextBox>(cbTitle, "PART_EditableTextBox");

                if (Preselected != null)
                {
                    cbTitle.IsEditable = false;

                    cbTitle.ItemsSource = new[] {Preselected};

                    if (cbTitle.Items.Count > 0)
                    {
                        cbTitle.SelectedIndex = 0;
                    }

                    cbTitle.Text = Preselected.Title;

                    _tb.Text = Preselected.Title;

                    cbTitle.IsReadOnly = true;
                }
                else
                {
                    _tb.TextChanged += _tb_TextChanged;

                    if (!string.IsNullOrWhiteSpace(PreselectedText))
                    {
                        cbTitle.Text = PreselectedText;
                    }
                }
            }
        }

        /// <summary>
        /// Returns Preselected when it is set, otherwise the combo's selection if that is an IMDb
        /// item.
        /// </summary>
        internal IMDb SelectedItem
        {
            get
            {
                if (Preselected != null)
                {
                    return Preselected;
                }

                return cbTitle.SelectedItem as IMDb;
            }
        }

        private void _tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;

            if (tb == null)
            {
                return;
            }

            // Below three characters no search is made. If an item is still selected, it is
            // cleared with the handler detached, and the typed text is restored with the caret at
            // its end, because clearing the selection may rewrite the text.
            if (tb.Text.Length < 3)
            {
                _previousText = tb.Text;

                if (cbTitle.SelectedItem != null)
                {
                    try
                    {
                        _tb.TextChanged -= _tb_TextChanged;
                        cbTitle.SelectedItem = null;
                        tb.Text = _previousText;
                        tb.SelectionStart = tb.Text.Length;
                    }
                    finally
                    {
                        _tb.TextChanged += _tb_TextChanged;
                    }
                }

                return;
            }

            // For example, "Alien" after "alien" sends no request.
            if (string.Compare(_previousText, tb.Text, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            // The handler stays detached until the proxy's third callback reattaches it, so the
            // text reset below and the typing done while a request is pending start no new
            // searches.
            _tb.TextChanged -= _tb_TextChanged;

            _previousText = tb.Text;

            // Clearing the items can change the editable text, so the typed text is restored right
            // after.
            cbTitle.ItemsSource = null;
            cbTitle.Items.Clear();
            tb.Text = _previousText;

            _context++;

            Globals.DaldeliaServerProxyInstance.AutoSuggestTitles(
                tb.Text,
                _context,
                (titles, context) =>
                {
                    if (context == _context)
                    {
                        cbTitle.Dispatcher.Invoke(
                            () =>
                            {
                                cbTitle.ItemsSource = titles;
                                // The dropdown opens only for two or more suggestions; a single
                                // suggestion fills the list without opening it.
                                cbTitle.IsDropDownOpen = titles != null && titles.Length > 1;

                                if (tb != null)
                                {
                                    tb.Dispatcher.Invoke(
                                        new System.Action(() =>
                                        {
                                            tb.SelectionStart = tb.Text.Length;
                                            tb.Focus();
                                        }));
                                }
                            });
                    }
                },
                    er =>
                    {
                    },
                    () => { _tb.TextChanged += _tb_TextChanged; }
                );
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type T, which must
        /// also have Name equal to childName when a name is given; with an empty name, the first T
        /// found is returned. A T whose name does not match is not searched below. Returns null
        /// when parent is null or nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
           where T : DependencyObject
        {
            // Confirm parent is valid.
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

    }
}
