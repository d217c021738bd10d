/*
 * Scrapes tvsubtitles.net for subtitles of one TV episode. Search checks the season and episode
 * filters, GetList finds the show on the site's search page by normalized title, GetSeason opens
 * that season's page and finds the episode row, GetEpisode collects the subtitle links on the
 * episode page, and ParseDetails turns each link into a SubtitleInfo. GetList creates one web
 * client and passes it down this chain, so every page request of a search shares its timeout and
 * headers. A step that finds nothing returns an empty array rather than setting an error.
 * DownloadById fetches a subtitle's raw bytes by its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Daldelia.Plugins.SubtitleProvider.Types;
using System.Security.Cryptography;
using System.Globalization;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn
{
	public class TvSubtitles : BaseSubtitleProvider, ISubtitleProvider, ISubtitleProviderInfo
	{
		public SubtitleBasicInfo[] Search(string title, SearchFilter[] filter, out string error)
		{
			error = null;
			// Filters are read as strings; if season or episode is missing, the result is empty
			// and error stays null.
			var s = GetFilterScalar(filter, typeof(SearchFilterSeason), null);
			var e = GetFilterScalar(filter, typeof(SearchFilterEpisode), null);
			if (String.IsNullOrWhiteSpace(s) || String.IsNullOrWhiteSpace(e))
			{
				return new SubtitleInfo[] { };
			}

			short season, episode;
			// Season must parse as a short and be at least 1, while episode may be 0.
			if (!Int16.TryParse(s, out season) || season <= 0)
			{
				return new SubtitleInfo[] { };
			}
			if (!Int16.TryParse(e, out episode) || episode < 0)
			{
				return new SubtitleInfo[] { };
			}

			return GetList(filter, title, season, episode);
		}

		private SubtitleInfo[] GetList(SearchFilter[] filter, string title, short season, short episode)
		{
			var rawTitle = NormalizeTitle(title);
			// The site is queried with the title as given, but results are compared against the
			// normalized form computed above.
			var url = String.Format("http://www.tvsubtitles.net/search.php?q={0}", HttpUtility.UrlEncode(title));
			using (var wc = CreateWebClient(GetTimeout(filter)))
			{
				// Each match needs its own Search heading and captures the first list item after
				// the results heading that follows it.
				var m = Regex.Matches(wc.DownloadString(url), @"<h2>Search</h2>.*?>Search results<.*?<ul.*?<li(?<result>.*?)</li>.*?</ul>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				foreach (Match item in m)
				{
					var content = item.Groups["result"].Value;
					if (!String.IsNullOrWhiteSpace(content))
					{
						var m2 = Regex.Match(content, @"<a.*?href=""(?<link>.*?)"".*?>(?<title>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
						if (m2.Success)
						{
							var t = m2.Groups["title"].Value;
							if (!String.IsNullOrWhiteSpace(t))
							{
								// Text from the first parenthesis on is dropped, so "Show (2005)"
								// becomes "Show" before normalizing.
								var ix = t.IndexOf('(');
								if (ix >= 0)
								{
									t = t.Substring(0, ix);
								}
								t = t.Trim();
								t = NormalizeTitle(t);
								// The first result whose title matches wins, and later results are
								// never examined.
								if (String.Compare(t, rawTitle, StringComparison.OrdinalIgnoreCase) == 0)
								{
									var l = m2.Groups["link"].Value;
									var qq = GetSeason(filter, wc, l, title, season, episode);
									return qq;
								}
							}
						}
					}
				}
			}
			return new SubtitleInfo[] { };
		}

		private SubtitleInfo[] GetSeason(SearchFilter[] filter, CompressionWebClient wc, string link, string title, short season, short episode)
		{
			// The pattern's dot matches any character, and the extension is removed so
			// "tvshow-12.html" becomes "tvshow-12"; for season 3 the next line builds
			// "tvshow-12-3.html".
			link = Regex.Replace(link, ".html", String.Empty, RegexOptions.IgnoreCase).Trim();
			link = String.Format("http://www.tvsubtitles.net/{0}-{1}.html", link, season);
			var m = Regex.Match(wc.DownloadString(link), @"<table.*?<th.*?<b>#</b>(?<episodes>.*?)</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (m.Success)
			{
				var content = m.Groups["episodes"].Value;
				if (!String.IsNullOrWhiteSpace(content))
				{
					// Only the episode is zero-padded, so season 3 episode 5 matches a cell
					// reading "3x05", and season 10 episode 12 matches "10x12".
					m = Regex.Match(content, String.Format(@"<tr.*?<td>{0}x{1:00}</td>.*?<a.*?href=""(?<link>.*?)"".*?</a>", season, episode), RegexOptions.IgnoreCase | RegexOptions.Singleline);
					if (m.Success)
					{
						var l = m.Groups["link"].Value;
						if (!String.IsNullOrWhiteSpace(l))
						{
							return GetEpisode(filter, wc, l, title, season, episode);
						}
					}
				}
			}
			return new SubtitleInfo[] { };
		}

		private SubtitleInfo[] GetEpisode(SearchFilter[] filter, CompressionWebClient wc, string link, string title, short season, short episode)
		{
			link = String.Format("http://www.tvsubtitles.net/{0}", link);
			// Each anchor whose href starts with "/subtitle-" yields a fragment beginning right
			// after that prefix, which is where the id is read from.
			var m = Regex.Matches(wc.DownloadString(link), @"<a.*?href=""/subtitle-(?<content>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			var si = new List<SubtitleInfo>();
			foreach (Match item in m)
			{
				var fragment = item.Groups["content"].Value;
				var s = ParseDetails(filter, fragment, title, season, episode);
				if (s != null)
				{
					si.Add(s);
				}
			}
			return si.ToArray();
		}

		private SubtitleInfo ParseDetails(SearchFilter[] filter, string fragment, string title, short season, short episode)
		{
			try
			{
				// One pattern reads the id, red and green vote counts, flag image name, release
				// name, upload time, author and download count; if any part is absent, the entry
				// is skipped by returning null.
				var m = Regex.Match(fragment, @"(?<id>\d*?)\.html.*?<.*?style=""color.*?red"">(?<bad>\d*).*?/.*?<.*?style=""color.*?green"">(?<good>\d*)<.*?<img.*?images/flags/(?<lang>.*?)\.gif.*?>(?<release>.*?)</h5>.*?title=""uploaded"".*?<small.*?>(?<uploaded>.*?)</small>.*?title=""author"".*?<small.*?>(?<publisher>.*?)</small>.*?<img.*?title=""downloaded"".*?>.*?(?<downloads>\d*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				if (!m.Success)
				{
					return null;
				}
				var lang = MapLanguage(m.Groups["lang"].Value.Trim());
				if (lang == Language.Invalid)
				{
					return null;
				}
				var id = m.Groups["id"].Value;
				// The vote groups may capture an empty string, which int.Parse rejects with an
				// exception; the catch below then drops the entry.
				var bad = int.Parse(m.Groups["bad"].Value);
				var good = int.Parse(m.Groups["good"].Value);
				var release = HttpUtility.HtmlDecode(m.Groups["release"].Value).Trim();
				var uploaded = m.Groups["uploaded"].Value.Trim();
				var pub = HttpUtility.HtmlDecode(m.Groups["publisher"].Value).Trim();
				if (String.IsNullOrWhiteSpace(pub))
				{
					// A blank author is shown as "anonymous".
					pub = "anonymous";
				}
				int downloads = int.Parse(m.Groups["downloads"].Value);
				var si = new SubtitleInfo();
				si.Language = lang;
				// The year comes from the search filter, not from the page; a non-numeric value
				// throws and drops the entry.
				var sy = GetFilterScalar(filter, typeof(SearchFilterYear), null);
				if (!String.IsNullOrWhiteSpace(sy))
				{
					si.Year = int.Parse(sy);
				}
				si.Downloads = downloads;
				si.Season = season;
				si.Episode = episode;
				si.Title = title;
				si.Id = id;
				if (!String.IsNullOrWhiteSpace(release))
				{
					si.Releases = new string[] { release };
				}
				si.Publisher = pub;
				DateTime dt;
				// Expects a two-digit day, month and year followed by 24-hour time; text that does
				// not fit leaves PublishDate unset.
				if (!String.IsNullOrWhiteSpace(uploaded) && DateTime.TryParseExact(uploaded, "dd.MM.yy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
				{
					si.PublishDate = dt;
				}

				// The share of good votes is mapped onto 1 to 5, for example 3 good and 1 bad
				// gives 0.75 * 4 + 1 = 4; with no votes at all, Rating is left unset.
				var r = bad + good;
				if (r > 0)
				{
					var rr = (1f * good) / (1f * r);
					rr *= 4f;
					rr++;
					si.Rating = rr;
				}
				return si;
			}
			catch (Exception ex)
			{
				PluginManager.OnLogExceptionEvent(typeof(TvSubtitles), "ParseDetails", ex);
				return null;
			}
		}

		/// <summary>
		/// Maps the site's flag image name to a Language, ignoring case; "br" means Brazilian
		/// Portuguese and "gr" Greek, and any other name gives Invalid, which ParseDetails treats
		/// as a reason to skip the entry.
		/// </summary>
		private static Language MapLanguage(string lang)
		{
			if (String.Compare(lang, "en", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.English;
			}
			if (String.Compare(lang, "es", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Spanish;
			}
			if (String.Compare(lang, "fr", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.French;
			}
			if (String.Compare(lang, "gr", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Greek;
			}
			if (String.Compare(lang, "ar", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Arabic;
			}
			if (String.Compare(lang, "hu", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Hungarian;
			}
			if (String.Compare(lang, "pt", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Portuguese;
			}
			if (String.Compare(lang, "ro", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Romanian;
			}
			if (String.Compare(lang, "it", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Italian;
			}
			if (String.Compare(lang, "de", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.German;
			}
			if (String.Compare(lang, "br", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.PortugueseBrazil;
			}
			if (String.Compare(lang, "ru", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Russian;
			}
			if (String.Compare(lang, "pl", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Polish;
			}
			if (String.Compare(lang, "nl", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Dutch;
			}
			if (String.Compare(lang, "fi", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Finnish;
			}
			if (String.Compare(lang, "bg", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return Language.Bulgarian;
			}

			return Language.Invalid;
		}

		/// <summary>
		/// Every request sends the provider's user agent and decodes pages as UTF-8; the timeout is
		/// set only when one is given.
		/// </summary>
		protected CompressionWebClient CreateWebClient(int? timeout)
		{
			var wc = new CompressionWebClient();
			wc.Headers.Add("User-Agent", UserAgent);
			if (timeout.HasValue)
			{
				wc.Timeout = timeout.Value;
			}
			wc.Encoding = Encoding.UTF8;
			return wc;
		}

		/// <summary>
		/// No timeout is passed, so the download uses the client's default.
		/// </summary>
		public byte[] DownloadById(string id)
		{
			using (var wc = CreateWebClient(null))
			{
				var url = String.Format("http://www.tvsubtitles.net/download-{0}.html", id);
				return wc.DownloadData(url);
			}
		}

		/// <summary>
		/// No URL is offered; the content is fetched directly through DownloadById instead.
		/// </summary>
		public string GetDownloadUrl(string id)
		{
			return null;
		}

		public SubtitleProviderDownloadType DownloadType
		{
			get { return SubtitleProviderDownloadType.DirectDownload; }
		}

		public SubtitleAction[] GetActions(string id)
		{
			// The only action offered is a link to the site's home page.
			return new SubtitleAction[] { GetVisitHomePage("http://www.tvsubtitles.net/") };
		}
		#region ISubtitleProviderInfo Members

		public string ShortName
		{
			get { return "TVsubtitles.net"; }
		}

		public string Info
		{
			get { return "TV Series subtitles in various languages"; }
		}

		public Version Version
		{
			get { return new Version(1, 0, 0); }
		}

		public Types.SubtitleProvider Provider
		{
			get { return Types.SubtitleProvider.TVsubtitles; }
		}

		#endregion
	}
}
