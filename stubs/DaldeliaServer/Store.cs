// Part of the DaldeliaServer stand-in: the service's data, kept in <data folder>/store.xml and saved back on
// every change. Elements: user (name, id, password = MD5 hex of the UTF-16LE password as LogIn6 sends it, email,
// points, optional searchQuota per day), title (imdb, name, year, genre), video (hash as JaltaNo computes it,
// imdb, season, episode), subtitle (id, imdb, season, episode, language, type, status as Daldelia.Common's
// SubtitleStatus, username of the publisher, created, downloads, rate, reports, fps, encoding of its files,
// linked = the video hashes it is synchronised with; one disc element per file, relative to the data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Daldelia.Common.Types;

namespace DaldeliaServer
{
    internal class Store
    {
        private readonly XDocument _document;

        public Store(string folder)
        {
            Folder = folder;
            _document = XDocument.Load(FilePath);
        }

        public string Folder { get; private set; }

        private string FilePath
        {
            get { return Path.Combine(Folder, "store.xml"); }
        }

        public XElement Root
        {
            get { return _document.Root; }
        }

        public IEnumerable<XElement> Titles
        {
            get { return Root.Elements("title"); }
        }

        public IEnumerable<XElement> Subtitles
        {
            get { return Root.Elements("subtitle"); }
        }

        public XElement User(string name)
        {
            return Root.Elements("user").FirstOrDefault(u => Same((string)u.Attribute("name"), name));
        }

        public XElement Title(string imdb)
        {
            return Titles.FirstOrDefault(t => Same((string)t.Attribute("imdb"), imdb));
        }

        public XElement Video(string hash)
        {
            return Root.Elements("video").FirstOrDefault(v => Same((string)v.Attribute("hash"), hash));
        }

        public XElement Subtitle(Guid id)
        {
            return Subtitles.FirstOrDefault(s => (Guid)s.Attribute("id") == id);
        }

        public static SubtitleStatus Status(XElement subtitle)
        {
            return (SubtitleStatus)Enum.Parse(typeof(SubtitleStatus), (string)subtitle.Attribute("status"));
        }

        public static bool IsLinked(XElement subtitle, string hash)
        {
            return hash != null && ((string)subtitle.Attribute("linked") ?? "").Split(' ').Any(h => Same(h, hash));
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string PasswordHash(string password)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.Unicode.GetBytes(password)).Select(b => b.ToString("x2")));
        }

        public void Save()
        {
            var temporary = FilePath + ".tmp";
            _document.Save(temporary);
            File.Copy(temporary, FilePath, true);
            File.Delete(temporary);
        }
    }
}
