/*
 * Lets the user search Google for a title, restricted to imdb.com, and pick an IMDb id from the
 * results. The nested SimpleBrowser downloads the results page with a web client. It pulls
 * seven-digit "tt" ids and link texts out of the HTML with regular expressions, and it raises
 * SearchResults when each download finishes. The dialog turns those results into hyperlinks. A
 * click closes the dialog and passes the chosen id to the handler given to the constructor. The
 * browser is created each time the dialog is shown and released on Unloaded or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Daldelia.MyUtility;
using static Daldelia.MyUtility.ClientManager;

namespace Daldelia.WPF
{
	/// <summary>
	///     Interaction logic for DialogGoogleSearch.xaml
	/// </summary>
	public partial class DialogGoogleSearch : BaseInlineWindow, IDisposable
	{
		/// <summary>
		/// Set only by the two-argument constructor, so it is null after the parameterless one.
		/// link_Click checks for that.
		/// </summary>
		private readonly Action<string> _clickHandler;
		/// <summary>
		/// Setting the field to null after disposal makes a second release, from either Unloaded or
		/// Dispose, do nothing.
		/// </summary>
		private SimpleBrowser _browser;

		public DialogGoogleSearch()
		{
			InitializeComponent();

			Unloaded += DialogGoogleSearch_Unloaded;
		}

		private void DialogGoogleSearch_Unloaded(object sender, RoutedEventArgs e)
		{
			if(_browser != null)
			{
				_browser.Dispose();
				_browser = null;
			}
		}

		public DialogGoogleSearch(string title, Action<string> clickHandler) : this()
		{
			tbSearch.Text = title;
			_clickHandler = clickHandler;
		}

		internal override void UiReadyDispatcher()
		{
			base.UiReadyDispatcher();
			tbSearch.Focus();
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			SetTitle("find correct title", null, true);
			SetupButtonsCancel();

			// The handler is attached before the first Navigate, so the results of the initial
			// search cannot be missed.
			_browser = new SimpleBrowser();
			_browser.SearchResults += browser_SearchResults;

			NavigateToGoogle();
		}

		private void PrepareFornewSearch()
		{
			tbSearch.Focus();
			tbSearch.SelectAll();
		}

		private void browser_SearchResults(object sender, EventArgs e)
		{
			// Runs after every search, including failed ones, and re-enables the button that
			// NavigateToGoogle disabled.
			btnSearch.IsEnabled = true;

			var browser = sender as SimpleBrowser;
			if(browser == null)
				return;

			// Failed or cancelled downloads reach this point with an empty list, so they also show
			// "Nothing found".
			if(browser.SearchResultItems.Count == 0)
			{
				ShowInfo("Nothing found, please redefine your search");
				PrepareFornewSearch();
				return;
			}

			spResults.Children.Clear();
			lblPleaseClick.Visibility = Visibility.Visible;
			foreach(var item in browser.SearchResultItems)
			{
				var block = new TextBlock();
				block.Margin = new Thickness(0, 0, 0, 5);
				var link = new Hyperlink();
				link.Tag = item;
				link.Click += link_Click;
				block.Inlines.Add(link);

				var lbl = new TextBlock { Text = item.Title };
				link.Inlines.Add(lbl);

				spResults.Children.Add(block);
				// The count is checked after adding, so the loop stops after the 11th link, and at
				// most 11 are shown.
				if(spResults.Children.Count > 10)
					break;
			}

			PrepareFornewSearch();
		}

		private void ShowInfo(string message)
		{
			spResults.Children.Clear();
			var info = new TextBlock { Text = message };
			spResults.Children.Add(info);
		}

		private void link_Click(object sender, RoutedEventArgs e)
		{
			var link = sender as Hyperlink;
			if(link == null)
				return;

			var item = link.Tag as SimpleBrowser.SearchResult;
			if(item == null)
				return;

			CloseAll();

			if(_clickHandler != null)
				_clickHandler(item.Imdb);
		}

		private void NavigateToGoogle()
		{
			var query = tbSearch.Text;

			if(string.IsNullOrWhiteSpace(query))
			{
				ShowInfo("Please enter search query");
				lblPleaseClick.Visibility = Visibility.Collapsed;
			} else
			{
				btnSearch.IsEnabled = false;

				// In a query string, '+' is read as a space, so Google receives the encoded title
				// followed by the site restriction.
				_browser.Navigate(string.Format("https://www.google.com/search?q={0}+site:imdb.com", WebText.UrlEncode(query)));
			}
		}

		internal override void OnBtn1Click()
		{
			base.OnBtn1Click();

			CloseAll();
		}

		private void btnSearch_Click(object sender, RoutedEventArgs e)
		{
			NavigateToGoogle();
		}

		private void tbSearch_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return)
			{
				// Enter starts a search only when none is already running, and the key is marked
				// handled in both cases.
				if(btnSearch.IsEnabled)
					NavigateToGoogle();
				e.Handled = true;
			}
		}

		public void Dispose()
		{
			if(_browser != null)
			{
				_browser.Dispose();
				_browser = null;
			}
		}

		#region Nested type: SimpleBrowser

		internal class SimpleBrowser : IDisposable
		{
			internal readonly List<SearchResult> SearchResultItems = new List<SearchResult>();

			private MyWebClient _client;

			/// <summary>
			/// The client is created on first use and the completion handler is attached only once,
			/// so one client serves every later search.
			/// </summary>
			private MyWebClient Client
			{
				get
				{
					if(_client == null)
					{
						_client = new MyWebClient();
						DaldeliaServerProxy.AutoInitWebClientWithFriendlyUserAgent(_client, false);

						_client.DownloadStringCompleted += downloadStringCompleted;
					}

					return _client;
				}
			}

			private void downloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
			{
				// On cancellation or error the event is still raised, with the list that Navigate
				// already emptied.
				if(e.Cancelled || e.Error != null)
				{
					OnSearchResults();
					return;
				}

				var result = e.Result;
				ProcessHtml(result);
			}

			internal event EventHandler SearchResults;

			protected void OnSearchResults()
			{
				if(SearchResults != null)
					SearchResults(this, null);
			}

			private void ProcessHtml(string html)
			{
				try
				{
					ProcessHtmlInternal(html);
				} finally
				{
					// Because this is in a finally block, listeners get the event even if parsing
					// throws, which keeps the search button from staying disabled.
					OnSearchResults();
				}
			}

			private void ProcessHtmlInternal(string html)
			{
				// Two layouts of the results container are tried in turn. The greedy result group
				// runs to the last closing </ol>, and only the first match is used.
				var matches = Regex.Matches(html, "<div id=\"ires\">.*?<ol.*?(?<result>.*)</ol>.*?</div>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				if(matches.Count == 0)
				{
					matches = Regex.Matches(html, "<ol.*?<div class=\"srg\">(?<result>.*)</div>.*?</ol>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

					if(matches.Count == 0)
						return;
				}

				var m0 = matches[0];
				var g0 = m0.Groups["result"];
				if((g0 == null) || !g0.Success)
					return;

				html = g0.Value;

				// Each result is matched as an element with class "g", then an h3 with class "r",
				// then the first anchor's href and inner text.
				matches = Regex.Matches(html, "<.*?class=\"g\".*?>.*?<h3.*?class=\"r\".*?>.*?<a href=\"(?<link>.*?)\".*?>(?<title>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				foreach(Match m in matches)
				{
					if(m.Success)
					{
						var link = m.Groups["link"];
						if(link == null || !link.Success)
							continue;

						var title = m.Groups["title"];
						if(title == null || !title.Success)
							continue;

						var l = link.Value.Trim();
						var i = l.IndexOf("imdb.com/title/tt", StringComparison.InvariantCultureIgnoreCase);
						if(i >= 0)
						{
							l = l.Substring(i + "imdb.com/title/tt".Length);

							var imdb = new StringBuilder();
							i = 0;
							for(; i < l.Length; i++)
							{
								if(!char.IsDigit(l[i]))
									break;

								imdb.Append(l[i]);
							}

							// Only runs of exactly seven digits are kept. For example,
							// ".../title/tt1234567/" gives "tt1234567", while six or eight digits
							// are skipped.
							if(imdb.Length >= 7 && imdb.Length < 8)
							{
								var imdbms = string.Format("tt{0}", imdb);

								var t = title.Value.Trim();
								// Tags inside the anchor text are removed first, then entities
								// decoded, e.g. &amp; becomes &.
								t = Regex.Replace(t, "<[^>]*>", string.Empty);
								t = WebUtility.HtmlDecode(t);

								SearchResultItems.Add(new SearchResult { Imdb = imdbms, Title = t });
							}
						}
					}
				}
			}

			public void Navigate(string url)
			{
				// Clearing the list first means a failed download reports no stale results from
				// the previous search.
				SearchResultItems.Clear();
				Client.DownloadStringAsync(new Uri(url));
			}

			public void Dispose()
			{
				if(_client != null)
				{
					_client.Dispose();
					_client = null;
				}
			}

			#region Nested type: SearchResult

			internal class SearchResult
			{
				public string Imdb { get; set; }
				public string Title { get; set; }
			}

			#endregion
		}

		#endregion
	}
}
