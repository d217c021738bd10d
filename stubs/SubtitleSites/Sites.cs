// Stand-in pages of the six subtitle websites the built-in provider plug-ins read, in the markup their
// parsers expect, each built from the catalogue: a search lists the catalogue's subtitles that match what was
// asked, a download is a ZIP of the stored subtitle file. Also stand-in pages of www.imdb.com for 008's Nfo and
// Synopsis: a title page and its synopsis page, stored for a few of the catalogue's IMDb ids.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SubtitleSites
{
    class Sites
    {
        readonly Catalogue _catalogue;
        // The sessions subs.com.ru started: its download needs the session cookie its subtitle page set.
        readonly HashSet<string> _sessions = new HashSet<string>();

        public Sites(Catalogue catalogue)
        {
            _catalogue = catalogue;
        }

        public Response Answer(Request request)
        {
            switch (request.Url.Host)
            {
                case "ondertitel.com": return Ondertitel(request);
                case "www.subsynchro.com": return SubSynchro(request);
                case "www.subom.net": return Subom(request);
                case "subs.com.ru": return SubsComRu(request);
                case "www.tvsubtitles.net": return TvSubtitles(request);
                case "www.undertexter.se": return Undertexter(request);
                case "www.imdb.com": return Imdb(request);
            }
            return Response.NotFound();
        }

        Response Download(string site, string id)
        {
            Subtitle subtitle = _catalogue.Get(site, id);
            return subtitle == null ? Response.NotFound() : Response.Zip(_catalogue.Zip(subtitle));
        }

        static string Encode(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        static string Code(string language, string fallback, params string[] languageCodes)
        {
            for (int i = 0; i < languageCodes.Length; i += 2)
                if (languageCodes[i] == language)
                    return languageCodes[i + 1];
            return fallback;
        }

        // Dutch: search by keyword, an info page per subtitle that links the download.
        Response Ondertitel(Request request)
        {
            const string site = "ondertitel.com";
            string path = request.Url.AbsolutePath;
            if (path == "/zoeken.php")
            {
                var html = new StringBuilder("<html><body><h1>Zoekresultaten</h1>\n<ul class=\"results\">\n");
                foreach (Subtitle s in _catalogue.Search(site, request.Query["trefwoord"]))
                    html.AppendFormat("<li class=\"subtitle-title\"><img src=\"/images/Nx11x{0}_vlag.gif\"> <a href=\"/ondertitels/info/{1}/{2}.html\">{3}</a><br>" +
                                      "<i>{4} {5} CD | {6} hits</i> <a href=\"http://www.imdb.com/title/{7}/\">IMDb</a></li>\n",
                        Code(s.Language, "engelse", "Dutch", "nederlandse"), Slug(s.Title), s.Id, Encode(s.Title), Encode(s.Releases[0]), s.Discs, s.Downloads, s.Imdb);
                return Response.Html(html.Append("</ul></body></html>").ToString());
            }

            Match info = Regex.Match(path, @"^/ondertitels/info/([^/]+)/(\d+)\.html$");
            Subtitle subtitle = info.Success ? _catalogue.Get(site, info.Groups[2].Value) : null;
            if (subtitle != null && Slug(subtitle.Title) == info.Groups[1].Value)
                return Response.Html(string.Format("<html><body><h1>{0}</h1><p>{1}</p><a href=\"/srt_download_unz.php?id={2}\">Download</a></body></html>",
                    Encode(subtitle.Title), Encode(subtitle.Releases[0]), subtitle.Id));

            return path == "/srt_download_unz.php" ? Download(site, request.Query["id"]) : Response.NotFound();
        }

        static string Slug(string title)
        {
            return Regex.Replace(title.ToLowerInvariant(), @"\W+", "-").Trim('-');
        }

        // French: a JSON search by title and year; the link it gives downloads the file.
        Response SubSynchro(Request request)
        {
            const string site = "www.subsynchro.com";
            string path = request.Url.AbsolutePath;
            if (path == "/include/ajax/subMarin.php")
            {
                string year = request.Query["year"];
                var data = _catalogue.Search(site, request.Query["title"])
                    .Where(s => string.IsNullOrEmpty(year) || s.Year.ToString() == year)
                    .Select(s => new
                    {
                        id_fichier = s.Id, release = s.Releases[0], pour = s.Good, contre = s.Bad, titre = s.Title,
                        telechargement = "http://www.subsynchro.com/include/ajax/subDownload.php?id=" + s.Id, date = s.Year.ToString()
                    });
                return new Response
                {
                    Body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { status = 200, data = data.ToArray() })),
                    ContentType = "application/json; charset=utf-8"
                };
            }
            return path == "/include/ajax/subDownload.php" ? Download(site, request.Query["id"]) : Response.NotFound();
        }

        // Chinese and Japanese: search by title with an SxxEyy tag; the info page names the file's second
        // key that the download asks for.
        Response Subom(Request request)
        {
            const string site = "www.subom.net";
            string path = request.Url.AbsolutePath;
            if (path.StartsWith("/search/"))
            {
                Match query = Regex.Match(System.Web.HttpUtility.UrlDecode(path.Substring("/search/".Length)),
                    @"^(?<title>.*?)\s*(S(?<season>\d+))?(E(?<episode>\d+))?$", RegexOptions.IgnoreCase);
                var html = new StringBuilder("<html><body><div id=\"main_narrow_bd\">\n");
                foreach (Subtitle s in _catalogue.Search(site, query.Groups["title"].Value))
                {
                    if ((query.Groups["season"].Success && s.Season != int.Parse(query.Groups["season"].Value)) ||
                        (query.Groups["episode"].Success && s.Episode != int.Parse(query.Groups["episode"].Value)))
                        continue;
                    html.AppendFormat("<div class=\"subs_list list_1 supported_formats text_subs\">\n" +
                                      "<div class=\"subs_title\"><a href=\"http://www.subom.net/sinfo/{0}\" target=\"_blank\">{1}</a></div>\n" +
                                      "<div class=\"subs_content\">\n<span class=\"lbl\">语言：</span><span>{2}</span>\n" +
                                      "<span class=\"lbl\">调校：</span>{3}\n<span class=\"lbl\">制作人：</span>{4},\n" +
                                      "<span class=\"pre_time\">{5:yyyy-MM-dd}</span> <span>下载次数：{6}</span>\n</div>\n" +
                                      "<div class=\"subs_down\"><a href=\"http://www.subom.net/sinfo/{0}\">下载</a>\n</div>\n</div>\n",
                        s.Id, Encode(s.Title), SubomLanguage(s), string.Join("<br />", s.Releases.Select(Encode)), Encode(s.Publisher), s.Date, s.Downloads);
                }
                return Response.Html(html.Append("<!-- end of main_narrow_bd --></div></body></html>").ToString());
            }

            Match info = Regex.Match(path, @"^/sinfo/(\d+)$");
            Subtitle subtitle = info.Success ? _catalogue.Get(site, info.Groups[1].Value) : null;
            if (subtitle != null)
                return Response.Html(string.Format("<html><body><h1>{0}</h1><a href=\"javascript:getSubDown('{1}','{2}');\" class=\"button1\" target=\"_blank\" rel=\"nofollow\">{3}</a></body></html>",
                    Encode(subtitle.Title), subtitle.Id, subtitle.Line, SubomLanguage(subtitle)));

            subtitle = _catalogue.Get(site, request.Query["id"]);
            if (path == "/index.php" && request.Query["m"] == "down" && subtitle != null && subtitle.Line.ToString() == request.Query["s_id"])
                return Response.Zip(_catalogue.Zip(subtitle));
            return Response.NotFound();
        }

        static string SubomLanguage(Subtitle subtitle)
        {
            return Code(subtitle.Language, "英", "Chinese", "简", "Japanese", "日本語");
        }

        // Russian: search by words of the title; the subtitle page starts a session (cookie) that its
        // download link requires.
        Response SubsComRu(Request request)
        {
            const string site = "subs.com.ru";
            string path = request.Url.AbsolutePath;
            if (path == "/index.php" && request.Query["e"] == "search")
            {
                var html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body>\n<h1>Результаты поиска: Страницы 1</h1>\n<table>\n" +
                                             "<tr><th>Название</th><th>Язык</th><th>Дата</th></tr>\n");
                foreach (Subtitle s in _catalogue.Search(site, request.Query["sq"]))
                    html.AppendFormat("<tr><td class=\"title\"><a href=\"page.php?id={0}\">{1}</a></td><td><a href=\"list.php?c={2}\">{3}</a></td><td>{4:dd/MM/yyyy}</td></tr>\n",
                        s.Id, Encode(s.Title), Code(s.Language, "eng", "Russian", "rus"), Encode(s.Language), s.Date);
                return Response.Html(html.Append("</table>\n<h2>Форумы</h2>\n</body></html>").ToString());
            }

            Subtitle subtitle = path == "/page.php" ? _catalogue.Get(site, request.Query["id"]) : null;
            if (subtitle == null)
                return Response.NotFound();
            if (request.Query["a"] != "dl")
            {
                string session = Guid.NewGuid().ToString("N");
                lock (_sessions)
                    _sessions.Add(session);
                Response page = Response.Html(string.Format("<html><body><h1>{0}</h1><a href=\"page.php?id={1}&amp;a=dl\">Скачать</a></body></html>", Encode(subtitle.Title), subtitle.Id));
                page.SetCookie = "PHPSESSID=" + session + "; path=/";
                return page;
            }

            Match cookie = Regex.Match(request.Cookie ?? string.Empty, @"PHPSESSID=(\w+)");
            lock (_sessions)
                if (!cookie.Success || !_sessions.Contains(cookie.Groups[1].Value))
                    return new Response { Status = 403, Body = Encoding.UTF8.GetBytes("<html><body><h1>403 Доступ запрещён</h1></body></html>") };
            return Response.Zip(_catalogue.Zip(subtitle));
        }

        // TV series in several languages: search lists the shows, a show's season page its episodes, an
        // episode page its subtitles.
        Response TvSubtitles(Request request)
        {
            const string site = "www.tvsubtitles.net";
            string path = request.Url.AbsolutePath;
            List<string> shows = _catalogue.OfSite(site).Select(s => s.Title).Distinct().ToList();
            if (path == "/search.php")
            {
                var html = new StringBuilder("<html><body><h2>Search</h2>\n<div class=\"left_articles\"><p>Search results</p>\n<ul>\n");
                foreach (Subtitle s in _catalogue.Search(site, request.Query["q"]).GroupBy(s => s.Title).Select(g => g.First()))
                    html.AppendFormat("<li><div><a href=\"tvshow-{0}.html\">{1} ({2})</a></div></li>\n", shows.IndexOf(s.Title) + 1, Encode(s.Title), s.Year);
                return Response.Html(html.Append("</ul></div></body></html>").ToString());
            }

            Match season = Regex.Match(path, @"^/tvshow-(\d+)-(\d+)\.html$");
            if (season.Success)
            {
                int show = int.Parse(season.Groups[1].Value), number = int.Parse(season.Groups[2].Value);
                var html = new StringBuilder("<html><body><table id=\"table5\">\n<tr><th><b>#</b></th><th><b>Episode</b></th></tr>\n");
                foreach (int episode in EpisodeSubtitles(show, number, null).Select(s => s.Episode.Value).Distinct().OrderBy(e => e))
                    html.AppendFormat("<tr><td>{0}x{1:00}</td><td><a href=\"episode-{2}-{0}-{1}.html\"><b>Episode {1}</b></a></td></tr>\n", number, episode, show);
                return Response.Html(html.Append("</table></body></html>").ToString());
            }

            Match episodePage = Regex.Match(path, @"^/episode-(\d+)-(\d+)-(\d+)\.html$");
            if (episodePage.Success)
            {
                var html = new StringBuilder("<html><body>\n");
                foreach (Subtitle s in EpisodeSubtitles(int.Parse(episodePage.Groups[1].Value), int.Parse(episodePage.Groups[2].Value), int.Parse(episodePage.Groups[3].Value)))
                    html.AppendFormat("<a href=\"/subtitle-{0}.html\"><div class=\"subtitlen\"><div style=\"float:right\"><span style=\"color:red\">{1}</span>/<span style=\"color:green\">{2}</span></div>" +
                                      "<h5><img src=\"images/flags/{3}.gif\" width=\"18\" height=\"12\">{4}</h5><p title=\"uploaded\"><img src=\"images/up.png\"><small>{5:dd.MM.yy HH:mm:ss}</small></p>" +
                                      "<p title=\"author\"><img src=\"images/author.png\"><small>{6}</small></p><p><img src=\"images/downloads.png\" title=\"downloaded\">{7}</p></div></a>\n",
                        s.Id, s.Bad, s.Good, Code(s.Language, s.Language.Substring(0, 2).ToLowerInvariant(), "Spanish", "es", "German", "de", "Portuguese", "pt",
                            "PortugueseBrazil", "br", "Polish", "pl", "Dutch", "nl", "Bulgarian", "bg"),
                        Encode(s.Releases[0]), s.Date, Encode(s.Publisher), s.Downloads);
                return Response.Html(html.Append("</body></html>").ToString());
            }

            Match download = Regex.Match(path, @"^/download-(\d+)\.html$");
            return download.Success ? Download(site, download.Groups[1].Value) : Response.NotFound();

            IEnumerable<Subtitle> EpisodeSubtitles(int show, int seasonNumber, int? episode)
            {
                return _catalogue.OfSite(site).Where(s => show >= 1 && show <= shows.Count && s.Title == shows[show - 1] &&
                                                          s.Season == seasonNumber && (episode == null || s.Episode == episode));
            }
        }

        // Swedish (ISO-8859-1): search by IMDb id; a series title carries its SxxEyy tag.
        Response Undertexter(Request request)
        {
            const string site = "www.undertexter.se";
            if (request.Url.AbsolutePath == "/laddatext.php")
                return Download(site, request.Query["id"]);
            if (request.Url.AbsolutePath != "/" || request.Query["p"] != "soek")
                return Response.NotFound();

            var html = new StringBuilder("<html><body>\n<table width=\"100%\"><tr><td><b>Svenska undertexter</b></td></tr>\n");
            foreach (Subtitle s in _catalogue.OfSite(site).Where(s => string.Equals(s.Imdb, request.Query["str"], StringComparison.OrdinalIgnoreCase)))
            {
                string title = s.Season.HasValue ? string.Format("{0} S{1:00}E{2:00}", s.Title, s.Season, s.Episode) : s.Title;
                html.AppendFormat("<tr>\n<td width=\"50\" align=\"center\"><img src=\"http://www.undertexter.se/bilder/flaggor/se.gif\"></td>\n" +
                                  "<td align=\"left\"><a href=\"http://www.undertexter.se/{0}/\"><b>{1}</b></a></td></tr>\n" +
                                  "<tr><td colspan=\"2\"><a href=\"http://www.undertexter.se/{0}/\">Ladda ner</a> ({2} cd) - Nedladdningar: {3}<br><br>{4}</td></tr>\n" +
                                  "<tr><td width=\"355\"><img src=\"bilder/spacer.gif\" height=\"5\"></td></tr>\n",
                    s.Id, Encode(title), s.Discs, s.Downloads, Encode(s.Releases[0]));
            }
            html.Append("</table>\n<table><tr><td><b>Översatta serier:</b></td></tr></table>\n</body></html>");
            return Response.Html(html.ToString(), Encoding.GetEncoding("iso-8859-1"));
        }

        // IMDb (read by 008, not by a provider): /title/<id> or /title/<id>/ is the title page, /title/<id>/synopsis its
        // synopsis; an id with no stored page is not found.
        Response Imdb(Request request)
        {
            Match title = Regex.Match(request.Url.AbsolutePath, @"^/title/(tt\d+)(/|/synopsis)?$");
            string page = title.Success ? _catalogue.ImdbPage(title.Groups[1].Value, title.Groups[2].Value == "/synopsis") : null;
            return page == null ? Response.NotFound() : Response.Html(page);
        }
    }
}
