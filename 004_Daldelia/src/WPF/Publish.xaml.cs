/*
 * Collects the details needed to publish a subtitle: IMDb link, title, release name, language,
 * genre, season and episode, rating and the hearing-impaired flag. Choosing a video clears the
 * title, season and episode and picks up a matching subtitle. It then fills the release name from
 * the file name, computes a hash and asks the server proxy for video details to fill the IMDb
 * link, title, season and episode. Choosing a subtitle reads its text with preamble-based encoding
 * detection and sends a compressed sample for server-side language detection, which selects the
 * matching language entry. The constructor fills only the rating list; Init fills languages and
 * genres, Validate marks bad fields pink, and Clear resets fields and marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Daldelia.MyUtility;
using Daldelia.Types;
using Utility.Video;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO.Compression;

namespace Daldelia.WPF
{
	/// <summary>
	/// Interaction logic for Publish.xaml
	/// </summary>
	public partial class Publish : UserControl
	{
		public Publish()
		{
			// The rating items are built here, so they survive Init and Clear, which never touch
			// cbRate's items. Subtitle selection is wired to language detection.
			InitializeComponent();

			// create rating logic controls
			InitRatingLogic();
			ctrlSubtitleSelector.SubtitleSelected += ctrlSubtitleSelector_SubtitleSelected;
            this.Loaded += new RoutedEventHandler(Publish_Loaded);
		}

        private void Publish_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a main form the checkbox keeps its default foreground; if the resource is
            // not a Brush, the as-cast yields null.
            if (Globals.MainForm != null)
            {
                cbHearingImpaired.Foreground = Globals.MainForm.FindResource("TextBrush") as Brush;
               
            }
        }

		#region RatingLogic
		/// <summary>
		/// Wraps a 1–5 rating for the combo box; ToString gives e.g. 4 -&gt; "4 - above average",
		/// and any value outside 1–5 gives an empty string.
		/// </summary>
		public class RatingListItem
		{
			public RatingListItem(int rate)
			{
				Value = rate;
			}

			public int Value
			{
				get;
				private set;
			}

			public override string ToString()
			{
				string strRate = "";
				switch (this.Value)
				{
					case 1:
						strRate = "poor";
						break;
					case 2:
						strRate = "below average";
						break;
					case 3:
						strRate = "average";
						break;
					case 4:
						strRate = "above average";
						break;
					case 5:
						strRate = "excellent";
						break;
					default:
						return string.Empty;
				}

				return String.Format("{0} - {1}", this.Value, strRate);
			}
		}

		private void InitRatingLogic()
		{
			cbRate.Items.Clear();
			// Counts down so "5 - excellent" is the first entry and "1 - poor" the last.
			for (int i = 5; i >= 1; i--)
			{
				cbRate.Items.Add(new RatingListItem(i));
			}
		}
		#endregion

		#region Properties
		internal int? Rating
		{
			get
			{
				int? rate = null;
				// The selection is read on the control's dispatcher and Wait blocks until that has
				// run, so rate holds the result before it is returned; null means no rating was
				// chosen.
				Dispatcher.BeginInvoke(new Action(() =>
				{
				    var selectedRating = cbRate.SelectedItem as RatingListItem;
				    if (selectedRating == null)
				    {
				        rate = null;
				    }
				    else
				    {
				        rate = selectedRating.Value;
                    }
				})).Wait();

				return rate;
			}
		}
		#endregion
		#region Validation
		/// <summary>
		/// Returns true when the control's content is acceptable; FieldValidator turns the result
		/// into a background colour.
		/// </summary>
		internal delegate bool Validator(Control ctrl);

		/// <summary>
		/// Every check runs without stopping at the first failure, so each invalid field is
		/// highlighted at once; the result is false if any check failed.
		/// </summary>
		internal bool Validate()
		{
			bool isValid = true;
			if(FieldValidator(tbImdb, ValidatorEmpty) == false)
			{ 
                isValid = false;
			}

            if (ctrlSubtitleSelector.Validate() == false)
            {
                isValid = false;
            }

			if(FieldValidator(cbLanguage, ValidatorComboBox) == false)
			{
                isValid = false;
			}

			if(FieldValidator(cbType, ValidatorComboBox) == false)
			{
                isValid = false;
			}

			// Season and episode are required only for the Serial genre; otherwise always-true
			// validators clear any earlier highlight on them.
			if(IsSeasonEpisodeMandatory())
			{
				if (FieldValidator(tbSeason, ValidatorEmpty) == false)
				{
                    isValid = false;
				}

				if (FieldValidator(tbEpisode, ValidatorEmpty) == false)
				{
                    isValid = false;
				}
			}
			else
			{
				FieldValidator(tbSeason, (ctrl) => true);
				FieldValidator(tbEpisode, (ctrl) => true);
			}

			return isValid;
		}

		/// <summary>
		/// Whitespace-only text counts as empty; any control other than a TextBox throws.
		/// </summary>
		private bool ValidatorEmpty(Control ctrl)
		{
			var tb = ctrl as TextBox;
			if (tb != null)
			{
				if (string.IsNullOrWhiteSpace(tb.Text))
					return false;

				return true;
			}

			throw new Exception("Control not supported!");
		}

		/// <summary>
		/// Passes only when an item is selected; any control other than a ComboBox throws.
		/// </summary>
		private bool ValidatorComboBox(Control ctrl)
		{
			var cb = ctrl as ComboBox;
			if (cb != null)
			{
				if (cb.SelectedItem == null)
					return false;

				return true;
			}

			throw new Exception("Control not supported!");
		}

		#endregion

		#region Initialization
		/// <summary>
		/// BindGenre must run before ShowHideSeasonEpisode: clearing the genre items leaves no
		/// selection, so the season/episode panel ends up hidden.
		/// </summary>
		internal void Init()
		{
			BindLanguages();
			BindGenre();
			ShowHideSeasonEpisode();
		}

		private void BindLanguages()
		{
			cbLanguage.Items.Clear();
            // A null language setting is treated as an empty list, leaving the combo box empty.
            var userSubtitleLanguages = SettingsProvider.Properties.UserSubtitleLanguages ?? new SubtitleLanguage[0];

            foreach (var lang in userSubtitleLanguages)
			{
				if (lang == SubtitleLanguage.Unknown)
					continue;
				// The Tag holds the enum value that TryDetectLanguage compares against the
				// detected language.
				cbLanguage.Items.Add(new ComboBoxItem {Content = Globals.Instance.TranslationManager.GetText(lang), Tag = lang});
			}
		}

		private void BindGenre()
		{
			cbType.Items.Clear();
			// Unknown is skipped and each Tag holds the Genre value that IsSeasonEpisodeMandatory
			// and ShowHideSeasonEpisode cast back.
			var values = Enum.GetValues(typeof (Genre)) as Genre[];
			if (values != null)
			{
				foreach (var genre in values)
				{
					if (genre == Genre.Unknown)
						continue;
					cbType.Items.Add(new ComboBoxItem { Content = Enum.GetName(typeof(Genre), genre), Tag = genre });
				}
			}
		}
		#endregion

		/// <summary>
		/// The validator runs on the calling thread, while the background is set through the
		/// control's dispatcher: pink (255, 199, 206) on failure, null on success to remove the
		/// highlight.
		/// </summary>
		internal static bool FieldValidator(TextBox tb, Validator validator)
		{
			bool noError = true;
			Brush backGround;
			if (validator(tb) == false)
			{
				noError = false;
				backGround = new SolidColorBrush(Color.FromRgb(255, 199, 206));
			}
			else
			{
				backGround = null;
			}
			tb.Dispatcher.Invoke(new Action(() => tb.Background = backGround));
			
			return noError;
		}

		/// <summary>
		/// Same as the TextBox overload, applied to a ComboBox.
		/// </summary>
		internal static bool FieldValidator(ComboBox cb, Validator validator)
		{
			bool noError = true;
            Brush backGround;
            if (validator(cb) == false)
			{
			    noError = false;
				backGround = new SolidColorBrush(Color.FromRgb(255, 199, 206));
			}
			else
			{
				backGround = null;
			}
            cb.Dispatcher.Invoke(new Action(() => cb.Background = backGround));

			return noError;
		}

		/// <summary>
		/// Always-true validators remove every highlight. With no genre selected,
		/// ShowHideSeasonEpisode hides the season/episode panel.
		/// </summary>
		internal void Clear()
		{
			ctrlSubtitleSelector.Clear();
			tbVideo.Text = string.Empty;
			tbVideoTip.Text = string.Empty;
			tbRelease.Text = string.Empty;
			tbComment.Text = string.Empty;
			tbTitle.Text = string.Empty;
			tbSeason.Text = string.Empty;
			tbEpisode.Text = string.Empty;
			cbHearingImpaired.IsChecked = false;
			tbLanguageComment.Text = string.Empty;
			cbLanguage.SelectedItem = null;
			cbType.SelectedItem = null;
			cbRate.SelectedItem = null;
			tbImdb.Text = string.Empty;
			FieldValidator(tbImdb, ctrl=>true);
			FieldValidator(cbLanguage, ctrl=>true);
			FieldValidator(cbType, ctrl=>true);
			FieldValidator(tbSeason, ctrl=>true);
			FieldValidator(tbEpisode, ctrl=>true);
			ShowHideSeasonEpisode();
		}
		#region Search IMDb
		private void btnSearchImdb_Click(object sender, RoutedEventArgs e)
		{
			// The dialog callback fills the IMDb link and the title; closing it with no selection
			// passes null, which is ignored.
			Globals.InlineWindowTemplate.ShowControl(new DialogSearchImdb() { OnItemSelected = (imdb) =>
			{
				if (imdb != null)
				{
					WpfUtility.SetText(this.tbImdb, Globals.GetIMDbUrl(imdb.Id), false);
					SetTitleByIMDb(imdb);
				}
			}});
		}

		/// <summary>
		/// Produces "Title (Year)"; the year is added only after a non-empty title, and the
		/// "NewImdb" tag appends a visibility notice.
		/// </summary>
		private void SetTitleByIMDb(IMDb imdbInfo)
		{
			if (imdbInfo == null)
				return;

			StringBuilder sbTitle = new StringBuilder();
			if (string.IsNullOrEmpty(imdbInfo.Title) == false)
				sbTitle.Append(imdbInfo.Title);
			
			// ([year])
			if (imdbInfo.Year.HasValue && sbTitle.Length > 0)
				sbTitle.AppendFormat(" ({0})", imdbInfo.Year.Value);

            switch (imdbInfo.Tag)
            {
                case "NewImdb":
                    sbTitle.Append(" - your subtitle will not be visible immediately");
                    break;
            }

			WpfUtility.SetText(tbTitle, sbTitle.ToString());
		}
		#endregion
		#region Select video event
		private void btnVideo_Click(object sender, RoutedEventArgs e)
		{
			var dlgImport = WpfUtility.CreateVideoSelectDialog();
			// Nothing changes unless the dialog is confirmed; OnVideoSelected does the lookups for
			// the chosen file.
			if (dlgImport.ShowDialog() == true)
			{
                WpfUtility.CreateVideoSelectDialogOkHandler(dlgImport.FileName);
                WpfUtility.SetText(tbVideo, dlgImport.FileName, false);
				WpfUtility.SetText(tbVideoTip, "(subtitle will be automatically linked with video)");
				OnVideoSelected(dlgImport.FileName);
			}
		}

		/// <summary>
		/// Any exception, including one from the awaited hash, is swallowed by the outer catch.
		/// Fields are cleared first so values from a previously chosen video never remain, even
		/// when the method returns early.
		/// </summary>
		internal async void OnVideoSelected(string filePath)
		{
			try
			{
				WpfUtility.SetText(tbTitle, string.Empty);
				WpfUtility.SetText(tbSeason, String.Empty, false);
				WpfUtility.SetText(tbEpisode, String.Empty, false);

				//check validity
				if (string.IsNullOrWhiteSpace(filePath) || File.Exists(filePath) == false)
					return;

				var fileName = Path.GetFileNameWithoutExtension(filePath);

				string checkedPathSubtitle;
				if (SubtitleUtil.IsSubtitleAvailable(filePath, out checkedPathSubtitle))
				{
					ctrlSubtitleSelector.AddSubtitle(checkedPathSubtitle);
				}

				if (fileName != null)
				{
					// Removes "cd" plus a digit anywhere, ignoring case, then trailing dots and
					// dashes, e.g. "Movie.Name.CD1" -> "Movie.Name." -> "Movie.Name".
					fileName = Regex.Replace(fileName, @"cd\d", string.Empty, RegexOptions.IgnoreCase);
					fileName = fileName.TrimEnd('.', '-');
				}

				WpfUtility.SetText(tbRelease, fileName, false);

				// An empty hash ends processing before the subtitle dialog folder is set and
				// before the server lookup.
				string videoHash = await Checksum.ComputeHash2Async(filePath);

				if (string.IsNullOrWhiteSpace(videoHash))
					return;

                try
                {
                    // The subtitle open dialog starts in the video's folder; if the directory
                    // cannot be resolved, the default folder is reset to null.
                    this.ctrlSubtitleSelector.OpenFileDialogDefaultFolder = new FileInfo(filePath).Directory.FullName;
                }
                catch
                {
                    this.ctrlSubtitleSelector.OpenFileDialogDefaultFolder = null;
                }

                // The IMDb link and title are filled only when a usable id can be extracted;
                // season and episode are set only when both are present, in invariant culture.
                Globals.DaldeliaServerProxyInstance.GetVideoDetails(filePath, completedHandler =>
                {
                    if (completedHandler != null)
                    {
                        var imdb = completedHandler.Details;
                        if (imdb != null)
                        {
                            var id = Globals.TryGetImdbId(imdb.Id);
                            if (string.IsNullOrWhiteSpace(id) == false)
                            {
                                WpfUtility.SetText(tbImdb, Globals.GetIMDbUrl(id), false);
                                SetTitleByIMDb(imdb);
                            }

                            if (imdb.Season.HasValue)
                            {
                                if (imdb.Episode.HasValue)
                                {
                                    WpfUtility.SetText(tbSeason, imdb.Season.Value.ToString(CultureInfo.InvariantCulture), false);
                                    WpfUtility.SetText(tbEpisode, imdb.Episode.Value.ToString(CultureInfo.InvariantCulture), false);
                                }
                            }
                        }
                    }
                }, null);
			}
			catch
			{
				//nothing to do
			}
		}
		#endregion

        /// <summary>
        /// Each subtitle chosen in the selector triggers language detection on its file.
        /// </summary>
        private void ctrlSubtitleSelector_SubtitleSelected(object sender, string path)
        {
            //detect subtitle language
            TryDetectLanguage(path);
        }

        #region Detect subtitle language
        /// <summary>
        /// Identifies a text encoding by matching a file's leading bytes against the preambles of
        /// the encodings the system reports; the table is built lazily on first use and shared
        /// statically.
        /// </summary>
        internal class EncodingDetector
        {
            protected class PreambleInfo
            {
                protected System.Text.Encoding _encoding;
                protected byte[] _preamble;

                public System.Text.Encoding Encoding
                {
                    get { return _encoding; }
                }

                public byte[] Preamble
                {
                    get { return _preamble; }
                }

                public PreambleInfo(System.Text.Encoding encoding, byte[] preamble)
                {
                    _encoding = encoding;
                    _preamble = preamble;
                }
            }

            /// <summary>
            /// Keys are -(preamble length * 1000000 + code page), so ascending order puts longer
            /// preambles first. For example, UTF-32LE (4 bytes, FF FE 00 00) is tested before
            /// UTF-16LE (2 bytes, FF FE), so a UTF-32 file is not taken for UTF-16.
            /// </summary>
            protected static System.Collections.Generic.SortedList<int, PreambleInfo> _preambles;
            /// <summary>
            /// Longest preamble seen; DetectEncoding(string) reads at most this many bytes.
            /// </summary>
            protected static int _maxPreambleLength;

            /// <summary>
            /// Reads the whole file; a detected preamble is skipped before decoding, otherwise
            /// defaultEncoding decodes every byte. usedEncoding reports the encoding actually used.
            /// </summary>
            public static string ReadAllText(string filename, Encoding defaultEncoding, out Encoding usedEncoding)
            {
                byte[] bytes = File.ReadAllBytes(filename);
                usedEncoding = DetectEncoding(bytes);
                int preambleLength = 0;
                if (usedEncoding != null)
                {
                    preambleLength = usedEncoding.GetPreamble().Length;
                }
                else
                {
                    usedEncoding = defaultEncoding;
                }

                return usedEncoding.GetString(bytes, preambleLength, bytes.Length - preambleLength);
            }

            /// <summary>
            /// The first preamble, in key order, that matches the start of the buffer wins.
            /// Preambles longer than the buffer are skipped, so an empty array returns null.
            /// </summary>
            public static Encoding DetectEncoding(byte[] bytes)
            {
                if (_preambles == null)
                    ScanEncodings();

                foreach (PreambleInfo info in _preambles.Values)
                {
                    bool found = true;

                    if (bytes.Length < info.Preamble.Length)
                        continue;

                    for (int j = 0; j < info.Preamble.Length; j++)
                    {
                        if (bytes[j] != info.Preamble[j])
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found) return info.Encoding;
                }

                return null;
            }

            /// <summary>
            /// An empty file returns null without matching.
            /// </summary>
            public static Encoding DetectEncoding(string filename)
            {
                if (_preambles == null)
                    ScanEncodings();

                using (FileStream stream = File.OpenRead(filename))
                {
                    long length = stream.Length;

                    if (length == 0)
                        return null;

                    if (length > _maxPreambleLength)
                        length = _maxPreambleLength;

                    byte[] bytes = new byte[length];
                    stream.Read(bytes, 0, (int)length);

                    return DetectEncoding(bytes);
                }
            }

            /// <summary>
            /// Scan all supported encodings to extract the preable from them, a preamble being a
            /// series of non-display code points at the begining of a file to indicate its encoding.
            /// </summary>
            /// <remarks>
            /// This also stores the longest preamble size for performance reasons.
            /// </remarks>

            protected static void ScanEncodings()
            {
                _preambles = new System.Collections.Generic.SortedList<int, PreambleInfo>();

                var encodingInfo = Encoding.GetEncodings();

                foreach (var info in encodingInfo)
                {
                    var encoding = info.GetEncoding();
                    var preamble = encoding.GetPreamble();

                    // Encodings without a preamble cannot be recognised this way and are left out.
                    if (preamble.Length == 0)
                        continue;

                    // encodings with a "longer" preamble are given a special order, so that testing for them is done first

                    _preambles.Add(-((preamble.Length * 1000000) + info.CodePage), new PreambleInfo(encoding, preamble));

                    if (preamble.Length > _maxPreambleLength)
                        _maxPreambleLength = preamble.Length;
                }
            }
        }

        /// <summary>
        /// The system default encoding decodes files with no recognised preamble. Texts over 16384
        /// characters are cut to that length, e.g. 20000 -&gt; 16384; texts under 128 characters
        /// are not sent at all. Any failure is silently ignored.
        /// </summary>
        private void TryDetectLanguage(string subtitlePath)
        {
            try
            {
                System.Text.Encoding usedEncoding;
                var text = EncodingDetector.ReadAllText(subtitlePath, Encoding.Default, out usedEncoding);

                if (text.Length > (1024 * 16))
                {
                    text = text.Substring(0, 1024 * 16);
                }
                else if (text.Length < 128)
                {
                    return;
                }


                var compressedString = CompressString(text);
                // Only a known language is applied, on the combo box's dispatcher; if it is not
                // among the user's languages, nothing is selected. Selecting the item raises
                // SelectionChanged, whose handler empties the comment, so the "(auto detected)"
                // note is written after the selection.
                Globals.DaldeliaServerProxyInstance.DetectSubtitleLanguage(compressedString, language =>
                        {
                            if (language.HasValue &&
                                language.Value != SubtitleLanguage.Unknown)
                            {
                                cbLanguage.Dispatcher.Invoke(new Action(() =>
                                {
                                    foreach (ComboBoxItem item in cbLanguage.Items)
                                    {
                                        if (item.Tag is SubtitleLanguage)
                                        {
                                            SubtitleLanguage tag = (SubtitleLanguage)item.Tag;

                                            if (language.Value == tag)
                                            {
                                                item.IsSelected = true;
                                                WpfUtility.SetText(tbLanguageComment, "(auto detected)");
                                                break;
                                            }
                                        }
                                    }
                                }));
                            }
                        }, null);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Output is Base64 of a 4-byte BitConverter length of the UTF-8 bytes followed by the gzip
        /// data, e.g. 1000 UTF-8 bytes -&gt; a prefix holding 1000, then the compressed stream.
        /// </summary>
        private static string CompressString(string text)
        {
            var buffer = Encoding.UTF8.GetBytes(text);
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the gzip stream is disposed. That disposal must
                // come before reading, because it writes the remaining compressed data.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    zip.Write(buffer, 0, buffer.Length);
                }

                ms.Position = 0;
                var compressed = 	new byte[ms.Length];
                ms.Read(compressed, 0, compressed.Length);

                var gzBuffer = new byte[compressed.Length + 4];
                Array.Copy(compressed, 0, gzBuffer, 4, compressed.Length);
                Array.Copy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
                return Convert.ToBase64String(gzBuffer);
            }
        }
        #endregion

        #region other events
		/// <summary>
		/// A genre change shows or hides the season/episode panel.
		/// </summary>
		private void cbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ShowHideSeasonEpisode();
		}

		/// <summary>
		/// True only for Serial; no selection or a null Tag means season and episode are optional.
		/// </summary>
		private bool IsSeasonEpisodeMandatory()
		{
			var cbi = cbType.SelectedItem as ComboBoxItem;
			if (cbi == null)
                return false;

			var genre = cbi.Tag;
			if (genre != null)
				return (Genre)genre == Genre.Serial;

			return false;
		}

		/// <summary>
		/// The panel is hidden with no genre or for Movie, and shown for every other genre. Only
		/// Serial makes its fields required in Validate.
		/// </summary>
		private void ShowHideSeasonEpisode()
		{
			var cbi = cbType.SelectedItem as ComboBoxItem;
			if (cbi == null || cbi.Tag == null)
			{
				WpfUtility.SetVisibility(spSeasonEpisode, Visibility.Hidden);
			    return;
			}

		    var genre = cbi.Tag;
			if (genre != null)
			{
				if ((Genre)genre == Genre.Movie)
					WpfUtility.SetVisibility(spSeasonEpisode, Visibility.Hidden);
				else
					WpfUtility.SetVisibility(spSeasonEpisode, Visibility.Visible);
			}
		}


		/// <summary>
		/// Null when the panel is hidden, the text is blank or it is not a byte, e.g. "300" or "-1"
		/// -&gt; null.
		/// </summary>
		internal byte? Season
		{
			get
			{
				if (spSeasonEpisode.Visibility != Visibility.Visible)
					return null;

				if (string.IsNullOrWhiteSpace(tbSeason.Text))
					return null;

				var val = byte.MinValue;
				if (byte.TryParse(tbSeason.Text, out val))
					return val;

				return null;
			}
		}

		/// <summary>
		/// Null when the panel is hidden, the text is blank or it is not an int.
		/// </summary>
		internal int? Episode
		{
			get
			{
				if (spSeasonEpisode.Visibility != Visibility.Visible)
					return null;

				if (string.IsNullOrWhiteSpace(tbEpisode.Text))
					return null;

				var val = int.MinValue;
				if (int.TryParse(tbEpisode.Text, out val))
					return val;

				return null;
			}
		}


		/// <summary>
		/// Any language change clears the "(auto detected)" note; TryDetectLanguage writes it again
		/// after its own selection.
		/// </summary>
		private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			tbLanguageComment.Text = string.Empty;
		}
        #endregion
    }
}
