/*
 * Searches a Chinese and Japanese subtitle site by scraping its HTML pages. Search reads the
 * season, episode and year filters, GetSearchResults builds a query such as "Title S01E02" and
 * downloads the result page, and ParseResults pulls each entry out with regular expressions,
 * keeping only entries whose single language label maps to Chinese or Japanese. DownloadById
 * fetches the entry's info page, takes a second number from its script download link and downloads
 * the file from a URL built from both numbers. No state is kept between calls; each request
 * creates and disposes its own web client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn
{
    /// <summary>
    /// Subtitle provider for Chinese language.
    /// </summary>
    public class Subom : BaseSubtitleProvider, ISubtitleProvider, ISubtitleProviderInfo
    {
        public const int Popularity = 65;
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
            // Always null here; network failures reach the caller as exceptions from the web
            // client, and an empty array means there were no matches.
            error = null;

            var subtitles = new List<SubtitleInfo>();

            // A request goes out only if at least one language filter asks for Chinese or
            // Japanese; otherwise an empty array comes back without any network traffic.
            var ok = filter.OfType<SearchFilterLanguage>().Any(sfl => sfl.Language == Language.Chinese || sfl.Language == Language.Japanese);

            if (!ok)
                return subtitles.ToArray();

            int? season = null;

            // A season value that does not parse as an integer, for example "x", leaves season
            // null, so the query simply has no season part and the search still runs.
            var tempS = GetFilterScalar(filter, typeof(SearchFilterSeason));

            if (!String.IsNullOrWhiteSpace(tempS))
            {
                int seasonI;
                if (Int32.TryParse(tempS, out seasonI))
                    season = seasonI;
            }

            int? episode = null;

            var tempE = GetFilterScalar(filter, typeof(SearchFilterEpisode));
            if (!String.IsNullOrWhiteSpace(tempE))
            {
                int episodeI;
                if (Int32.TryParse(tempE, out episodeI))
                    episode = episodeI;
            }

            int? year = null;

            // The year is not sent to the site; ParseResults only copies it onto each result.
            var tempY = GetFilterScalar(filter, typeof(SearchFilterYear));

            if (!String.IsNullOrWhiteSpace(tempY))
            {
                int yearI;
                if (Int32.TryParse(tempY, out yearI))
                    year = yearI;
            }

            // Only the first result page is requested.
            var html = GetSearchResults(title, season, episode, filter, 1);

            // The query title is passed on so that every result carries it as its title, rather
            // than whatever the site shows.
            return ParseResults(title, year, season, episode, html);
        }

        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="season">The season.</param>
        /// <param name="episode">The episode.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="page">The page.</param>
        /// <returns></returns>
        private string GetSearchResults(string title, int? season, int? episode, SearchFilter[] filter, int page)
        {
            var sb = new StringBuilder();

            // The title goes through the base class NormalizeTitle before the season and episode
            // suffixes are appended.
            var newTitle = NormalizeTitle(title);

            sb.Append(newTitle);

            if (season.HasValue)
            {
                // The "00" format pads to two digits: season 3 gives " S03" and season 12 gives "
                // S12", so season 3 with episode 7 builds "Title S03E07".
                sb.AppendFormat(" S{0:00}", season.Value);
            }

            if (episode.HasValue)
            {
                // An episode without a season gives "Show E05", with a space before it.
                sb.AppendFormat(season.HasValue ? "E{0:00}" : " E{0:00}", episode.Value);
            }

            // page is not used
            var url = String.Format("http://www.subom.net/search/{0}", HttpUtility.UrlEncode(sb.ToString()));

            // The timeout taken from the filters becomes the client timeout; a null value keeps
            // the client default.
            using (var wc = CreateWebClient(GetTimeout(filter)))
            {
                return wc.DownloadString(url);
            }
        }

        /// <summary>
        /// Parses the results.
        /// </summary>
        /// <param name="html">The HTML.</param>
        /// <returns></returns>
        private SubtitleInfo[] ParseResults(string originalQueryTitle, int? year, int? season, int? episode, string html)
        {
            var subtitles = new List<SubtitleInfo>();

            // Only the text between the main container's opening tag and its end-marker comment is
            // searched. Singleline lets "." cross newlines, and the lazy ".*?" stops at the first
            // end marker. If the marker pair is missing, the result is an empty array.
            var match = Regex.Match(html, @"<div id=""main_narrow_bd"">(?<content>.*?)<!-- end of main_narrow_bd", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (match == null || !match.Success || !match.Groups["content"].Success)
                return subtitles.ToArray();

            html = match.Groups["content"].Value;

            //<div class="subs_list list_1 supported_formats text_subs"> 
            foreach (Match m in Regex.Matches(html, @"<div class=""subs_list list_.*?>(?<subDetails>.*?)</a>\s*?</div>\s*?</div>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                if (m.Success)
                {
                    // This group holds one list entry's body, up to its closing anchor and the two
                    // closing divs.
                    Group subGroup = m.Groups["subDetails"];

                    if (subGroup != null && subGroup.Success)
                    {
                        // One pattern takes the numeric id from the sinfo link, then the text
                        // after each of three labels up to the next newline (languages, releases,
                        // publisher), then the digits-and-hyphens date and the download count. Any
                        // entry whose layout differs from this simply fails to match and is
                        // skipped.
                        Match subMatch = Regex.Match(subGroup.Value, @"<a href=""http://www.subom.net/sinfo/(?<id>\d+).*?<div class=""subs_content"">.*?>语言：.*?>(?<languages>.*?)\n.*?>调校：.*?>(?<releases>.*?)\n.*?>制作人：.*?>(?<publisher>.*?)\n.*?<span class=""pre_time"">.*?(?<published>[\d-]+).*?<span>下载次数：(?<downloads>\d+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                        if (subMatch.Success)
                        {
                            var id = subMatch.Groups["id"].Value.Trim();

                            if (!String.IsNullOrWhiteSpace(id))
                            {
                                // The language text is HTML-decoded and trimmed on both sides
                                // before it is split and compared.
                                var language = HttpUtility.HtmlDecode(subMatch.Groups["languages"].Value.Trim()).Trim();

                                if (!String.IsNullOrWhiteSpace(language))
                                {
                                    // can have multiple languages
                                    var languages = language.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                    // skip it if this is a multi-language file
                                    // we can't know every combination, so skip it
                                    if (languages.Length == 1)
                                    {
                                        // assume 1 language
                                        var lang = CleanHtml(languages[0].Trim());

                                        // Entries with comma-separated languages were already
                                        // dropped, so exactly one cleaned label reaches this
                                        // mapping.
                                        Language mainLanguage;

                                        // Only these exact labels map to a language. Traditional
                                        // and simplified variants are all reported as Chinese.
                                        if (lang == "简" || lang == "繁" || lang == "中文" || lang == "繁體")
                                        {
                                            mainLanguage = Language.Chinese;
                                        }
                                        else if (lang == "日本語" || lang == "日")
                                        {
                                            mainLanguage = Language.Japanese;
                                        }
                                        else // skip it
                                        {
                                            // Any label outside the Chinese and Japanese sets
                                            // reaches a continue on every path, so the entry is
                                            // dropped.
                                            if (lang == "英简双语" || lang == "英简繁双语" || lang == "英简繁" || lang == "英简" || lang == "简繁英双语特效")
                                                continue;
                                            else if (lang.Length != 1)
                                                continue;

                                            continue;
                                        }
                                        // can have multiple releases

                                        var releasesString = HttpUtility.HtmlDecode(subMatch.Groups["releases"].Value.Trim()).Trim();

                                        string[] releases;

                                        if (String.IsNullOrWhiteSpace(releasesString))
                                            releases = new string[] { };
                                        else
                                        {
                                            // Releases are separated by a literal "<br />"; for
                                            // example "A<br />B" gives two releases, and each
                                            // piece is then passed through CleanHtml.
                                            releases = releasesString.Split(new[] { "<br />" }, StringSplitOptions.RemoveEmptyEntries);

                                            if (releases != null)
                                            {
                                                for(int i = 0; i < releases.Length; i++)
                                                    releases[i]= CleanHtml(releases[i]);
                                            }
                                        }

                                        // Leading whitespace and trailing spaces and commas are
                                        // stripped, so "Team A, " becomes "Team A"; a publisher
                                        // that ends up blank is stored as "Unknown".
                                        var publisher = HttpUtility.HtmlDecode(subMatch.Groups["publisher"].Value.Trim()).TrimStart().TrimEnd(' ', ',');

                                        if (String.IsNullOrWhiteSpace(publisher))
                                             publisher = "Unknown";
                                        else
                                            publisher = CleanHtml(publisher);

                                        var publishedString = subMatch.Groups["published"].Value.Trim();

                                        DateTime? published = null;

                                        DateTime d;
                                        // Only a four-digit year, month and day joined by hyphens
                                        // is accepted; any other shape leaves PublishDate unset
                                        // instead of failing the entry.
                                        if(!String.IsNullOrWhiteSpace(publishedString) && DateTime.TryParseExact(publishedString, @"yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d))
                                            published = d;

                                        var subtitle = new SubtitleInfo();

                                        // downloads not used for anything, but lets store it anyway
                                        var downloadsString = subMatch.Groups["downloads"].Value.Trim();

                                        int downloads;
                                        if (!String.IsNullOrWhiteSpace(downloadsString) && Int32.TryParse(downloadsString, out downloads))
                                            subtitle.Downloads = downloads;

                                        // Season and episode come from the search filters, not
                                        // from the page; Convert.ToInt16 throws for values above
                                        // 32767.
                                        if (season.HasValue)
                                            subtitle.Season = Convert.ToInt16(season.Value);

                                        if (episode.HasValue)
                                            subtitle.Episode = Convert.ToInt16(episode.Value);

                                        subtitle.Id = id;
                                        subtitle.Title = originalQueryTitle; // force to be set as the original search query
                                        subtitle.Releases = releases;
                                        subtitle.Language = mainLanguage;
                                        subtitle.Publisher = publisher;

                                        if (published.HasValue)
                                            subtitle.PublishDate = published.Value;

                                        // The year also comes from the filter and is applied to
                                        // every kept entry.
                                        if (year.HasValue)
                                        {
                                            subtitle.Year = year.Value;
                                        }

                                        subtitles.Add(subtitle);
                                    }
                                }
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
            // UserAgent comes from the base class and is sent on every request made with this
            // client.
            wc.Headers.Add("User-Agent", UserAgent);

            // DownloadById passes null here, so downloads run with the client's default timeout.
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
            // extract the download link from the download page
            var url = String.Format("http://www.subom.net/sinfo/{0}", id);

            using (var wc = CreateWebClient(null))
            {
                // The info page is fetched first because the second number needed for the download
                // link appears only in its script call.
                var html = wc.DownloadString(url);

                // doesn't always work, because the cookie is being set
                // <a href="javascript:getSubDown('75494','503869');" class="button1" target="_blank" style="width:45px;" rel="nofollow">繁</a>
                var downloadMatch = Regex.Match(html, @"<a href=.*?getSubDown\('\d+'\s*?,\s*?'(?<sid>\d+)'\)", RegexOptions.Singleline);
                // When the page has no such link, null is returned instead of an exception.
                if (!downloadMatch.Success || !downloadMatch.Groups["sid"].Success)
                    return null;

                // The link combines the entry id with the captured s_id; for the sample call in
                // the comment above, s_id would be 503869.
                var downloadLink = String.Format("http://www.subom.net/index.php?m=down&a=sub&id={0}&s_id={1}", id, downloadMatch.Groups["sid"].Value);

                // download it
                return wc.DownloadData(downloadLink);
            }
        }

        /// <summary>
        /// Gets the download URL.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public string GetDownloadUrl(string id)
        {
            // Always null; files are fetched only through DownloadById.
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
                // Downloads from this provider are reported as subtitle files.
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
            // The only action offered for any id opens the site's home page.
            return new[]
            {
                GetVisitHomePage("http://www.subom.net/")
            };
        }

        #region ISubtitleProviderInfo Members

        /// <summary>
        /// Gets the short name.
        /// </summary>
        /// <value>The short name.</value>
        public string ShortName
        {
            get { return "subom.net"; }
        }

        public string Info
        {
            get { return "Chinese subtitles"; }
        }

        public Version Version
        {
            get { return new Version(1,0,0); }
        }

        public Types.SubtitleProvider Provider
        {
            // Identifies this provider within the SubtitleProvider enumeration.
            get { return Types.SubtitleProvider.Subom; }
        }

        #endregion
    }
}
