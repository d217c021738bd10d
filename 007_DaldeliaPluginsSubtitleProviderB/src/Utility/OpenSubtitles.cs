/*
 * Queries an XML-RPC subtitle search service over HTTP and returns the matching result entries as
 * XML nodes. SearchSubtitles is the entry point. It first logs in through AuthorizeIfNeeded, which
 * keeps a session token in a static field shared by every call. It then builds a request from an
 * XML template, filling its struct members through SetMemberValue and AddMember. XmlRpcCall posts
 * each request and returns the raw response text, and GetXmlRpcResponseValue pulls single named
 * values such as the token or the status out of it. When the server reports the token as
 * unauthorized, the token is cleared and the search runs once more after a fresh login.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn.Utility
{
    // ReSharper disable once InconsistentNaming
    internal class OpenSubtitles
    {
        /// <summary>
        /// Holds the attributes of one subtitle entry; only Id is fixed at construction, and the
        /// other properties are set afterwards.
        /// </summary>
        internal class OpenSubtitlesSubtitleDetails
        {
            public OpenSubtitlesSubtitleDetails(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }
            public bool FlagSynced { get; set; }
            public bool FlagHearingImpaired { get; set; }
            public int Score { get; set; }
            public float? UserRating { get; set; }
            public int Downloads { get; set; }
        }

        /// <summary>
        /// Session token from LogIn, shared by every call; null or empty means a login must happen
        /// before the next request.
        /// </summary>
        private static string m_loginToken;

        /// <summary>
        /// Compared exactly against the status member of a search response to detect a rejected
        /// token.
        /// </summary>
        private const string STATUS_UNAUTHORIZED = "401 Unauthorized";

        /// <summary>
        /// Returns true when a token already exists or a LogIn call yields one. If the HTTP call
        /// fails, XmlRpcCall returns null and GetXmlRpcResponseValue returns null for it, so the
        /// token stays empty and this logs a warning and returns false.
        /// </summary>
        private static bool AuthorizeIfNeeded()
        {
            if (string.IsNullOrEmpty(m_loginToken))
            {
                m_loginToken = GetXmlRpcResponseValue(XmlRpcCall(string.Format(@"<?xml version='1.0'?>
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
                if (string.IsNullOrEmpty(m_loginToken))
                {
                    WriteWarning("AuthorizeIfNeeded", "no token");
                    return false;
                }
            }
            return true;
        }

        private static void WriteWarning(string context, string message)
        {
            PluginManager.OnLogEvent(Types.LogLevel.Warning, string.Format("{0}.{1}: {2}", "OpenSubtitles", context, message));
        }

        /// <summary>
        /// Finds the first member in xnl whose name child equals member, appends value wrapped in a
        /// value element and a type element to it, and returns that member node. Returns null when
        /// no member matches.
        /// </summary>
        private static XmlNode SetMemberValue(XmlDocument doc, XmlNodeList xnl, string member, string value, string type)
        {
            foreach (XmlNode node in xnl)
            {
                XmlElement child = node["name"];
                if (child != null && child.InnerText == member)
                {
                    XmlNode valueNode = doc.CreateNode(XmlNodeType.Element, "value", doc.NamespaceURI);
                    node.AppendChild(valueNode);
                    XmlNode stringNode = doc.CreateNode(XmlNodeType.Element, type, doc.NamespaceURI);
                    valueNode.AppendChild(stringNode);
                    stringNode.InnerText = value;
                    return node;
                }
            }
            return null;
        }


        /// <summary>
        /// Appends a complete member with a name and a typed value to root and returns it. root
        /// must be the struct element, so callers pass the parent of an existing member.
        /// </summary>
        private static XmlNode AddMember(XmlDocument doc, XmlNode root, string member, string value, string type)
        {
            XmlNode memberNode = doc.CreateNode(XmlNodeType.Element, "member", doc.NamespaceURI);
            root.AppendChild(memberNode);

            XmlNode nameNode = doc.CreateNode(XmlNodeType.Element, "name", doc.NamespaceURI);
            nameNode.InnerText = member;
            memberNode.AppendChild(nameNode);

            XmlNode valueRoot = doc.CreateNode(XmlNodeType.Element, "value", doc.NamespaceURI);
            memberNode.AppendChild(valueRoot);
            XmlNode stringNode = doc.CreateNode(XmlNodeType.Element, type, doc.NamespaceURI);
            valueRoot.AppendChild(stringNode);
            stringNode.InnerText = value;
            return memberNode;
        }


        /// <summary>
        /// Returns the value nodes of the result array, or null on a failed login, an empty
        /// response, a missing data member or any exception. canRetry limits the re-login after an
        /// unauthorized status to one recursive attempt.
        /// </summary>
        internal static XmlNodeList SearchSubtitles(string title, string season, string episode, string file, string[] languages, bool canRetry = true)
        {
            if (!AuthorizeIfNeeded())
                return null;
            // Joins languages with commas, so eng and fre give eng,fre; a null array leaves
            // sublanguageid empty.
            var queryLanguages = new StringBuilder();
            if (languages != null)
                for (int i = 0; i < languages.Length; i++)
                {
                    queryLanguages.Append(languages[i]);
                    if (i < languages.Length - 1)
                        queryLanguages.Append(",");
                }

            // ReSharper disable once EmptyGeneralCatchClause
            try
            {
                var xmlDoc = new XmlDocument();
                // The token fills the first parameter; the struct starts with named sublanguageid
                // and query members that carry no value yet.
                xmlDoc.LoadXml(
                    string.Format(@"<?xml version='1.0'?>
        <methodCall>
        <methodName>SearchSubtitles</methodName>
        <params>
        <param>
        <value><string>{0}</string></value>
        </param>
        <param>
        <value><array><data>
        <value><struct>
        <member>
        <name>sublanguageid</name>
        </member>
        <member>
        <name>query</name>
        </member>
        </struct></value>
        </data></array></value>
        </param>
        </params>
        </methodCall>", m_loginToken));

                XmlNodeList xnl = xmlDoc.SelectNodes("/methodCall/params/param/value/array/data/value/struct/member");
                
                // stringNode is the sublanguageid member, so its ParentNode is the struct that the
                // optional members below are appended to.
                XmlNode stringNode = SetMemberValue(xmlDoc, xnl, "sublanguageid", queryLanguages.ToString(), "string");

                if (!string.IsNullOrWhiteSpace(title))
                {
                    XmlNode parentNode = stringNode.ParentNode;
                    AddMember(xmlDoc, parentNode, "query", title, "string");
                }

                // Season and episode are sent only as a pair; one without the other adds neither.
                if (!string.IsNullOrWhiteSpace(season) && !string.IsNullOrWhiteSpace(episode))
                {
                    XmlNode parentNode = stringNode.ParentNode;
                    AddMember(xmlDoc, parentNode, "season", season, "string");
                    AddMember(xmlDoc, parentNode, "episode", episode, "string");
                }

                if (!string.IsNullOrWhiteSpace(file))
                {
                    XmlNode parentNode = stringNode.ParentNode;
                    // FileInfo.Length throws when the file does not exist, which lands in the
                    // catch below and gives null.
                    var fi = new FileInfo(file);
                    string hash = MovieHasher.ComputeMovieHash(file);
                    AddMember(xmlDoc, parentNode, "moviehash", hash, "string");
                    // Invariant culture keeps the size text independent of the current culture.
                    AddMember(xmlDoc, parentNode, "moviebytesize", fi.Length.ToString(CultureInfo.InvariantCulture), "string");
                    AddMember(xmlDoc, parentNode, "tag", fi.Name, "string");
                }
                string response = XmlRpcCall(xmlDoc.OuterXml);

                // A null response gives a null status, so control falls through to the
                // empty-response check.
                string status = GetXmlRpcResponseValue(response, "status");

                if (status == STATUS_UNAUTHORIZED)
                {
                    // Clearing the token makes AuthorizeIfNeeded log in again.
                    m_loginToken = null;
                    if (!canRetry)
                    {
                        WriteWarning("Search", "canRetry=false");
                        return null;
                    }
                    if (!AuthorizeIfNeeded())
                        return null;
                    // The retry passes false, so a second unauthorized status returns null instead
                    // of recursing further.
                    return SearchSubtitles(title, season, episode, file, languages, false);
                }
                if (!string.IsNullOrEmpty(response))
                {
                    // The server's text can carry each accented character as two numeric
                    // references, the first being 195. This folds such a pair into a single
                    // reference 64 higher: "&#195;&#169;" becomes "&#233;". Results of 255 or more
                    // are left unchanged.
                    foreach (Match match in Regex.Matches(response, "&#195;&#(?<code>\\d*?);"))
                    {
                        int code;
                        if (match.Success && match.Groups["code"].Success &&
                            int.TryParse(match.Groups["code"].Value, out code))
                        {
                            int ordinal = code + 64;
                            // Replace swaps every occurrence of the pair at once, so a later match
                            // with the same code finds nothing left to change.
                            if (ordinal < 255)
                                response = response.Replace(string.Format("&#195;&#{0};", code), string.Format("&#{0};", ordinal));
                        }
                    }

                    // Escapes every ampersand, including the references produced above, so the
                    // parser keeps them as literal text such as &#233; instead of resolving them.
                    response = response.Replace("&", "&amp;");

                    var doc2 = new XmlDocument();
                    // Without a resolver, no external resources referenced by the response are
                    // fetched while parsing.
                    doc2.XmlResolver = null;
                    doc2.LoadXml(response);

                    // Looks only at the top-level struct of the first param; its member named data
                    // holds the result array.
                    XmlNodeList nodes = doc2.SelectNodes("/methodResponse/params/param/value/struct/member");

                    if (nodes != null)
                    {
                        foreach (XmlNode child in nodes)
                        {
                            XmlElement element = child["name"];

                            if (element != null && element.InnerText == "data")
                            {
                                XmlNode node = child["value"];

                                // A data member without a value ends the search with null.
                                if (node == null)
                                    return null;

                                // Each node returned is one value element of the array inside the
                                // data member.
                                return node.SelectNodes("array/data/value");
                            }
                        }
                    }
                }

                // Reached when the response is empty or has no data member.
                return null;
            }
            catch
            {
                // Any exception from building, sending or parsing gives null, the same result as
                // finding nothing.
                return null;
            }
        }

        /// <summary>
        /// Walks every struct element in document order and returns the inner text of the first
        /// child of the value of the first member whose name matches, ignoring case, so token
        /// matches a member named Token. Returns null when nothing matches; a null or malformed
        /// response, or a member lacking a name or a value, throws inside the try and also yields
        /// null.
        /// </summary>
        private static string GetXmlRpcResponseValue(string response, string name)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(response);

                foreach (object obj in doc.GetElementsByTagName("struct"))
                {
                    XmlNodeList nodes = ((XmlNode)obj).SelectNodes("member");
                    if (nodes != null)
                    {
                        foreach (XmlNode child in nodes)
                        {
                            if (string.Compare(child.SelectSingleNode("name").InnerText, name, true) == 0)
                                return child.SelectSingleNode("value").ChildNodes[0].InnerText;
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

        private static string _ci;
        /// <summary>
        /// Decodes base64 text and reads the bytes as UTF-8; null gives null, while invalid base64
        /// throws to the caller.
        /// </summary>
        public static string FromBase64String(string text)
        {
            if (text == null)
                return null;
            byte[] b = Convert.FromBase64String(text);

            return Encoding.UTF8.GetString(b);
        }
        // ReSharper disable once InconsistentNaming
        protected static string Ci
        {
            // Decoded once and cached in _ci; used both as the last LogIn parameter and as the
            // HTTP User-Agent.
            get
            {
                return _ci ?? (_ci = (FromBase64String("VkxTdWIgMC45")));
            }
        }

        private static string _url;
        // ReSharper disable InconsistentNaming
        protected static string Url
        {
            // Endpoint address, decoded on first use and cached in _url.
            get { return _url ?? (_url = FromBase64String("aHR0cDovL2FwaS5vcGVuc3VidGl0bGVzLm9yZy94bWwtcnBj")); }
        }

        /// <summary>
        /// Posts query as UTF-8 text/xml over HTTP/1.0 to Url and returns the whole response body.
        /// Any exception, including the one GetResponse throws for a non-success HTTP status, is
        /// logged and gives null.
        /// </summary>
        private static string XmlRpcCall(string query)
        {
            Stream requestStream = null;
            HttpWebResponse responseStream = null;
            Stream responseDataStream = null;
            StreamReader streamReader = null;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Url);

                request.Method = "POST";
                request.ProtocolVersion = HttpVersion.Version10;
                request.UserAgent = Ci;
                request.ContentType = "text/xml";

                byte[] queryBytes = Encoding.UTF8.GetBytes(query);

                // ContentLength is the byte count rather than the character count, so multi-byte
                // characters in a title are counted correctly.
                request.ContentLength = queryBytes.Length;

                requestStream = request.GetRequestStream();
                requestStream.Write(queryBytes, 0, queryBytes.Length);
                // Closing the request stream completes the body before GetResponse is called.
                requestStream.Close();

                responseStream = (HttpWebResponse)request.GetResponse();

                responseDataStream = responseStream.GetResponseStream();

                Encoding encoding;
                try
                {
                    // CharacterSet may be empty or unknown; GetEncoding then throws and UTF-8 is
                    // used instead.
                    encoding = Encoding.GetEncoding(responseStream.CharacterSet);
                }
                catch (Exception)
                {
                    encoding = Encoding.UTF8;
                }

                streamReader = new StreamReader(responseDataStream, encoding);
                return streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                PluginManager.OnLogExceptionEvent(typeof (OpenSubtitles), "XmlRpcCall", ex);
                return null;
            }
            finally
            {
                // The finally block runs on both the return and the exception path; each object is
                // checked for null because a failure can happen before it was assigned.
                if (requestStream != null)
                    requestStream.Dispose();

                if (streamReader != null)
                {
                    streamReader.Close();
                    streamReader.Dispose();
                }

                if (responseDataStream != null)
                {
                    responseDataStream.Close();
                    responseDataStream.Dispose();
                }

                if (responseStream != null)
                    responseStream.Close();
            }
        }
    }
}
