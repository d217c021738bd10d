/*
 * Looks up a video's title, IMDb id, year, season and episode from an XML-RPC web service, using
 * the video's file hash. GetDetails logs in when no token is cached, sends the hash with the
 * token, and reads fields from the reply through GetXmlRpcResponseValue. XmlRpcCall does the HTTP
 * POST. The token lives in a static field shared by all calls; it is cleared and renewed once when
 * the service reports the caller as unauthorized.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Daldelia.Plugins.SubtitleProvider.BuiltIn.Utility;
using Daldelia.Types;

namespace Daldelia.MyUtility
{
    class OpenSubtitles
    {
        /// <summary>
        /// Session token from LogIn; null or empty means the next call logs in first.
        /// </summary>
        static string m_loginToken;
        private const string STATUS_UNAUTHORIZED = "401 Unauthorized";

        private static string _ci;
        /// <summary>
        /// Client identifier decoded once from base64 and reused; it is sent both as a LogIn
        /// argument and as the HTTP user agent.
        /// </summary>
        protected static string Ci
        {
            get
            {
                if (_ci == null)
                {
                    _ci = StringUtil.FromBase64String("VkxTdWIgMC45");
                }
                return _ci;
            }
        }

        private static string _url;
        /// <summary>
        /// Service endpoint decoded once from base64 and cached.
        /// </summary>
        protected static string Url
        {
            get
            {
                if (_url == null)
                {
                    _url = StringUtil.FromBase64String("aHR0cDovL2FwaS5vcGVuc3VidGl0bGVzLm9yZy94bWwtcnBj");
                }
                return _url;
            }
        }

        /// <summary>
        /// Returns null when login fails, the call fails or the service gives no title. canRetry
        /// limits the unauthorized path to one new login and one repeated call, so a rejected token
        /// cannot cause endless recursion.
        /// </summary>
        internal static IMDb GetDetails(string videoFile, bool canRetry = true)
        {
            if (!AuthorizeIfNeeded())
            {
                return null;
            }

            string hash = MovieHasher.ComputeMovieHash(videoFile);

            string response = XmlRpcCall(String.Format(@"<?xml version='1.0'?>
        <methodCall>
        <methodName>CheckMovieHash2</methodName>
        <params>
        <param>
        <value><string>{0}</string></value>
        </param>
        <param>
        <value><array><data>
        <value>{1}</value>
        </data></array></value>
        </param>
        </params>
        </methodCall>", m_loginToken, hash));

            if (GetXmlRpcResponseValue(response, "status") == STATUS_UNAUTHORIZED)
            {
                m_loginToken = null;

                if (!canRetry)
                {
                    return null;
                }

                if (!AuthorizeIfNeeded())
                {
                    return null;
                }

                return GetDetails(videoFile, canRetry: false);
            }

            string title = GetXmlRpcResponseValue(response, "MovieName");

            if (string.IsNullOrWhiteSpace(title))
            {
                return null;
            }

            var imdb = new IMDb { Title = title };

            string im = GetXmlRpcResponseValue(response, "MovieImdbID");

            // The raw id goes through Globals.TryGetImdbId, and only a non-blank result is stored.
            im = Globals.TryGetImdbId(im);

            if (!string.IsNullOrWhiteSpace(im))
            {
                imdb.Id = im;
            }

            string sYear = GetXmlRpcResponseValue(response, "MovieYear");
            int year;

            if (!string.IsNullOrWhiteSpace(sYear) && int.TryParse(sYear, out year))
            {
                imdb.Year = year;
            }

            string sSeason = GetXmlRpcResponseValue(response, "SeriesSeason");
            int season;

            // A season is kept only if it is above 0, and the episode only when a season was kept.
            // For example, SeriesSeason "0" with SeriesEpisode "5" leaves both unset.
            if (!string.IsNullOrWhiteSpace(sSeason) && int.TryParse(sSeason, out season) && season > 0)
            {
                imdb.Season = season;
            }

            string sEpisode = GetXmlRpcResponseValue(response, "SeriesEpisode");
            int episode;

            if (!string.IsNullOrWhiteSpace(sEpisode) && int.TryParse(sEpisode, out episode))
            {
                if (imdb.Season != null)
                {
                    imdb.Episode = episode;
                }
            }

            return imdb;
        }

        private static bool AuthorizeIfNeeded()
        {
            if (String.IsNullOrEmpty(m_loginToken))
            {
                // LogIn is sent with two empty strings, then "all", then the client identifier.
                // The token member of the reply becomes the cached token.
                m_loginToken = GetXmlRpcResponseValue(XmlRpcCall(String.Format(@"<?xml version='1.0'?>
        <methodCall>
        <methodName>LogIn</methodName>
        <params>
        <param>
        <value><string></string></value>
        </param>
        <param>
        <value><string></string></value>
        </param>
        <param>
        <value><string>all</string></value>
        </param>
        <param>
        <value><string>{0}</string></value>
        </param>
        </params>
        </methodCall>", Ci)), "token");

                if (String.IsNullOrEmpty(m_loginToken))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Searches every struct in the reply for a member whose name matches case-insensitively,
        /// and returns the inner text of the first child of its value, which is the text inside the
        /// typed element. For &lt;name&gt;status&lt;/name&gt;&lt;value&gt;&lt;string&gt;200
        /// OK&lt;/string&gt;&lt;/value&gt; and name "status" it returns "200 OK". The first match
        /// in document order wins; no match, a null reply or any parse error gives null.
        /// </summary>
        private static string GetXmlRpcResponseValue(String response, String name)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                // Without a resolver, the parser fetches no external DTDs or entities referenced
                // by the reply.
                xml.XmlResolver = null;

                xml.LoadXml(response);

                foreach (XmlNode structMember in xml.GetElementsByTagName("struct"))
                {
                    XmlNodeList memebers = structMember.SelectNodes("member");

                    if (memebers != null)
                    {
                        foreach (XmlNode member in memebers)
                        {
                            if (String.Compare(member.SelectSingleNode("name").InnerText, name, true) == 0)
                            {
                                return member.SelectSingleNode("value").ChildNodes[0].InnerText;
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the XML body as UTF-8 over HTTP 1.0 and returns the reply as a string, or null on
        /// any network or read error.
        /// </summary>
        private static string XmlRpcCall(String query)
        {
            Stream requestStream = null;
            HttpWebResponse response = null;
            Stream responseStream = null;
            StreamReader streamReader = null;

            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ProtocolVersion = HttpVersion.Version10;
                httpWebRequest.UserAgent = Ci;
                httpWebRequest.ContentType = "text/xml";

                byte[] bytes = Encoding.UTF8.GetBytes(query);
                httpWebRequest.ContentLength = bytes.Length;
                requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                response = (HttpWebResponse)httpWebRequest.GetResponse();
                responseStream = response.GetResponseStream();

                Encoding encoding;

                try
                {
                    // The reply is decoded with the charset the server declares. A missing or
                    // unknown charset makes GetEncoding throw, and decoding falls back to UTF-8.
                    encoding = Encoding.GetEncoding(response.CharacterSet);
                }
                catch (Exception)
                {
                    encoding = Encoding.UTF8;
                }

                streamReader = new StreamReader(responseStream, encoding);

                return streamReader.ReadToEnd();                
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (requestStream != null)
                {
                    requestStream.Dispose();
                }

                if (streamReader != null)
                {
                    streamReader.Close();
                    streamReader.Dispose();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                    responseStream.Dispose();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
        }
    }
}
