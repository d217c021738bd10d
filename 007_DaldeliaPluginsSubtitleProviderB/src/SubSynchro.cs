using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn
{
    /// <summary>
    /// Subtitle provider for French language.
    /// </summary>
    public class SubSynchro : BaseSubtitleProvider, ISubtitleProvider, ISubtitleProviderInfo
    {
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

            // clear the download mapping every search
            _dlMapping.Clear();

            var subtitles = new List<SubtitleInfo>();

            var ok = filter.OfType<SearchFilterLanguage>().Any(sfl => sfl.Language == Language.French);

            if (!ok)
                return subtitles.ToArray();

            var year = GetFilterScalar(filter, typeof(SearchFilterYear));

            // The raw title is sent here without normalization. The year is added only when it is
            // given.
            var url = String.Format("http://www.subsynchro.com/include/ajax/subMarin.php?title={0}", HttpUtility.UrlEncode(title));

            if (!String.IsNullOrWhiteSpace(year))
                url += String.Format("&year={0}", HttpUtility.UrlEncode(year));

            using (var wc = CreateWebClient(GetTimeout(filter)))
            {
                var responseStr = wc.DownloadString(url);

                var json = JsonConvert.DeserializeObject(responseStr) as JObject;

                if (json != null)
                {
                    // A missing "status" key throws here. Any status other than 200 gives an empty
                    // result.
                    var status = json.GetValue("status").Value<int>();
                    if (status == 200) // success
                    {
                        return GetSubtitles(json);
                    }
                }
            }

            return new SubtitleInfo[] {  };
        }

        /// <summary>
        /// Gets the subtitles.
        /// </summary>
        /// <param name="jsonObj">The json obj.</param>
        /// <returns></returns>
        private SubtitleInfo[] GetSubtitles(JObject jsonObj)
        {
            var subtitles = new List<SubtitleInfo>();

            // A missing or non-array "data" yields an empty list.
            var data = jsonObj.GetValue("data") as JArray;

            if (data != null)
            {
                foreach (var item in data)
                {
                    var fileId = item.Value<string>("id_fichier");
                    var release = item.Value<string>("release");
                    // The vote counts are read but not stored. Value<int> throws if they are
                    // missing or non-numeric.
                    var votesFor = item.Value<int>("pour");
                    var votesAgainst = item.Value<int>("contre");
                    var title = item.Value<string>("titre");
                    var downloadLink = item.Value<string>("telechargement");

                    int year;
                    // Years that are missing, unparsable or 1900 or earlier become -1, and Year is
                    // then left unset.
                    if (!Int32.TryParse(item.Value<string>("date"), out year) || year <= 1900)
                        year = -1;

                    // When an id is repeated, the first link is kept and later ones are ignored,
                    // yet every duplicate still becomes an entry.
                    if (!_dlMapping.ContainsKey(fileId))
                        _dlMapping.Add(fileId, downloadLink);

                    var subtitle = new SubtitleInfo();
                    subtitle.Title = title;
                    subtitle.Id = fileId;

                    if (year > 0)
                        subtitle.Year = year;

                    subtitle.Releases = String.IsNullOrWhiteSpace(release) ? new string[] { } : new[] { release };
                    subtitle.Language = Language.French;
                    subtitle.Publisher = "anonymous";

                    subtitles.Add(subtitle);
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

        // store "id_fichier" vs dl link
        private readonly Dictionary<string, string> _dlMapping = new Dictionary<string, string>();

        /// <summary>
        /// Downloads the by id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public byte[] DownloadById(string id)
        {
            // Ids not seen in the latest search return null.
            if (!_dlMapping.ContainsKey(id))
                return null;

            using (var wc = CreateWebClient(null))
            {
                // the site creates a cookie when the link is opened - we need to re-create that to allow the download to be allowed
                var downloadLink = _dlMapping[id];

                // The first request only triggers the cookie the site requires. Its body is
                // discarded, and the second request on the same client returns the file.
                wc.DownloadString(downloadLink);
                
                // re-download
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
            // There is no direct download URL. Downloads need the cookie step in DownloadById.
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
                GetVisitHomePage("http://www.subsynchro.com/")
            };
        }

        #region ISubtitleProviderInfo Members

        /// <summary>
        /// Gets the short name.
        /// </summary>
        /// <value>The short name.</value>
        public string ShortName
        {
            get { return "SubSynchro.com"; }
        }

        public string Info
        {
            get { return "French movie subtitles"; }
        }

        public Version Version
        {
            get { return new Version(1, 0, 0); }
        }

        public Types.SubtitleProvider Provider
        {
            get { return Types.SubtitleProvider.SubSynchro; }
        }

        #endregion
    }
}
