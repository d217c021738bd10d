/*
 * Searches a Swedish subtitle site by IMDb id by scraping its archive page, and downloads subtitle
 * files by id directly. Search requires a Swedish language filter; GetSearchResults needs an IMDb
 * filter starting with tt and otherwise returns null, which ParseResults turns into an empty
 * result. ParseResults reads the Swedish section of the page, parses each row, strips season and
 * episode tags from titles, and applies the season and episode filters. No state is kept between
 * calls.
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
    public class Undertexter : BaseSubtitleProvider,ISubtitleProvider, ISubtitleProviderInfo
    {

        #region ISubtitleProvider Members

        public const int Popularity = 72;

        public SubtitleBasicInfo[] Search(string title, SearchFilter[] filter, out string error)
        {
            error = null;

            // Without a Swedish language filter no request is made.
            if (!(from sfl in filter.OfType<SearchFilterLanguage>() where sfl.Language == Language.Swedish select sfl).Any())
                return new SubtitleInfo[0];

            
            string searchResultsHtml = GetSearchResults(title, filter, 1);

            int yearInt = -1;
            string year = GetFilterScalar(filter, typeof(SearchFilterYear));
            if (!string.IsNullOrWhiteSpace(year) && !int.TryParse(year, out yearInt))
                yearInt = -1;
            return ParseResults(searchResultsHtml, filter,yearInt);
        }

        private string GetSearchResults(string title, SearchFilter[] filter, int page)
        {
            var imdb = GetFilterScalar(filter, typeof(SearchFilterImdb));
            // The query uses only the IMDb filter, not the title; a missing value or one without
            // the tt prefix skips the request.
            if (string.IsNullOrWhiteSpace(imdb) || !imdb.StartsWith("tt", StringComparison.OrdinalIgnoreCase))
                return null;

            var sb = new StringBuilder();


            sb.AppendFormat("http://www.undertexter.se/?p=soek&add=arkiv&str={0}", HttpUtility.UrlEncode(imdb));

            using (var wc = CreateWebClient(GetTimeout(filter)))
            {
                return wc.DownloadString(sb.ToString());
            }
        }
        private SubtitleInfo[] ParseResults(string html, SearchFilter[] filter, int year)
        {
            var l = new List<SubtitleInfo>();
            if (string.IsNullOrWhiteSpace(html))
                return l.ToArray();

            // Only the part between the Svenska undertexter heading and the Översatta serier label
            // is parsed; if either marker is missing, nothing is returned.
            var m = Regex.Match(html, @"<table.*?<b>.*?Svenska undertexter.*?</b>(?<content>.*?)Översatta serier:", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (m == null || !m.Success || !m.Groups["content"].Success)
                return l.ToArray();

            string content = m.Groups["content"].Value;
            
            // Each result row starts with a 50-pixel-wide cell and ends at a spacer image; the
            // text in between holds one subtitle's details.
            var r = new Regex(@"<tr>\s*?<td width=""50""(?<subDetails>.*?)<td width=""355"">.*?bilder/spacer.gif", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (Match m2 in r.Matches(content))
            {
                if (!m2.Success)
                    continue;
                var gid = m2.Groups["subDetails"];
                if (gid == null || !gid.Success)
                    continue;

                // Pulls the id from the link URL, the bold title, the disc count in "(n cd)", the
                // download count after Nedladdningar:, and the release text after the line break;
                // rows lacking any part are skipped.
                m = Regex.Match(gid.Value, @"</td>\s*?<td.*?<a href=""http://www.undertexter.se/(?<id>\d+).*?<b>(?<title>.*?)</b>\s*?</a>\s*?</td>.*?<tr>.*?</a>\s*?\((?<discs>\d+)\s*?cd\).*?Nedladdningar:\s*?(?<downloads>\d+).*?><br>(?<release>.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!m.Success)
                    continue;
                var id = m.Groups["id"].Value.Trim();
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                var title = HttpUtility.HtmlDecode(m.Groups["title"].Value.Trim()).Trim();
                if (string.IsNullOrWhiteSpace(title))
                    continue;


                var discs = m.Groups["discs"].Value.Trim();
                if (string.IsNullOrWhiteSpace(discs))
                    continue;
                byte mediaCount;
                if (!byte.TryParse(discs, out mediaCount))
                    mediaCount = 0;
                // Only one- or two-disc subtitles are kept; an unparseable count becomes 0 and is
                // dropped as well.
                if (mediaCount < 1 || mediaCount > 2)
                    continue;


                // A missing or unparseable download count ends as -1, which becomes a null
                // Downloads below.
                int downloads = -1;
                if (m.Groups["downloads"].Success && !int.TryParse(m.Groups["downloads"].Value, out downloads))
                    downloads = -1;




                var release = HttpUtility.HtmlDecode(m.Groups["release"].Value.Trim()).Trim();


                // if tv show, remove season and episode tag from title
                m = Regex.Match(title, @"S(?<season>\d+)\s*?E(?<episode>\d+)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                // For a title "Show S02E05 Pilot" the season is 2 and the episode 5, and the title
                // becomes "Show Pilot" once the tag is removed and double spaces collapse. A
                // season below 1 or an unparseable number resets both to 0 and leaves the title
                // unchanged.
                short season = 0, episode = 0;
                if (m.Success && m.Groups["season"].Success && m.Groups["episode"].Success)
                {

                    if (short.TryParse(m.Groups["season"].Value, out season) && season >= 1)
                    {
                        if (short.TryParse(m.Groups["episode"].Value, out episode) && episode >= 0)
                        {
                            title = Regex.Replace(title, @"S(?<season>\d+)\s*?E(?<episode>\d+)", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase).Trim();
                            title = Regex.Replace(title, @"\s{2,}", " ");
                        }
                        else
                            season = episode = 0;
                    }
                    else
                        season = episode = 0;

                }



                // check filter
                var s = GetFilterScalar(filter, typeof(SearchFilterSeason));
                // A season or episode filter must equal the parsed value exactly, so movies
                // (season 0) are dropped by any season filter above 0, and a non-numeric filter
                // drops every row.
                int intSeason;
                if (!string.IsNullOrWhiteSpace(s) && (!int.TryParse(s, out intSeason) || intSeason != season))
                    continue;
                s = GetFilterScalar(filter, typeof(SearchFilterEpisode));
                int intEpisode;
                if (!string.IsNullOrWhiteSpace(s) && (!int.TryParse(s, out intEpisode) || intEpisode != episode))
                    continue;

                var subInfo = new SubtitleInfo
                {
                    Id = id,
                    Title = title,
                    Releases = string.IsNullOrWhiteSpace(release) ? new string[0] : new[] { release },
                    Downloads = downloads >= 0 ? downloads : (int?)null,
                    Language = Language.Swedish,
                    Publisher = "Unknown",
                    MediaCount = mediaCount
                };

                // A year of -1 from Search leaves Year unset.
                if (year > 0)
                    subInfo.Year = year;

                subInfo.Season = season;
                subInfo.Episode = episode;
                l.Add(subInfo);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Pages are decoded as ISO-8859-1 so that Swedish letters such as Ö match the patterns in
        /// ParseResults.
        /// </summary>
        protected CompressionWebClient CreateWebClient(int? timeout)
        {
            var wc = new CompressionWebClient();
            wc.Headers.Add("User-Agent", UserAgent);

            if (timeout != null)
                wc.Timeout = timeout;

            wc.Encoding = Encoding.GetEncoding("iso-8859-1");

            return wc;
        }

        /// <summary>
        /// Downloads the file with a single request by id; no prior Search is needed.
        /// </summary>
        public byte[] DownloadById(string id)
        {
            using (var wc = CreateWebClient(null))
            {
                return wc.DownloadData(string.Format("http://www.undertexter.se/laddatext.php?id={0}",id));
            }
        }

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
                           GetVisitHomePage("http://www.undertexter.se/")                           
                       };
        }

        #endregion

        #region ISubtitleProviderInfo Members

        public string ShortName
        {
            get { return "Undertexter.se"; }
        }

        public string Info
        {
            get { return "Swedish subtitles"; }
        }

        public Version Version
        {
            get { return new Version(1, 0, 0); }
        }


        public Types.SubtitleProvider Provider { get { return Types.SubtitleProvider.Undertexter; } }
        #endregion
    }
}
