// Stand-in for the six subtitle websites the built-in provider plug-ins (007) read: ondertitel.com,
// www.subsynchro.com, www.subom.net, subs.com.ru, www.tvsubtitles.net and www.undertexter.se. A small HTTP
// server on 127.0.0.1 that the plug-ins reach as their web proxy (http_proxy), so it answers for every site,
// choosing the site by the requested host. Pages and downloads come from its catalogue (Catalogue.cs). It also
// answers for www.imdb.com with the title and synopsis pages stored for a few IMDb ids (008's Nfo and Synopsis).
//   mono SubtitleSites.exe [port (8411)] [catalogue folder (catalogue beside the exe)]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace SubtitleSites
{
    class Request
    {
        public Uri Url;
        public NameValueCollection Query;
        public string Cookie;
    }

    class Response
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body;
        public string SetCookie;

        public static Response Html(string html, Encoding encoding = null)
        {
            encoding = encoding ?? Encoding.UTF8;
            return new Response { Body = encoding.GetBytes(html), ContentType = "text/html; charset=" + encoding.WebName };
        }

        public static Response Zip(byte[] zip)
        {
            return new Response { Body = zip, ContentType = "application/zip" };
        }

        public static Response NotFound()
        {
            return new Response { Status = 404, Body = Encoding.UTF8.GetBytes("<html><body><h1>404 Not Found</h1></body></html>") };
        }
    }

    class Program
    {
        static Sites _sites;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8411;
            string dir = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue");
            _sites = new Sites(new Catalogue(dir));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SubtitleSites listening on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Serve(client);
                    }
                    catch (IOException)
                    {
                        // the client went away
                    }
                });
            }
        }

        /// <summary>
        /// One request a connection: the request line names the whole URL (proxy form) or only the
        /// path, with the site in the Host header.
        /// </summary>
        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string first = reader.ReadLine();
                if (first == null)
                    return;
                string[] requestLine = first.Split(' ');
                string host = null, cookie = null, line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    string name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : string.Empty;
                    if (name == "host")
                        host = line.Substring(colon + 1).Trim();
                    else if (name == "cookie")
                        cookie = line.Substring(colon + 1).Trim();
                }

                Response response;
                try
                {
                    string target = requestLine[1];
                    var url = new Uri(target.StartsWith("http://") ? target : "http://" + host + target);
                    response = _sites.Answer(new Request { Url = url, Query = HttpUtility.ParseQueryString(url.Query), Cookie = cookie });
                }
                catch (Exception ex)
                {
                    response = new Response { Status = 500, Body = Encoding.UTF8.GetBytes(ex.Message) };
                }

                var head = new StringBuilder();
                head.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, (HttpStatusCode)response.Status);
                head.AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\nConnection: close\r\n", response.ContentType, response.Body.Length);
                if (response.SetCookie != null)
                    head.AppendFormat("Set-Cookie: {0}\r\n", response.SetCookie);
                head.Append("\r\n");
                byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(response.Body, 0, response.Body.Length);
            }
        }
    }
}
