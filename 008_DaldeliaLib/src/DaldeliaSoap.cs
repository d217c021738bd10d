/*
 * Points the generated SOAP client at the address from the library settings for every request,
 * whatever URI it is given. Each request uses HTTP/1.1 without keep-alive and SOAP 1.1, asks for
 * compressed responses and carries a user agent shared by all instances.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using Daldelia.Lib.Properties;

namespace Daldelia.Lib
{
    [WebServiceBinding(Name = "Daldelia", Namespace = "http://subtitles.example/doc/")]
    public class DaldeliaSoap : SoapHttpClientProtocol
    {
        private static Uri _webServiceUriDaldeliaServer;      

        public DaldeliaSoap()
        {
            EnableDecompression = true;
            // The agent property is static, so each new instance resets it for every instance in
            // the process.
            DaldeliaUserAgent = "Daldelia.Lib/1.0.2";
        }

        protected static Uri WebServiceUriDaldeliaServer
        {
            get
            {
                // The URI is built from the settings on first use and then cached for the life of
                // the process.
                if( _webServiceUriDaldeliaServer == null ) {
                    _webServiceUriDaldeliaServer
                        = new Uri( Settings.Default.Daldelia_Lib_SubtitlesAPI_SubtitlesAPI2 );
                }

                return _webServiceUriDaldeliaServer;
            }
        }

        protected override WebRequest GetWebRequest( Uri uri )
        {
            // The uri argument is ignored; the request always goes to the cached settings URI.
            var request = base.GetWebRequest(WebServiceUriDaldeliaServer) as HttpWebRequest;            
            if( request != null ) {

                if( !String.IsNullOrEmpty( DaldeliaUserAgent )) {
                    request.UserAgent = DaldeliaUserAgent;
                }

                request.KeepAlive        = false;
                request.ProtocolVersion = HttpVersion.Version11;
            }

            SoapVersion = SoapProtocolVersion.Soap11;

            return request;
        }

        public static string DaldeliaUserAgent { get; set; }
    }
}
