/*
 * Static entry points that turn a movie ID, URL, title or video file into IMDb data. GetNfo
 * reduces its argument to an ID, builds the title URL and hands it to Nfo.GetInfo. FindImdb and
 * the two video lookups call the SubtitlesAPI.Daldelia web service; the video lookups send a
 * checksum computed from the file. The web-service methods report failures as exceptions whose
 * message wraps the original one, while GetNfo and GetIMDbFromUrl return null for empty input.
 */
using System;

namespace Daldelia.Lib.IMDB
{
    public class Util
    {
        /// <summary>
        /// Return NFO text from IMDB.
        /// </summary>
        /// <param name="imdb">IMDB ID or Url.</param>
        /// <returns>Nfo.</returns>
        public static string GetNfo(string imdb)
        {
            if (string.IsNullOrEmpty(imdb))
            {
                return null;
            }

            // Keeps only the text after the last '/', so ".../title/tt1234567" becomes
            // "tt1234567".
            int index = imdb.LastIndexOf('/');
            if (index >= 0)
            {
                imdb = imdb.Substring(index + 1);
            }

            // Any exception from Nfo is reported as null, matching GetInfo's own failure result.
            try
            {
                Nfo nfo = new Nfo(string.Format("http://www.imdb.com/title/{0}", imdb));
                return nfo.GetInfo();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Find IMDB ids based on the title of the movie.
        /// </summary>
        /// <param name="title">Movie title.</param>
        /// <returns>IMDB (array).</returns>
        public static string[] FindImdb(string title)
        {
            return FindImdb(title, null);
        }

        /// <summary>
        /// Find IMDB ids based on the title of the movie and its year (optional).
        /// </summary>
        /// <param name="title">Movie title.</param>
        /// <param name="year">Movie title year.</param>
        /// <returns>IMDB (array).</returns>
        public static string[] FindImdb(string title, int? year)
        {
            // An empty title is rejected before the web service is created.
            if (string.IsNullOrEmpty(title))
            {
                throw new Exception("Missing argument: title");
            }

            using (SubtitlesAPI.Daldelia webService = new SubtitlesAPI.Daldelia())
            {
                try
                {
                    SubtitlesAPI.IMDB[] imdbs;
                    string error;
                    // A true return means success: a null array becomes an empty one, otherwise
                    // each entry's Id is copied in order. On a false return the service's error
                    // text is thrown, but that exception is caught below, so its message ends up
                    // nested inside "Error while calling web service: ...".
                    if (webService.FindIMDB(title, year, out imdbs, out error))
                    {
                        if (imdbs == null)
                        {
                            return new string[] { };
                        }

                        System.Collections.Generic.List<string> imdbsStr = new System.Collections.Generic.List<string>();
                        foreach (SubtitlesAPI.IMDB imdb in imdbs)
                        {
                            imdbsStr.Add(imdb.Id);
                        }

                        return imdbsStr.ToArray();
                    }

                    throw new Exception(string.Format("Web service returned error: {0}", error));
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error while calling web service: {0}", ex.Message));
                }
            }
        }

        public static string FindImdbByVideo(System.Guid session, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("Missing argument: path");
            }

            if (!System.IO.File.Exists(path))
            {
                throw new Exception(string.Format("File does not exist: {0}", path));
            }

            // Checksum.Compute runs outside the try, so its exceptions reach the caller without
            // the web-service wrapping.
            string checksum = Utility.Video.Checksum.Compute(path);

            try
            {
                using (SubtitlesAPI.Daldelia webService = new SubtitlesAPI.Daldelia())
                {
                    SubtitlesAPI.IMDB imdb;
                    string error;
                    if (webService.GetDetailsByHash(session, checksum, out imdb, out error))
                    {
                        if (imdb != null)
                        {
                            if (imdb.Id != null)
                            {
                                // Only an Id starting with "tt", in any case, is returned; a
                                // missing record, a null Id or any other prefix gives null.
                                if (imdb.Id.ToLower().StartsWith("tt"))
                                {
                                    return imdb.Id;
                                }
                                else
                                {
                                    return null;
                                }
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }

                    throw new Exception(string.Format("Web service returned error: {0}", error));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error while calling web service: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Same lookup as FindImdbByVideo, but it returns the whole record the service sent without
        /// checking its Id; null when the service sent none.
        /// </summary>
        public static SubtitlesAPI.IMDB FindDetailsByVideo(System.Guid session, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("Missing argument: path");
            }

            if (!System.IO.File.Exists(path))
            {
                throw new Exception(string.Format("File does not exist: {0}", path));
            }

            string checksum = Utility.Video.Checksum.Compute(path);

            try
            {
                using (SubtitlesAPI.Daldelia webService = new SubtitlesAPI.Daldelia())
                {
                    SubtitlesAPI.IMDB imdb;
                    string error;
                    if (webService.GetDetailsByHash(session, checksum, out imdb, out error))
                    {
                        if (imdb != null)
                        {
                            return imdb;
                        }
                        else
                        {
                            return null;
                        }
                    }

                    throw new Exception(string.Format("Web service returned error: {0}", error));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error while calling web service: {0}", ex.Message));
            }
        }

        public static string GetIMDbFromUrl(string urlOrId)
        {
            if (string.IsNullOrEmpty(urlOrId))
            {
                return null;
            }

            urlOrId = urlOrId.Trim(new char[] { '/' });

            int slash = urlOrId.LastIndexOf('/');
            if (slash >= 0)
            {
                return urlOrId.Substring(slash + 1).Trim();
            }

            return urlOrId.Trim();
        }
    }
}
