/*
 * Fetches a poster image for an IMDb id or URL and writes it to disk as .jpg or .png. The work is
 * a chain of asynchronous WebClient steps: download the page HTML, extract the image address with
 * a regular expression, and download the image bytes. The bytes are then checked to decode as JPEG
 * or PNG before the handler that writes the file is called. The handler travels between steps as
 * the request user state, and the client is disposed when the chain ends early or completes.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using Daldelia.Types;
using static Daldelia.MyUtility.ClientManager;

namespace Daldelia.MyUtility
{
    class PosterDownloader
    {
        /// <summary>
        /// Do not add "." to extension.
        /// </summary>
        internal static string[] SupportedFormats = new [] { "jpg", "png" };

        /// <summary>
        /// Invoke this function in signature synchronization context (UI).
        /// </summary>
        public static void SaveToFileAsync(string imdbOrUrl, string filePathWithoutExtension)
        {            
            // The extension comes from the checked image format, with JPEG mapping to
            // SupportedFormats[0] and PNG to [1]. So "Movie" with a JPEG becomes "Movie.jpg".
            // Write errors are ignored.
            GetPosterDataAsync(imdbOrUrl, (bytes, format) =>
            {
                string ext;

                if (format.Equals(ImageFormat.Jpeg))
                {
                    ext = SupportedFormats[0];                    
                }
                else if (format.Equals(ImageFormat.Png))
                {
                    ext = SupportedFormats[1];                    
                }
                else
                {
                    ext = null;
                }

                if (!string.IsNullOrWhiteSpace(ext))
                {
                    string file = string.Format("{0}.{1}", filePathWithoutExtension, ext);

                    try
                    {
                        File.WriteAllBytes(file, bytes);
                    }
                    catch
                    {                        
                    }
                }
            });
        }

        /// <summary>
        /// Invoke this function in signature synchronization context (UI).
        /// </summary>    
        private static void GetPosterDataAsync(string imdbOrUrl, Action<byte[], ImageFormat> posterHandler)
        {
            MyWebClient client = null;

            try
            {
                // A blank resolved URL ends here before any client is created, so nothing needs
                // disposing.
                string url = Globals.GetIMDbUrl(imdbOrUrl);

                if(string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                client = new MyWebClient();            
                DaldeliaServerProxy.AutoInitWebClientWithFriendlyUserAgent(client, false);    
                client.DownloadStringCompleted += client_DownloadStringCompleted;
                // posterHandler is passed as user state so the static completion handlers can
                // reach it.
                client.DownloadStringAsync(new Uri(url), posterHandler);
            }
            catch
            {
                // The client is disposed here only when setting up the request throws; otherwise
                // the completion handlers own it.
                TryDispose(ref client);
            }            
        }

        /// <summary>
        /// Takes the variable by reference so the caller's reference is set to null after disposal;
        /// disposal errors are swallowed.
        /// </summary>
        private static void TryDispose(ref MyWebClient obj)
        {
            if (obj == null)
            {
                return;
            }

            try
            {
                obj.Dispose();
            }
            catch
            {
            }
            finally
            {
                obj = null;
            }
        }

        private static void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            var client = sender as MyWebClient;

            if (client == null)
            {
                return;
            }

            // Unsubscribing first stops this handler from firing again when the same client is
            // reused for the image download.
            client.DownloadStringCompleted -= client_DownloadStringCompleted;

            if (e.Cancelled || e.Error != null)
            {
                TryDispose(ref client);
                return;
            }

            // Captures the image path that lies between the media host and the "._V" size suffix,
            // after the primary-image block. A page without that layout fails the match and ends
            // the chain.
            var match = Regex.Match(e.Result, "\"img_primary\".*?src=\".*?//ia.media-imdb.com/(?<url>.*?)\\._V.*?itemprop=\"image\"", RegexOptions.Singleline | RegexOptions.IgnoreCase);


            if (!match.Success || !match.Groups["url"].Success)
            {
                TryDispose(ref client);
                return;
            }

            // Leading and trailing slashes and spaces are trimmed before the path is joined back
            // onto the host.
            var imgUrl = match.Groups["url"].Value.Trim('/', ' ');
            imgUrl = string.Format("http://ia.media-imdb.com/{0}", imgUrl);                        

            client.DownloadDataCompleted += client_DownloadDataCompleted;
            // The same client and user state carry on to the image download, and disposal now
            // falls to client_DownloadDataCompleted.
            client.DownloadDataAsync(new Uri(imgUrl), e.UserState);            
        }
               
        private static void client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            var client = sender as MyWebClient;

            if (client == null)
            {
                return;
            }

            client.DownloadDataCompleted -= client_DownloadDataCompleted;

            try
            {
                if (e.Cancelled || e.Error != null || e.Result == null || e.Result.Length == 0)
                {
                    return;
                }

                try
                {
                    var posterHandler = e.UserState as Action<byte[], ImageFormat>;
                    EnsureValidImageAndHandle(e.Result, posterHandler);
                }
                catch
                {
                    // corrupted image?...
                }
            }
            finally
            {
                // The client is disposed here whatever happened, which ends the chain.
                TryDispose(ref client);
            }           
        }

        /// <summary>
        /// Decodes the bytes to learn their real format and calls the handler only for JPEG or PNG.
        /// Other formats, undecodable data or a missing handler result in nothing being done.
        /// </summary>
        private static void EnsureValidImageAndHandle(byte[] data, Action<byte[], ImageFormat> posterHandler)
        {
            if (posterHandler == null)
            {
                return;
            }

            if (data == null || data.Length == 0)
            {
                return;
            }

            // theoretically, should never throws...
            using (var ms = new MemoryStream(data))
            {
                try
                {
                    using (Image img = Image.FromStream(ms))
                    {
                        ImageFormat format = img.RawFormat;

                        if (format.Equals(ImageFormat.Jpeg) || format.Equals(ImageFormat.Png))
                        {
                            posterHandler(data, format);
                        }
                    }
                }
                catch
                {
                    // corrupted image?...
                }
            }
        }
    }
}
