/*
 * WebClient that asks servers for gzip or deflate bodies and decompresses them, applies an
 * optional timeout in milliseconds, can record the Set-Cookie header, and hands back HTTP error
 * responses instead of throwing.
 */
using System;
using System.Net;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn
{
    public class CompressionWebClient : WebClient
    {
        public int? Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var httpWebRequest = base.GetWebRequest(address) as HttpWebRequest;
            if (httpWebRequest != null)
            {
                httpWebRequest.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Without a value the request keeps the HttpWebRequest default timeout.
                if (Timeout != null)
                    httpWebRequest.Timeout = Timeout.Value;
            }
            return httpWebRequest;
        }



        #region Cookies

        internal bool SetCookies { get; set; }

        internal string Cookie { get; private set; }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            try
            {
                WebResponse response = base.GetWebResponse(request);

                // Only the raw Set-Cookie header of the latest response is stored; when SetCookies
                // is false, Cookie keeps whatever it held before.
                if (SetCookies && response != null && response.Headers != null)
                    Cookie = response.Headers["Set-Cookie"];
                return response;
            }
            catch (WebException ex)
            {
                // Protocol errors such as 404 or 500 return their response so callers can read the
                // body; timeouts, name-resolution failures and other errors still throw.
                if (ex.Response == null || ex.Status != WebExceptionStatus.ProtocolError)
                    throw;

                return ex.Response;
            }
        }

        #endregion
    }
}
