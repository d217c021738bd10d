/*
 * Searches a Dutch subtitle site for movies by scraping its HTML search page, and downloads
 * subtitle files by id. Search checks the filters and fetches the results page, and ParseResults
 * turns each listed Dutch subtitle into a SubtitleInfo while remembering its id and URL path in
 * _dictDownloadUrl. DownloadById depends on that map, so it only works for ids returned by a
 * Search on the same instance, and each new Search discards the ids of the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn
{
    public class Ondertitel : BaseSubtitleProvider, ISubtitleProvider, ISubtitleProviderInfo
    {

        #region ISubtitleProvider Members
        public const int Popularity = 75;


        /// <summary>
        /// Maps a subtitle id to the path segment of its info page; filled by ParseResults and read
        /// by DownloadById.
        /// </summary>
        private Dictionary<string, string> _dictDownloadUrl = new Dictionary<string, string>();

        public SubtitleBasicInfo[] Search(string title, SearchFilter[] filter, out string error)
        {
            error = null;

            // Any non-blank season or episode filter yields no results, since only movies are
            // searched.
            if (!string.IsNullOrWhiteSpace(GetFilterScalar(filter, typeof(SearchFilterSeason))) ||
                !string.IsNullOrWhiteSpace(GetFilterScalar(filter, typeof(SearchFilterEpisode))))
                return new SubtitleInfo[0]; // movies only

                
            // Without a Dutch language filter the site is not queried at all.
            if (!(from sfl in filter.OfType<SearchFilterLanguage>() where sfl.Language == Language.Dutch select sfl).Any())
                return new SubtitleInfo[0];

            // Cleared before the request, so if the download throws the map stays empty and ids
            // from the earlier search no longer download.
            _dictDownloadUrl.Clear();
            string searchResultsHtml = GetSearchResults(title, filter);

            // Year stays -1 when the filter is missing or not a number; that value is copied to
            // every result.
            int yearInt = -1;
            string year = GetFilterScalar(filter, typeof(SearchFilterYear));
            if (!string.IsNullOrWhiteSpace(year) && !int.TryParse(year, out yearInt))
                yearInt = -1;
            return ParseResults(searchResultsHtml,yearInt);
        }

        private string GetSearchResults(string title, SearchFilter[] filter)
        {
            using (var wc = CreateWebClient(GetTimeout(filter)))
            {
                return wc.DownloadString(string.Format("http://ondertitel.com/zoeken.php?trefwoord={0}&zoeken=",HttpUtility.UrlEncode(title)));
            }
        }
        private SubtitleInfo[] ParseResults(string html, int year)
        {
            var l = new List<SubtitleInfo>();
            // Each list item whose class starts with subtitle-title holds one result; Singleline
            // lets the lazy group span line breaks.
            var r = new Regex(@"<li class=""subtitle-title.*?>(?<subDetails>.*?)</li>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (Match m in r.Matches(html))
            {
                if (!m.Success)
                    continue;
                var gid = m.Groups["subDetails"];
                if (gid == null || !gid.Success)
                    continue;

                var sd = gid.Value;
                // Items without the Dutch flag image in their markup are skipped.
                if (sd.IndexOf("Nx11xnederlandse_vlag", StringComparison.OrdinalIgnoreCase) < 0)
                    continue; // Dutch only

                // Captures the info page path and numeric id from the link, the link text as
                // title, the italic details line, and the digits of the IMDb link; entries missing
                // any of these, including the IMDb link, do not match and are skipped.
                Match m2 = Regex.Match(sd, @"href=""/ondertitels/info/(?<dlRelPath>.*?)/(?<id>\d*?).html.*?"">(?<title>.*?)<.*?<br>.*?<i>(?<details>.*?)</i>.*?<a\shref=""http://www.imdb.com/title/tt(?<imdbId>\d+)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!m2.Success)
                    continue;
                var id = m2.Groups["id"].Value.Trim();
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                string dlRelPath = m2.Groups["dlRelPath"].Value.Trim(new[] { ' ', '/' });
                if (string.IsNullOrWhiteSpace(dlRelPath))
                    continue;
                var title = HttpUtility.HtmlDecode(m2.Groups["title"].Value.Trim()).Trim();
                if (string.IsNullOrWhiteSpace(title))
                    continue;

                // Only digits are captured, so the tt prefix is added back: 0012345 becomes
                // tt0012345.
                var s = m2.Groups["imdbId"].Value.Trim(); // imdb
                if (string.IsNullOrWhiteSpace(s))
                    s = null;
                else
                    s = string.Format("tt{0}", s);

                var details = m2.Groups["details"].Value.Trim();
                string release = null;

                int? hits = null;
                byte parts = 1;
                if (string.IsNullOrWhiteSpace(details))
                    details = null;
                else
                {
                    // Details read as release, a bar, then a count and hits; for
                    // "Movie.2010.DVDRip 2 CD | 345 hits" the release is the text before the bar
                    // and hits is 345. If this pattern fails, release and hits stay null.
                    m2 = Regex.Match(details, @"(?<release>.*?)\|.*?(?<hits>\d*?)\shits", RegexOptions.IgnoreCase);
                    if (m2.Success)
                    {
                        if (m2.Groups["release"].Success)
                        {
                            release = HttpUtility.HtmlDecode(m2.Groups["release"].Value.Trim()).Trim();
                            if (string.IsNullOrWhiteSpace(release))
                                release = null;
                            else
                            {
                                // A number before " CD" gives the media count and is cut from the
                                // release: "Movie.2010.DVDRip 2 CD" becomes "Movie.2010.DVDRip"
                                // with parts 2. A bare " CD" or a count above 255 fails to parse
                                // and leaves parts at 1.
                                var m3 = Regex.Match(release, @"(?<parts>\d*?)\sCD", RegexOptions.IgnoreCase);
                                if (m3.Success)
                                {
                                    if (m3.Groups["parts"].Success)
                                    {
                                        if (byte.TryParse(m3.Groups["parts"].Value, out parts))
                                            release = release.Replace(string.Format("{0} CD", parts), string.Empty).TrimEnd();
                                        else
                                            parts = 1;


                                    }
                                }
                            }
                        }
                        int i;
                        if (m2.Groups["hits"].Success && int.TryParse(m2.Groups["hits"].Value.Trim(), out i))
                            hits = i;
                    }
                }

                var subInfo = new SubtitleInfo
                                  {
                                      Id = id,
                                      Title = title,
                                      Releases = string.IsNullOrWhiteSpace(release) ? new string[0] : new[] { release },
                                      Downloads = hits,
                                      Language = Language.Dutch,
                                      Publisher = "Unknown",
                                      MediaCount = parts,
                                      Imdb = s,
                                      Year = year
                                  };


                  
                // For a duplicate id the first path seen is kept, but every matching item is still
                // added to the results.
                if (!_dictDownloadUrl.ContainsKey(id))
                    _dictDownloadUrl.Add(id, dlRelPath);

                l.Add(subInfo);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Builds a client with the shared user agent and UTF-8 decoding for page text; a null
        /// timeout keeps the client default.
        /// </summary>
        protected CompressionWebClient CreateWebClient(int? timeout)
        {
            var wc = new CompressionWebClient();
            wc.Headers.Add("User-Agent", UserAgent);

            if (timeout != null)
                wc.Timeout = timeout;
            wc.Encoding = Encoding.UTF8;

            return wc;
        }

        /// <summary>
        /// Downloads through two requests: the info page built from the remembered path, then the
        /// download link found on it. Returns null when the id was not found by the last Search or
        /// the link is absent from the page.
        /// </summary>
        public byte[] DownloadById(string id)
        {
            if (!_dictDownloadUrl.ContainsKey(id))
                return null; // search first
            var path = _dictDownloadUrl[id];


            var viewUrl = string.Format("http://ondertitel.com/ondertitels/info/{0}/{1}.html", path, id);

            using (var wc = CreateWebClient(null))
            {
                var html = wc.DownloadString(viewUrl);
                // The link is located by its fixed prefix with this id and taken up to the closing
                // quote, so extra query arguments are kept: "/srt_download_unz.php?id=7&x=1"
                // becomes srt_download_unz.php?id=7&x=1 after trimming slashes.
                string textToFind = string.Format("/srt_download_unz.php?id={0}", id);
                var ip = html.IndexOf(textToFind, StringComparison.Ordinal);
                if (ip < 0)
                    return null;
                var p2 = html.IndexOf('"', ip + textToFind.Length);
                if (p2 < 0)
                    return null;

                var dlRelPath = html.Substring(ip, p2 - ip).Trim(new[] {' ', '/'});
                return wc.DownloadData(string.Format("http://ondertitel.com/{0}", dlRelPath));
            }
        }

        /// <summary>
        /// Always null; with DownloadType File this provider delivers content through DownloadById.
        /// </summary>
        public string GetDownloadUrl(string id)
        {
            return null;
        }

        public SubtitleProviderDownloadType DownloadType
        {
            get { return SubtitleProviderDownloadType.File; }
        }

        public SubtitleAction[] GetActions(string id)
        {
            return new[]
                       {
                           GetVisitHomePage("http://ondertitel.com/")                           
                       };
        }

        #endregion

        #region ISubtitleProviderInfo Members

        public string ShortName
        {
            get { return "Ondertitel.com"; }
        }

        public string Info
        {
            get { return "mostly Dutch subtitles (currently only movies are supported)"; }
        }

        public Version Version
        {
            get { return new Version(1, 0, 0); }
        }


        public Types.SubtitleProvider Provider { get { return Types.SubtitleProvider.Ondertitel; } }
        #endregion
    }
}
