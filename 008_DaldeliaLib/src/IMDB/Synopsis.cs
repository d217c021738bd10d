/*
 * Downloads the synopsis page for an IMDb title and returns its text, with <br/> tags turned into
 * line breaks and links replaced by their inner text. The input may be an ID or a URL: everything
 * up to the last '/' is dropped before the ID is put into the synopsis URL. A page without the
 * expected synopsis div gives null at once, while exceptions lead to up to three attempts 100 ms
 * apart and then null.
 */
using System;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;

namespace Daldelia.Lib.IMDB
{
    public class Synopsis
    {
        public static string Get(string imdbId)
        {
            if (string.IsNullOrEmpty(imdbId))
            {
                return null;
            }

            int index = imdbId.LastIndexOf('/');
            if (index >= 0)
            {
                imdbId = imdbId.Substring(index + 1);
            }

            string uri = string.Format("http://www.imdb.com/title/{0}/synopsis", imdbId);
            using (WebClient client = new WebClient())
            {
                for (int retry = 0; retry < 3; retry++)
                {
                    try
                    {
                        string value = client.DownloadString(uri);
                        value = HttpUtility.HtmlDecode(value);

                        Match match = Regex.Match(value, "<div id=\"swiki\\.2\\.1\">(?<content>.*?)</div>", RegexOptions.Singleline);
                        if (!match.Groups["content"].Success)
                        {
                            return null;
                        }

                        string content = match.Groups["content"].Value.Trim();
                        content = Regex.Replace(content, "<br.*?/>", Environment.NewLine);
                        content = Regex.Replace(content, "<a.*?>(?<content>.*?)</a>", "${content}");
                        return content;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }

                return null;
            }
        }
    }
}
