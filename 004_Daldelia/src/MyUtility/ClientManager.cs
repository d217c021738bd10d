using System;
using System.Net;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// The program's HTTP set-up: protocol settings and the web client every download uses.
    /// </summary>
    internal class ClientManager
    {
        /// <summary>TLS 1.2 on, no 100-continue round trip, several parallel calls per host.</summary>
        internal static void InitServicePointManager()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 10);
        }

        /// <summary>
        /// Sets the user agent (the program's own when none is given) and lets the system proxy see the user's
        /// credentials. The service is reached by its host name, so canAddHost needs no Host header.
        /// </summary>
        internal static void AutoInitWebClient(MyWebClient wc, bool canAddHost = false, string userAgent = null)
        {
            wc.Headers[HttpRequestHeader.UserAgent] = userAgent ?? string.Format("Daldelia/{0}", Globals.Version);
            if (wc.Proxy != null)
                wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }

        /// <summary>WebClient that asks for gzip or deflate and applies an optional timeout (ms).</summary>
        internal class MyWebClient : WebClient
        {
            public int? Timeout { get; set; }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                var httpWebRequest = request as HttpWebRequest;
                if (httpWebRequest != null)
                    httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                if (request != null && Timeout != null)
                    request.Timeout = Timeout.Value;
                return request;
            }
        }
    }
}
