// Part of the DaldeliaServer stand-in: the operations Daldelia.Lib's SubtitlesAPI proxy calls (JaltaNo's jobs).
// Each public method taking a Request is an operation of the same name; it answers its result and out
// parameters, computed from the Store. Sessions, download tickets and search counts live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Daldelia.Common.Types;

namespace DaldeliaServer
{
    internal partial class SubtitlesService
    {
        public static readonly XNamespace Ns = "http://subtitles.example/doc/";

        /// <summary>
        /// The wait before a download for an anonymous session or a user with negative points.
        /// </summary>
        private const short DelaySeconds = 2;

        private const int MaxResults = 100;

        private class Ticket
        {
            public Guid Session;
            public Guid Subtitle;
            public DateTime NotBefore;
        }

        private readonly Store _store;
        // The logged-in user of each session; null for an anonymous one.
        private readonly Dictionary<Guid, XElement> _sessions = new Dictionary<Guid, XElement>();
        private readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private readonly Dictionary<string, int> _searches = new Dictionary<string, int>();

        public SubtitlesService(Store store)
        {
            _store = store;
        }

        private static XElement[] Failed(string error, [CallerMemberName] string operation = null)
        {
            return new[] { Request.Value(operation + "Result", false), Request.Value("error", error) };
        }

        public XElement[] LogIn6(Request request)
        {
            var user = _store.User(request.String("username"));
            if (user == null || !Store.Same((string)user.Attribute("password"), request.String("password")))
                return new[] { Request.Result(Guid.Empty), Request.Value("error", "Wrong username or password") };

            var session = Guid.NewGuid();
            _sessions[session] = user;
            var languages = _store.Subtitles.Select(s => (string)s.Attribute("language")).Distinct();
            return new[]
            {
                Request.Result(session),
                Request.Value("userId", (Guid)user.Attribute("id")),
                Request.Value("announcements", new XElement[0]),
                Request.Value("languages", Request.Items("SubtitleLanguage", languages)),
                Request.Value("usernames", Request.Items("string", new[] { (string)user.Attribute("name") }))
            };
        }

        public XElement[] LogInAnonymous4(Request request)
        {
            var session = Guid.NewGuid();
            _sessions[session] = null;
            return new[] { Request.Result(session), Request.Value("announcements", new XElement[0]) };
        }

        public XElement[] LogOut(Request request)
        {
            return _sessions.Remove(request.Guid("session")) ? new[] { Request.Result(true) } : Failed("Invalid session");
        }

        public XElement[] Register(Request request)
        {
            var username = (request.String("username") ?? "").Trim();
            var password = request.String("password");
            if (username.Length == 0 || string.IsNullOrEmpty(password))
                return Failed("Username and password are required");
            if (_store.User(username) != null)
                return Failed("Username already exists");

            _store.Root.Add(new XElement("user",
                new XAttribute("name", username),
                new XAttribute("id", Guid.NewGuid()),
                new XAttribute("password", Store.PasswordHash(password)),
                new XAttribute("email", request.String("email") ?? ""),
                new XAttribute("points", 0)));
            _store.Save();
            return new[] { Request.Result(true) };
        }

        public XElement[] FindIMDB(Request request)
        {
            var title = request.String("title");
            var year = request.Int("year");
            if (string.IsNullOrEmpty(title))
                return Failed("Missing title");

            var found = _store.Titles.Where(t => ((string)t.Attribute("name")).IndexOf(title.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                && (year == null || (int?)t.Attribute("year") == year));
            return new[] { Request.Result(true), Request.Value("imdbs", found.Select(t => Request.Value("IMDB", Imdb(t, null))).ToArray()) };
        }

        public XElement[] GetDetailsByHash(Request request)
        {
            if (!_sessions.ContainsKey(request.Guid("session")))
                return Failed("Invalid session");

            var video = _store.Video(request.String("videoHash"));
            return new[] { Request.Result(true), Request.Value("imdb", video == null ? null : Imdb(_store.Title((string)video.Attribute("imdb")), video)) };
        }

        private static XElement[] Imdb(XElement title, XElement video)
        {
            return new[]
            {
                Request.Value("Id", (string)title.Attribute("imdb")),
                Request.Value("Title", (string)title.Attribute("name")),
                Request.Value("Year", (int?)title.Attribute("year")),
                video == null ? null : Request.Value("Season", (int?)video.Attribute("season")),
                video == null ? null : Request.Value("Episode", (int?)video.Attribute("episode"))
            };
        }

        /// <summary>
        /// The subtitles of the video's title (and its season and episode) found by the hash, and
        /// those of the title named (with year, season and episode when given); linked when the
        /// subtitle is synchronised with the hash. Deleted subtitles are never found.
        /// </summary>
        public XElement[] SearchSubtitles3(Request request)
        {
            XElement user;
            if (!_sessions.TryGetValue(request.Guid("session"), out user))
                return Failed("Invalid session");
            if (user != null && !CountSearch(user))
                return Failed("Quota reached");

            var hash = request.String("videoHash");
            var video = string.IsNullOrEmpty(hash) ? null : _store.Video(hash);
            var title = (request.String("title") ?? "").Trim();
            var year = request.Int("year");
            var season = request.Int("season");
            var episode = request.Int("episode");
            var languages = request.Array("languages");
            var genres = request.Array("genres");

            var found = _store.Subtitles.Where(s => Store.Status(s) != SubtitleStatus.Deleted
                && (video != null && IsOf(s, (string)video.Attribute("imdb"), (int?)video.Attribute("season"), (int?)video.Attribute("episode"))
                    || title.Length > 0 && _store.Titles.Any(t => Store.Same((string)t.Attribute("name"), title)
                        && (year == null || (int?)t.Attribute("year") == year) && IsOf(s, (string)t.Attribute("imdb"), season, episode)))
                && (languages.Length == 0 || languages.Contains((string)s.Attribute("language")))
                && (genres.Length == 0 || genres.Contains((string)_store.Title((string)s.Attribute("imdb")).Attribute("genre"))))
                .ToList();

            return new[]
            {
                Request.Result(true),
                Request.Value("subtitles", found.Take(MaxResults).Select(s => Request.Value("Subtitle", Subtitle(s, hash))).ToArray()),
                Request.Value("releases", new XElement[0]),
                Request.Value("isLimited", found.Count > MaxResults)
            };
        }

        private static bool IsOf(XElement subtitle, string imdb, int? season, int? episode)
        {
            return Store.Same((string)subtitle.Attribute("imdb"), imdb)
                && (season == null || (int?)subtitle.Attribute("season") == season)
                && (episode == null || (int?)subtitle.Attribute("episode") == episode);
        }

        /// <summary>
        /// Counts a user's search of the day; false once the user's searchQuota is used up.
        /// </summary>
        private bool CountSearch(XElement user)
        {
            var key = string.Format("{0}|{1:yyyy-MM-dd}", user.Attribute("name"), DateTime.UtcNow);
            int count;
            _searches.TryGetValue(key, out count);
            if (count >= ((int?)user.Attribute("searchQuota") ?? int.MaxValue))
                return false;
            _searches[key] = count + 1;
            return true;
        }

        private XElement[] Subtitle(XElement subtitle, string hash)
        {
            var title = _store.Title((string)subtitle.Attribute("imdb"));
            return new[]
            {
                Request.Value("SubtitleID", (Guid)subtitle.Attribute("id")),
                Request.Value("Title", (string)title.Attribute("name")),
                Request.Value("Year", (int?)title.Attribute("year")),
                Request.Value("Season", (int?)subtitle.Attribute("season")),
                Request.Value("Episode", (int?)subtitle.Attribute("episode")),
                Request.Value("Language", (string)subtitle.Attribute("language")),
                Request.Value("SubtitleType", (string)subtitle.Attribute("type")),
                Request.Value("NumberOfDiscs", subtitle.Elements("disc").Count()),
                Request.Value("Downloads", (int)subtitle.Attribute("downloads")),
                Request.Value("Rate", (float)subtitle.Attribute("rate")),
                Request.Value("Reports", (int)subtitle.Attribute("reports")),
                Request.Value("Created", (DateTime)subtitle.Attribute("created")),
                Request.Value("IsLinked", Store.IsLinked(subtitle, hash))
            };
        }

        public XElement[] GetDownloadTicket(Request request)
        {
            XElement user;
            var session = request.Guid("session");
            if (!_sessions.TryGetValue(session, out user))
                return Failed("Invalid session");
            Guid id;
            var subtitle = Guid.TryParse(request.String("id"), out id) ? _store.Subtitle(id) : null;
            if (subtitle == null || Store.Status(subtitle) == SubtitleStatus.Deleted)
                return Failed("Subtitle not found");

            var delay = user == null || (int?)user.Attribute("points") < 0 ? DelaySeconds : (short)0;
            var ticket = Guid.NewGuid().ToString("N");
            _tickets[ticket] = new Ticket { Session = session, Subtitle = id, NotBefore = DateTime.UtcNow.AddSeconds(delay) };
            return new[] { Request.Result(true), Request.Value("ticket", ticket), Request.Value("secondsDelay", delay) };
        }

        /// <summary>
        /// A ZIP (base64) with one entry per disc, the stored text re-encoded to the asked code page;
        /// the ticket is used up and the download counted.
        /// </summary>
        public XElement[] DownloadByID4(Request request)
        {
            var session = request.Guid("session");
            var id = request.Guid("subtitleId");
            var key = request.String("ticket") ?? "";
            Ticket ticket;
            if (!_sessions.ContainsKey(session))
                return Failed("Invalid session");
            if (!_tickets.TryGetValue(key, out ticket) || ticket.Session != session || ticket.Subtitle != id)
                return Failed("Invalid download ticket");
            _tickets.Remove(key);
            if (DateTime.UtcNow < ticket.NotBefore)
                return Failed("Download ticket is not valid yet");

            var subtitle = _store.Subtitle(id);
            var source = Encoding.GetEncoding((string)subtitle.Attribute("encoding") ?? "utf-8");
            var target = Encoding.GetEncoding(request.Int("codePage") ?? Encoding.UTF8.CodePage);
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    var disc = 0;
                    foreach (var file in subtitle.Elements("disc").Select(d => (string)d.Attribute("file")))
                    {
                        var text = source.GetString(File.ReadAllBytes(Path.Combine(_store.Folder, file)));
                        if (request.Bool("removeFormatting"))
                            text = Regex.Replace(text, "<[^>]*>", "");
                        var bytes = target.GetBytes(text);
                        using (var entry = zip.CreateEntry(string.Format("{0}.{1}{2}", id, ++disc, Path.GetExtension(file))).Open())
                            entry.Write(bytes, 0, bytes.Length);
                    }
                }

                subtitle.SetAttributeValue("downloads", (int)subtitle.Attribute("downloads") + 1);
                _store.Save();
                return new[]
                {
                    Request.Result(true),
                    Request.Value("data", Convert.ToBase64String(buffer.ToArray())),
                    Request.Value("fps", (double?)subtitle.Attribute("fps") ?? 0)
                };
            }
        }
    }
}
