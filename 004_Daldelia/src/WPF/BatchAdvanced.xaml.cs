/*
 * Edits the batch-processing settings. On first load the control copies recursive search, rescan
 * interval, log level and ignore-filename patterns from SettingsProvider.Properties into its
 * controls, then attaches handlers that write each change back. Ignore patterns are stored as one
 * '|'-joined string but shown one per line, and a stored null means the built-in defaults apply. A
 * button deletes the recent search history file, and Dispose detaches the handlers.
 */
namespace Daldelia.WPF {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Daldelia.MyUtility;

    /// <summary>
    /// Interaction logic for BatchAdvanced.xaml
    /// </summary>
    public partial class BatchAdvanced : UserControl, IDisposable {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BatchAdvanced" /> class.
        /// </summary>
        public BatchAdvanced() {
            this.InitializeComponent();

            this.Loaded += this.BatchAdvanced_Loaded;
        }

        #endregion

        /// <summary>
        /// Loaded can fire again each time the control re-enters the visual tree; Init's guard
        /// makes the setup run only once.
        /// </summary>
        private void BatchAdvanced_Loaded(object sender, RoutedEventArgs e) {
            Init();
        }

        private bool _initialized;

        /// <summary>
        /// Joins stored ignore patterns, so a pattern cannot itself contain '|'.
        /// </summary>
        private const char IGNORE_FILENAME_SEPARATOR = '|';
        /// <summary>
        /// Built-in patterns that apply while BatchIgnoreFilenames is null.
        /// </summary>
        private static readonly string[] _ignoreFilenames = new string[] {
            "*.sample.*",
            "sample.*",
            "sample-*",
        };

        private bool _isDisposed;
        /// <summary>
        /// Change handlers are attached only at the end, so setting IsChecked and SelectedItem from
        /// the stored values does not save them straight back. The ignore-list handler is attached
        /// by BindIgnoreFilenames instead.
        /// </summary>
        private void Init() {
            if(this._initialized)
                return;

            this._initialized = true;

            if(Globals.MainForm != null) {
                // The as-cast gives null if the TextBrush resource is not a Brush.
                this.cbRecursiveSearch.Foreground = Globals.MainForm.FindResource("TextBrush") as Brush;
                this.tbLogLevel.Foreground = this.cbRecursiveSearch.Foreground;

                this.tbRecursiveSearchDesc.Foreground = SystemColors.GrayTextBrush;
                this.tbIgnoreFilenamesHelp.Foreground = this.tbRecursiveSearchDesc.Foreground;
                this.tbPeriodicRescanDesc.Foreground = this.tbRecursiveSearchDesc.Foreground;
            }

            this.cbRecursiveSearch.IsChecked = SettingsProvider.Properties.BatchScanRecursive;

            int periodicRescan;
            // Text that is not a number, or is negative, falls back to 60. For example "abc" shows
            // 60, "-5" shows 60 and "0" stays 0.
            if(!int.TryParse(SettingsProvider.Properties.BatchPeriodicMonitoredFoldersFrequency, out periodicRescan)) {
                periodicRescan = 60;
            }
            else if(periodicRescan < 0) {
                periodicRescan = 60;
            }
            this.tbPeriodicRescan.Text = periodicRescan.ToString();

            try {
                // Selects the item whose string content equals the stored level exactly, and
                // leaves the selection alone if none does. The catch absorbs the
                // InvalidCastException that foreach throws if an item is not a ComboBoxItem.
                foreach(ComboBoxItem item in this.cbLogLevel.Items) {
                    if(item.Content as string == SettingsProvider.Properties.BatchLogLevel) {
                        this.cbLogLevel.SelectedItem = item;
                        break;
                    }
                }
            }
            catch { }

            BindIgnoreFilenames(GetEffectiveIgnoreFilenames());

            this.cbRecursiveSearch.Checked += this.cbRecursiveSearch_Checked;
            this.cbRecursiveSearch.Unchecked += this.cbRecursiveSearch_Checked;
            this.cbLogLevel.SelectionChanged += this.cbLogLevel_SelectionChanged;
        }

        /// <summary>
        /// Should call on UI thread only.
        /// </summary>
        /// <returns></returns>
        internal static string[] GetEffectiveIgnoreFilenames() {
            var s = SettingsProvider.Properties.BatchIgnoreFilenames;
            if(s == null)
                return _ignoreFilenames;

            return DeserializeIgnoreFilenames(s);
        }

        private void cbRecursiveSearch_Checked(object sender, RoutedEventArgs e) {
            // Handles both Checked and Unchecked; the nullable IsChecked maps null to false.
            SettingsProvider.Properties.BatchScanRecursive = this.cbRecursiveSearch.IsChecked == true;
            SettingsProvider.SaveCloudAsync("BatchAdvanced_cbRecursiveSearch_Checked");
        }

        private void cbLogLevel_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Returns early for a non-ComboBoxItem selection or blank content, so the stored level
            // is never set to empty.
            var item = this.cbLogLevel.SelectedItem as ComboBoxItem;
            if(item == null)
                return;

            var logLevel = item.Content as string;
            if(string.IsNullOrWhiteSpace(logLevel))
                return;

            SettingsProvider.Properties.BatchLogLevel = logLevel;
            SettingsProvider.SaveCloudAsync("BatchAdvanced_cbLogLevel_SelectionChanged");
        }

        /// <summary>
        /// Should call on UI thread only.
        /// </summary>
        internal static string DefaultIgnoreFilenames {
            get {
                return SerializeIgnoreFilenames(_ignoreFilenames);
            }
        }

        /// <summary>
        /// Null yields an empty array, and RemoveEmptyEntries drops empty pieces, so "a||b|" gives
        /// ["a","b"].
        /// </summary>
        private static string[] DeserializeIgnoreFilenames(string filenames) {
            if(filenames == null)
                return new string[0];

            return filenames.Split(
                new char[] { IGNORE_FILENAME_SEPARATOR },
                StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Puts the separator only between items: ["a","b"] gives "a|b", and an empty or null array
        /// gives "".
        /// </summary>
        private static string SerializeIgnoreFilenames(string[] filenames) {
            if(filenames == null)
                return String.Empty;

            var sb = new StringBuilder();

            for(int i = 0; i < filenames.Length; i++) {
                sb.Append(filenames[i]);

                if(i < filenames.Length - 1) {
                    sb.Append(IGNORE_FILENAME_SEPARATOR);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The TextChanged handler is detached while the text is rewritten, so writing the text
        /// here does not store it back. The finally block attaches it again even after the early
        /// return for null, and that is how Init first attaches it.
        /// </summary>
        private void BindIgnoreFilenames(string[] filenames) {
            try {
                this.tbIgnoreFilenames.TextChanged -= this.tbIgnoreFilenames_Changed;

                this.tbIgnoreFilenames.Text = String.Empty;

                if(filenames == null)
                    return;

                for(int i = 0; i < filenames.Length; i++) {
                    this.tbIgnoreFilenames.AppendText(filenames[i]);
                    if(i < filenames.Length - 1) {
                        this.tbIgnoreFilenames.AppendText(Environment.NewLine);
                    }
                }
            }
            finally {
                this.tbIgnoreFilenames.TextChanged += this.tbIgnoreFilenames_Changed;
            }
        }

        /// <summary>
        /// Once confirmed, shows the defaults and stores null, so the effective list goes back to
        /// following the built-in patterns.
        /// </summary>
        private void btnIgnoreFilenamesUseDefaults_Click(object sender, RoutedEventArgs e) {
            DialogMessage.ShowQuestion(
                "Do you really want to reset to default settings?",
                () => {
                    BindIgnoreFilenames(_ignoreFilenames);

                    SettingsProvider.Properties.BatchIgnoreFilenames = null;
                    SettingsProvider.SaveCloudAsync("BatchAdvanced.btnIgnoreFilenamesUseDefaults_Click");
                });
        }

        /// <summary>
        /// Reads the text line by line, skips blank lines and joins the rest, so "sample.*", "",
        /// "foo" becomes "sample.*|foo". While the setting is null, text equal to the defaults is
        /// not stored, so the setting keeps following the defaults.
        /// </summary>
        private void tbIgnoreFilenames_Changed(object sender, TextChangedEventArgs e) {
            var list = new List<string>();
            using(var reader = new StringReader(this.tbIgnoreFilenames.Text)) {
                while(true) {
                    var line = reader.ReadLine();
                    if(line == null)
                        break;

                    if(string.IsNullOrWhiteSpace(line))
                        continue;

                    list.Add(line);
                }
            }

            var filenames = SerializeIgnoreFilenames(list.ToArray());
            if(filenames != SettingsProvider.Properties.BatchIgnoreFilenames) {
                if(SettingsProvider.Properties.BatchIgnoreFilenames == null) {
                    var ignoreFilenames = SerializeIgnoreFilenames(_ignoreFilenames);
                    if(filenames == ignoreFilenames) {
                        return;
                    }
                }

                SettingsProvider.Properties.BatchIgnoreFilenames = filenames;
            }
        }

        /// <summary>
        /// Safe to call more than once; the flag makes every call after the first return at once.
        /// </summary>
        public void Dispose() {
            if(this._isDisposed)
                return;

            this._isDisposed = true;

            this.Loaded -= this.BatchAdvanced_Loaded;

            this.cbRecursiveSearch.Checked -= this.cbRecursiveSearch_Checked;
            this.cbRecursiveSearch.Unchecked -= this.cbRecursiveSearch_Checked;
            this.cbLogLevel.SelectionChanged -= this.cbLogLevel_SelectionChanged;

            this.tbIgnoreFilenames.TextChanged -= this.tbIgnoreFilenames_Changed;
        }

        /// <summary>
        /// A missing file is reported as already cleared. If the delete fails, its message is shown
        /// as an error.
        /// </summary>
        private void btnClearRecentSearchHistory_Click(object sender, RoutedEventArgs e) {
            var fp = DialogBatchSearch.RecentSearchHistoryFilePath;
            if(File.Exists(fp)) {
                try {
                    File.Delete(fp);

                    DialogMessage.ShowInfo("Search history was cleared.", null, "Success", null);
                }
                catch(Exception ex) {
                    DialogMessage.ShowError("Error", "{0}", ex.Message);
                }
            }
            else {
                DialogMessage.ShowInfo("Search history was already cleared.", null, "Success", null);
            }
        }

        private void tbPeriodicRescan_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // Marking the event handled blocks input that holds any character other than a digit,
            // '.' or '-'.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(string text) {
            // Matches any run of characters that are not allowed, so "12" passes and "1a" is
            // refused.
            Regex regex = new Regex("[^0-9.-]+"); //regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        /// <summary>
        /// Stores the trimmed text as a string and saves only when it differs from the stored
        /// value. Init later parses that string, using the fallback to 60.
        /// </summary>
        private void tbPeriodicRescan_TextChanged(object sender, TextChangedEventArgs e) {
            var val = this.tbPeriodicRescan.Text.Trim();

            if(SettingsProvider.Properties.BatchPeriodicMonitoredFoldersFrequency != val) {
                SettingsProvider.Properties.BatchPeriodicMonitoredFoldersFrequency = val;
                SettingsProvider.SaveCloudAsync("tbPeriodicRescanDesc_PreviewTextInput");
            }
        }
    }
}
