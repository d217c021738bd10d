/*
 * Scrapes an IMDb title page with regular expressions and turns it into a fixed-width text
 * summary. GetTitle and GetInfo each download the page through WebClient, HTML-decode it and read
 * the title from the <title> element. GetInfo goes on to collect label/value pairs, a cast map and
 * a plot, then lays them out as OVERVIEW, CAST and PLOT blocks whose labels are padded with dots
 * to a common column. The only state used is the URL given to the constructor, which GetInfo
 * downloads as is. Fields missing from the page are left out rather than failing, while any
 * exception makes GetInfo retry up to three times and then return null.
 */
using System;
using System.Net;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Daldelia.Lib.IMDB
{
    public sealed class Nfo
    {
        /// <summary>
        /// The value is used directly as the download address by GetInfo, so callers pass a full
        /// URL; null or empty makes GetInfo return null.
        /// </summary>
        public Nfo(string imdb)
        {
            IMDB = imdb;
        }

        private string IMDB { get; set; }

        public bool DoNotAppendSource
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the trimmed text before the first parenthesised year in the page's
        /// &lt;title&gt;, or null when the page has no such title or any exception is thrown while
        /// downloading or decoding. For "&lt;title&gt;Name (2001/I)&lt;/title&gt;" the result is
        /// "Name".
        /// </summary>
        public static string GetTitle(string imdbUrl)
        {
            using (WebClient client = new WebClient())
            {
                for (int retry = 0; retry < 3; retry++)
                {
                    try
                    {
                        string value = client.DownloadString(imdbUrl);
                        value = HttpUtility.HtmlDecode(value);

                        Match match = Regex.Match(value, "<title>(?<title>.*?)\\((?<year>[0-9]*?)[^0-9]*?\\)</title>");
                        if (match.Groups["title"].Success)
                        {
                            return match.Groups["title"].Value.Trim();
                        }

                        return null;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the NFO text, or returns null for an empty URL or when every attempt throws. A
        /// page that downloads but matches nothing still yields text, because the IMDb Link entry
        /// is always added.
        /// </summary>
        public string GetInfo()
        {
            if (string.IsNullOrEmpty(IMDB))
            {
                return null;
            }

            using (WebClient client = new WebClient())
            {
                // Every pass reuses the same WebClient; a failed pass sleeps 100 ms in the catch
                // before the next one.
                for (int retry = 0; retry < 3; retry++)
                {
                    string uri = "";
                    uri = IMDB;

                    try
                    {
                        string value = client.DownloadString(uri);
                        // Entities are decoded before matching, so the patterns and the extracted
                        // values see literal characters rather than &-escapes.
                        value = HttpUtility.HtmlDecode(value);

                        // Keys are the labels printed in the OVERVIEW block; a key is added only
                        // when its value was found, so absent fields produce no line.
                        Dictionary<string, string> data = new Dictionary<string, string>();

                        // Same pattern as GetTitle; the year is the digits right after "(" with
                        // any non-digit tail such as "/I" skipped, so "(2001/I)" yields Year
                        // "2001".
                        Match match = Regex.Match(value, "<title>(?<title>.*?)\\((?<year>[0-9]*?)[^0-9]*?\\)</title>");
                        if (match.Groups["title"].Success)
                        {
                            data["Title"] = match.Groups["title"].Value.Trim();
                        }
                        if (match.Groups["year"].Success)
                        {
                            data["Year"] = match.Groups["year"].Value.Trim();
                        }

                        // Singleline lets .*? cross newlines; the runtime is the text after the
                        // first '>' following "Runtime:" up to the next </div>, with opening div
                        // tags stripped.
                        match = Regex.Match(value, "<div class=\"info\">.*?Runtime:.*?>(?<runtime>.*?)</div>", RegexOptions.Singleline);
                        if (match.Groups["runtime"].Success)
                        {
                            string runtime = match.Groups["runtime"].Value;
                            runtime = Regex.Replace(runtime, "<div.*?>", string.Empty);
                            data["Runtime"] = runtime.Trim();
                        }


                        // Only the first linked language after "Language:" is kept.
                        match = Regex.Match(value, "<div class=\"info\">.*?Language:.*?<a.*?>(?<language>.*?)</a>.*?</div>", RegexOptions.Singleline);
                        if (match.Groups["language"].Success)
                        {
                            data["Language"] = match.Groups["language"].Value.Trim();
                        }


                        //<div class="info"><h5>Genre:</h5><div class="info-content"><a  href="/Sections/Genres/Horror">Horror</a> | <a  href="/Sections/Genres/Mystery">Mystery</a> | <a  href="/Sections/Genres/Thriller">Thriller</a> <a class="tn15more" href="/Sections/Genres/">more</a></div></div>
                        match = Regex.Match(value, "<div class=\"info\">.*?Genre:.*?>(?<genres>.*?)</div>", RegexOptions.Singleline);
                        if (match.Groups["genres"].Success)
                        {
                            // Each link text becomes one genre; empty texts and the "more" link
                            // (compared case-insensitively) are dropped, and the rest are joined
                            // with " | ", e.g. "Horror | Mystery | Thriller".
                            MatchCollection mcGenres = Regex.Matches(match.Groups["genres"].Value, "<a.*?>(?<genre>.*?)</a>");
                            if (mcGenres.Count > 0)
                            {
                                List<string> genres = new List<string>();
                                foreach (Match m in mcGenres)
                                {
                                    string genre = m.Groups["genre"].Value.Trim();
                                    if (!string.IsNullOrEmpty(genre) && string.Compare(genre, "more", true) != 0)
                                    {
                                        genres.Add(genre);
                                    }
                                }
                                StringBuilder genresStr = new StringBuilder();
                                for (int i = 0; i < genres.Count; i++)
                                {
                                    genresStr.Append(genres[i]);
                                    if (i < genres.Count - 1)
                                    {
                                        genresStr.Append(" | ");
                                    }
                                }
                                // If every link was filtered out, no Genre entry is written.
                                if (genresStr.Length > 0)
                                {
                                    data["Genre"] = genresStr.ToString();
                                }
                            }
                        }

                        // Added unconditionally, so the OVERVIEW block always has at least this
                        // line.
                        data["IMDb Link"] = uri;

                        match = Regex.Match(value, "<div class=\"info\">.*?User Rating:.*?<div class=\"meta\">(?<rating>.*?)</div>", RegexOptions.Singleline);
                        if (match.Success)
                        {
                            string rating = match.Groups["rating"].Value;
                            // The bold text is the rate and the text of the link to "ratings" is
                            // the vote count; both must be non-empty, so rate "7.5/10" with votes
                            // "1,234 votes" becomes "7.5/10 (1,234 votes)", and a page with only
                            // one of them gets no User Rating line.
                            match = Regex.Match(rating, "<b>(?<rate>.*?)</b>.*?<a href=\"ratings\".*?>(?<votes>.*?)</a>", RegexOptions.Singleline);

                            string rate = null;
                            string votes = null;
                            if (match.Groups["rate"].Success)
                            {
                                rate = match.Groups["rate"].Value.Trim();
                            }
                            if (match.Groups["votes"].Success)
                            {
                                votes = match.Groups["votes"].Value.Trim();
                            }

                            if (!string.IsNullOrEmpty(rate) && !string.IsNullOrEmpty(votes))
                            {
                                data["User Rating"] = string.Format("{0} ({1})", rate, votes);
                            }
                        }

                        string plot = null;
                        match = Regex.Match(value, "<div class=\"info\">.*?Plot:</h5>(?<plot>.*?)</div>", RegexOptions.Singleline);
                        if (match.Groups["plot"].Success)
                        {
                            plot = match.Groups["plot"].Value.Trim();
                            // The plot is cut at its first link, and trailing spaces and '|'
                            // separators left before that link are trimmed; opening div tags are
                            // then removed.
                            int aIndex = plot.IndexOf("<a ");
                            if (aIndex >= 0)
                            {
                                plot = plot.Substring(0, aIndex).Trim().TrimEnd(' ', '|');
                            }
                            plot = Regex.Replace(plot, "<div.*?>", string.Empty);
                            plot = plot.Trim();
                        }

                        // Maps actor name to character name; an actor listed twice keeps the
                        // character from the later row.
                        Dictionary<string, string> cast = new Dictionary<string, string>();
                        match = Regex.Match(value, "<h3>Cast</h3>.*?<div class=\"info\">(?<cast>.*?)</div>", RegexOptions.Singleline);
                        if (match.Groups["cast"].Success)
                        {
                            string allCast = match.Groups["cast"].Value;

                            //<tr><td class="nm"><a href="/name/nm0000165/">Sissy Spacek</a> </td><td class="ddd"> ... </td><td class="char"><a href="/character/ch0001655/">Valerie Shaw</a> </td></tr>
                            MatchCollection mcCast = Regex.Matches(allCast, "<td class=\"nm\">(?<actor>.*?)</td>.*?<td class=\"char\">(?<character>.*?)</td>", RegexOptions.Singleline);
                            foreach (Match m in mcCast)
                            {
                                string actor = m.Groups["actor"].Value.Trim();
                                // A cell may hold plain text or a link; when a link is present its
                                // inner text replaces the cell, otherwise the trimmed cell text is
                                // used as is.
                                if (Regex.IsMatch(actor, "<a.*?>.*?</a>"))
                                {
                                    match = Regex.Match(actor, "<a.*?>(?<actor>.*?)</a>", RegexOptions.Singleline);
                                    if (match.Groups["actor"].Success)
                                    {
                                        actor = match.Groups["actor"].Value.Trim();
                                    }
                                }

                                string character = m.Groups["character"].Value.Trim();
                                if (Regex.IsMatch(character, "<a.*?>.*?</a>"))
                                {
                                    match = Regex.Match(character, "<a.*?>(?<character>.*?)</a>", RegexOptions.Singleline);
                                    if (match.Groups["character"].Success)
                                    {
                                        character = match.Groups["character"].Value.Trim();
                                    }
                                }

                                cast[actor] = character;
                            }
                        }

                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine();

                        // Labels are padded with dots to a column that is 19 wide, or longest
                        // label plus 3 when that is larger. With "User Rating" (11 chars) as
                        // longest, 11 + 3 = 14 is below 19, so "Title" gets 19 - 5 = 14 dots
                        // before ": value". Entries print in the dictionary's enumeration order.
                        int maxTitleLength = -1;
                        foreach (string title in data.Keys)
                        {
                            if (title.Length > maxTitleLength)
                            {
                                maxTitleLength = title.Length;
                            }
                        }
                        if (maxTitleLength > 0)
                        {
                            sb.AppendLine(" O V E R V I E W");
                            int titleAlign = maxTitleLength + 3;
                            if (titleAlign < 19)
                            {
                                titleAlign = 19;
                            }
                            foreach (string title in data.Keys)
                            {
                                sb.AppendFormat(" {0}", title);
                                string dots = new string('.', titleAlign - title.Length);
                                sb.AppendFormat("{0}: {1}", dots, data[title]);
                                sb.AppendLine();
                            }
                        }
                        sb.AppendLine();

                        // Same layout for the cast, with a minimum column of 24 and a space
                        // instead of ": " after the dots; a 10-character actor name gets 14 dots.
                        // The block is skipped when the map is empty or holds only an empty name.
                        maxTitleLength = -1;
                        foreach (string title in cast.Keys)
                        {
                            if (title.Length > maxTitleLength)
                            {
                                maxTitleLength = title.Length;
                            }
                        }
                        if (maxTitleLength > 0)
                        {
                            sb.AppendLine(" C A S T");
                            int titleAlign = maxTitleLength + 3;
                            if (titleAlign < 24)
                            {
                                titleAlign = 24;
                            }
                            foreach (string title in cast.Keys)
                            {
                                sb.AppendFormat(" {0}", title);
                                string dots = new string('.', titleAlign - title.Length);
                                sb.AppendFormat("{0} {1}", dots, cast[title]);
                                sb.AppendLine();
                            }
                        }
                        sb.AppendLine();

                        if (!string.IsNullOrEmpty(plot))
                        {
                            sb.AppendLine(" P L O T");
                            // Words are packed greedily into lines of at most 60 characters; when
                            // adding the next word would pass 60, the current line is written and
                            // that word starts a new one. The last line is written without a
                            // trailing newline.
                            string[] plotWords = plot.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            string line = string.Empty;
                            for (int i = 0; i < plotWords.Length; i++)
                            {
                                string toAdd = string.Format("{0} {1}", line, plotWords[i]).Trim();
                                if (toAdd.Length > 60)
                                {
                                    sb.AppendFormat(" {0}", line);
                                    sb.AppendLine();
                                    line = plotWords[i];
                                    continue;
                                }
                                line = toAdd;
                            }
                            if (line.Length > 0)
                            {
                                sb.AppendFormat(" {0}", line);
                            }
                        }

                        return sb.ToString();
                    }
                    catch
                    {
                        // Any exception, from the download or from parsing, ends this pass; after
                        // the pause the loop downloads again.
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }

            // Reached only when all three passes threw.
            return null;
        }
    }
}
