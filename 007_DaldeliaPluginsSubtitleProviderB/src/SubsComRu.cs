using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn
{
    /// <summary>
    /// Subtitle provider for Russian language.
    /// http://subs.com.ru/
    /// </summary>
    public class SubsComRu : BaseSubtitleProvider, ISubtitleProvider, ISubtitleProviderInfo
    {
        /// <summary>
        /// Fixed ranking weight for this source; the code here only exposes it.
        /// </summary>
        public const int Popularity = 71;
        /// <summary>
        /// These are regex patterns applied case-insensitively, not whole words. "the" is also
        /// removed from inside words, for example "Other" becomes "Or" before comparison.
        /// </summary>
        private static readonly string[] _IGNORE_WORDS =
        {
            "the",
            "'s",
        };

        #region ISubtitleProvider Members

        /// <summary>
        /// Searches the specified title.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public SubtitleBasicInfo[] Search(string title, SearchFilter[] filter, out string error)
        {
            error = null;

            var subtitles = new List<SubtitleInfo>();

            // Only Russian searches are served. The early exits below mean any season or episode
            // filter also returns empty, so only film searches reach the site.
            var ok = filter.OfType<SearchFilterLanguage>().Any(sfl => sfl.Language == Language.Russian);

            if (!ok)
                return subtitles.ToArray();

            var tempS = GetFilterScalar(filter, typeof(SearchFilterSeason));

            if (!String.IsNullOrWhiteSpace(tempS))
                return subtitles.ToArray();

            var tempE = GetFilterScalar(filter, typeof(SearchFilterEpisode));

            if (!String.IsNullOrWhiteSpace(tempE))
                return subtitles.ToArray();

            var html = GetVideosList(title, filter);

            return ParseResults(html, title, filter);
        }

        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <returns></returns>
        private string GetVideosList(string title, SearchFilter[] filter)
        {
            using (var wc = CreateWebClient(GetTimeout(filter)))
            {
                var newTitle = NormalizeTitle(title);

                // The normalized title is sent. The raw title is kept for matching the results.
                return wc.DownloadString(String.Format("http://subs.com.ru/index.php?e=search&sq={0}", HttpUtility.UrlEncode(newTitle)));
            }
        }

        /// <summary>
        /// Two titles match only when each word of one appears in the other, ignoring case,
        /// punctuation and the ignore patterns. "Alien: The Return" and "return alien" match, while
        /// "Alien" and "Alien 3" do not. An empty or blank title never matches.
        /// </summary>
        private bool AllWordsFound(string title1, string title2)
        {
            if (String.IsNullOrWhiteSpace(title1))
                return false;

            if (String.IsNullOrWhiteSpace(title2))
                return false;

            // replace all , . - ! :
            const string strPattern = @"[,\.!\-:]";

            title1 = Regex.Replace(title1, strPattern, String.Empty);
            title2 = Regex.Replace(title2, strPattern, String.Empty);

            // remove some ignore words
            foreach (var regex in _IGNORE_WORDS)
            {
                title1 = Regex.Replace(title1, regex, String.Empty, RegexOptions.IgnoreCase);
                title2 = Regex.Replace(title2, regex, String.Empty, RegexOptions.IgnoreCase);
            }

            // split by space
            var title1Words = title1.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var title2Words = title2.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // check for each word

            // first check if ALL words from the source title are found in the target
            if (!WordFound(title1Words, title2Words)) 
                return false;

            // now, do the reverse - find ALL words from the target in the source title
            if (!WordFound(title2Words, title1Words))
                return false;

            // all the checks passed
            return true;
        }

        /// <summary>
        /// Returns true when every source word has a case-insensitive equal in the target. An empty
        /// source list therefore returns true.
        /// </summary>
        private static bool WordFound(string[] sourceWords, string[] targetWords)
        {
            for (var i = 0; i < sourceWords.Length; i++)
            {
                var sw = sourceWords[i].Trim();

                var found = false;
                for (var j = 0; j < targetWords.Length; j++)
                {
                    var tw = targetWords[j].Trim();

                    if (String.Compare(sw, tw, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    return false;
            }

            // all the checks passed
            return true;
        }

        /// <summary>
        /// Parses the results.
        /// </summary>
        /// <param name="html">The HTML.</param>
        /// <returns></returns>
        private SubtitleInfo[] ParseResults(string html, string title, SearchFilter[] filter)
        {
            var subtitles = new List<SubtitleInfo>();

            // content div
            var match = Regex.Match(html, @">Результаты поиска: Страницы(?<content>.*?)>Форумы", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (match == null || !match.Success || !match.Groups["content"].Success)
                return subtitles.ToArray();

            html = match.Groups["content"].Value;

            // get each table row, and then get the title + date from that
            foreach (Match m in Regex.Matches(html, @"<tr>(?<subDetails>.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                if (m.Success)
                {
                    Group subGroup = m.Groups["subDetails"];

                    if (subGroup != null && subGroup.Success)
                    {
                        // Only rows that link to the Russian list yield a match. The date is the
                        // last run of digits and slashes before the cell closes.
                        var subMatch = Regex.Match(subGroup.Value, @"<td.*?<a href=""page.php\?id=(?<id>\d+).*?>(?<title>.*?)</a>.*?<a href=""list.php\?c=rus"".*?>(?<date>[\d/]+)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                        if (subMatch.Success)
                        {
                            var id = subMatch.Groups["id"].Value.Trim();

                            if (!String.IsNullOrWhiteSpace(id))
                            {
                                var t = HttpUtility.HtmlDecode(subMatch.Groups["title"].Value.Trim()).Trim();

                                // skip it if our title isn't even in the search!
                                if (String.IsNullOrWhiteSpace(t) || !AllWordsFound(title, t))
                                    continue;

                                var publishedString = subMatch.Groups["date"].Value.Trim();

                                DateTime? published = null;

                                DateTime d;
                                // Dates are day first, for example 03/11/2009 is 3 November.
                                // Unparsable dates leave PublishDate unset.
                                if (!String.IsNullOrWhiteSpace(publishedString) && DateTime.TryParseExact(publishedString, @"dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d))
                                    published = d;

                                var subtitle = new SubtitleInfo();

                                // The year comes from the filter and is not checked against the
                                // page. Every kept row gets the same year.
                                var yearString = GetFilterScalar(filter, typeof(SearchFilterYear));

                                int year;
                                if (!String.IsNullOrWhiteSpace(yearString) && Int32.TryParse(yearString, out year))
                                    subtitle.Year = year;

                                subtitle.Id = id; 
                                subtitle.Title = t;
                                subtitle.Releases = new string[] { }; // not provided
                                subtitle.Language = Language.Russian;
                                subtitle.Publisher = "Unknown";

                                if (published.HasValue)
                                    subtitle.PublishDate = published.Value;

                                subtitles.Add(subtitle);
                            }
                        }
                    }
                }
            }

            return subtitles.ToArray();
        }

        /// <summary>
        /// Creates the web client.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        protected CompressionWebClient CreateWebClient(int? timeout)
        {
            var wc = new CompressionWebClient();
            wc.Headers.Add("User-Agent", UserAgent);

            if (timeout.HasValue)
                wc.Timeout = timeout.Value;

            // HTML is supposedly in ISO as per <meta http-equiv="Content-Type" content="text/html; charset=utf-8"> header
            // nevertheless it is actually UTF8!
            wc.Encoding = System.Text.Encoding.UTF8;

            return wc;
        }

        /// <summary>
        /// Downloads the by id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public byte[] DownloadById(string id)
        {
            using (var wc = CreateWebClient(null))
            {
                // Cookies from the page response must be captured, because the download link is
                // refused without the session.
                wc.SetCookies = true;

                // use this page to link us to the download caller
                var url = String.Format("http://subs.com.ru/page.php?id={0}", id);

                // get the subtitle page so we can capture the cookie
                wc.DownloadString(url);

                var cookie = wc.Cookie;

                // fix the cookie as we need to send ONLY the PHP session
                if (cookie != null)
                {
                    // Only the first name=value pair, up to the first semicolon, is sent back. A
                    // cookie string with no semicolon is not sent at all.
                    var semicolon = cookie.IndexOf(';');

                    if (semicolon >= 0)
                    {
                        cookie = cookie.Substring(0, semicolon) + ";";
                        wc.Headers.Add("Cookie", cookie);
                    }
                }

                // http://subs.com.ru/page.php?id=188240&a=dl
                url += "&a=dl";

                // download it
                return wc.DownloadData(url);
            }
        }

        /// <summary>
        /// Gets the download URL.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public string GetDownloadUrl(string id)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Gets the type of the download.
        /// </summary>
        /// <value>The type of the download.</value>
        public SubtitleProviderDownloadType DownloadType
        {
            get
            {
                return SubtitleProviderDownloadType.Subtitle;
            }
        }

        /// <summary>
        /// Gets the actions.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public SubtitleAction[] GetActions(string id)
        {
            return new[]
            {
                GetVisitHomePage("http://subs.com.ru/")
            };
        }

        #region ISubtitleProviderInfo Members

        /// <summary>
        /// Gets the short name.
        /// </summary>
        /// <value>The short name.</value>
        public string ShortName
        {
            get { return "subs.com.ru"; }
        }

        public string Info
        {
            get { return "Russian subtitles for movies"; }
        }

        public Version Version
        {
            get { return new Version(1, 0, 0); }
        }

        public Types.SubtitleProvider Provider
        {
            get { return Types.SubtitleProvider.SubsComRu; }
        }

        #endregion
    }
}
