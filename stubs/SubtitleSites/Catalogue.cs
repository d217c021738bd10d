// Stand-in data of the six subtitle websites the built-in provider plug-ins read: the subtitles listed in
// catalogue/catalogue.txt (one a line) and their files in catalogue/files, from which the download ZIPs are made;
// the IMDb pages of a few of its titles in catalogue/imdb.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace SubtitleSites
{
    class Subtitle
    {
        public string Site, Id, Title, Imdb, Language, Publisher, File;
        public int Year, Discs, Downloads, Good, Bad;
        public int? Season, Episode;
        public string[] Releases;
        public DateTime Date;
        /// <summary>The line of the catalogue: the site's second key of the subtitle where it needs one.</summary>
        public int Line;
    }

    class Catalogue
    {
        readonly string _dir;
        public readonly List<Subtitle> Subtitles = new List<Subtitle>();

        public Catalogue(string dir)
        {
            _dir = dir;
            string[] lines = System.IO.File.ReadAllLines(Path.Combine(dir, "catalogue.txt"));
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("#") || lines[i].Trim().Length == 0)
                    continue;
                string[] f = lines[i].Split('|');
                string[] votes = f[11].Split('/');
                Subtitles.Add(new Subtitle
                {
                    Site = f[0], Id = f[1], Title = f[2], Year = int.Parse(f[3]),
                    Season = f[4].Length > 0 ? int.Parse(f[4]) : (int?)null,
                    Episode = f[5].Length > 0 ? int.Parse(f[5]) : (int?)null,
                    Imdb = f[6], Language = f[7], Releases = f[8].Split(';'), Discs = int.Parse(f[9]),
                    Downloads = int.Parse(f[10]), Good = int.Parse(votes[0]), Bad = int.Parse(votes[1]), Publisher = f[12],
                    Date = DateTime.ParseExact(f[13], "yyyy-MM-dd", CultureInfo.InvariantCulture), File = f[14], Line = i + 1
                });
            }
        }

        public IEnumerable<Subtitle> OfSite(string site)
        {
            return Subtitles.Where(s => s.Site == site);
        }

        public Subtitle Get(string site, string id)
        {
            return OfSite(site).FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// A site's search: every word of the query stands in the title (case, punctuation and
        /// apostrophes aside).
        /// </summary>
        public IEnumerable<Subtitle> Search(string site, string query)
        {
            string[] words = Words(query);
            return OfSite(site).Where(s => words.Length > 0 && words.All(Words(s.Title).Contains));
        }

        static string[] Words(string text)
        {
            text = Regex.Replace((text ?? string.Empty).ToLowerInvariant(), "['`]", string.Empty);
            return Regex.Split(text, @"[\W_]+").Where(w => w.Length > 0).ToArray();
        }

        /// <summary>The download: a ZIP holding the subtitle's stored file.</summary>
        public byte[] Zip(Subtitle subtitle)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                using (Stream entry = zip.CreateEntry(subtitle.File).Open())
                {
                    byte[] data = System.IO.File.ReadAllBytes(Path.Combine(_dir, "files", subtitle.File));
                    entry.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>The stored IMDb title page (imdb/&lt;id&gt;.html) or synopsis page (imdb/&lt;id&gt;.synopsis.html); null where there is none.</summary>
        public string ImdbPage(string imdb, bool synopsis)
        {
            string file = Path.Combine(_dir, "imdb", imdb + (synopsis ? ".synopsis.html" : ".html"));
            return System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
        }
    }
}
