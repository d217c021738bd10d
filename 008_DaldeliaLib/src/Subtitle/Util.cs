/*
 * Searches the subtitle web service by video hash, keeps one best subtitle per requested language
 * by a ranking rule, and downloads the chosen files to disk. SearchByHash only selects.
 * DownloadSubtitles takes such a selection, gets a download ticket per subtitle, waits out any
 * server delay, decodes the Base64 zip payload and writes each entry read through ReadEntry.
 * DownloadByHash does both steps in one call, hashing a local file first. Argument errors are
 * thrown before the service block, while failures inside it are rewrapped with the prefix 'Error
 * while calling web service'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Daldelia.Lib.Language;
using Daldelia.Lib.SubtitlesAPI;
using Utility.Video;

// ReSharper disable once CheckNamespace
namespace Daldelia.Lib.Subtitle
{
    using Subtitle = global::Daldelia.Lib.SubtitlesAPI.Subtitle;

    public class Util
    {
        /// <summary>
        /// Ranking rules for choosing one subtitle per language, parsed case-insensitively from the
        /// priority string. Only the first four have a comparison branch in the selection loops.
        /// </summary>
        private enum Priority
        {
            MaxDownloads,
            MaxRate,
            MinReports,
            Newest,
            LinkedFirst
        }

        /// <summary>
        /// Returns at most one subtitle per requested language, in the order of the languages
        /// argument, chosen from a hash search that title, season and episode can narrow further.
        /// An empty array means nothing was found or nothing matched a requested language.
        /// </summary>
        public static Subtitle[] SearchByHash(Guid session, string hash, string title, byte? season, int? episode,
            string[] languages, string priority, bool linkedSubtitlesHavePriority)
        {
            // Checked before the try block, so this error and the other argument errors reach the
            // caller without the web service prefix.
            if (languages == null || languages.Length <= 0)
                throw new Exception("Missing argument: languages");

            Priority prior;
            // A null or empty priority falls back to MaxRate; otherwise the name is matched
            // ignoring case, so 'newest' gives Newest, and an unknown name becomes an 'Invalid
            // argument' exception.
            if (string.IsNullOrEmpty(priority))
                prior = Priority.MaxRate;
            else
            {
                try
                {
                    prior = (Priority)Enum.Parse(typeof(Priority), priority, true);
                }
                catch (Exception)
                {
                    throw new Exception("Invalid argument: priority");
                }
            }

            var languageList = new List<SubtitleLanguage>();
            foreach (var language in languages)
            {
                // Each code is mapped to the service's language enum; the first unknown code stops
                // the loop and throws a message that lists every supported code.
                var subtitleLanguage = Language.Util.GetLanguageByCode(language);
                if (subtitleLanguage == SubtitleLanguage.Unknown)
                {
                    var builder = new StringBuilder();
                    builder.AppendFormat("Language is not supported: {0}", language);
                    builder.AppendLine();
                    builder.AppendLine();
                    builder.AppendFormat("Supported language codes: ");
                    builder.AppendLine();
                    foreach (var supportedLanguageCode in Language.Util.GetSupportedLanguageCodes())
                    {
                        // Pads each code with dots to ten characters so the language names line
                        // up, e.g. a two-letter code gets eight dots; a code longer than ten
                        // characters gives a negative count, and the string constructor throws.
                        var diff = 10-supportedLanguageCode.Length;
                        var multiplied = new string('.', diff);
                        builder.AppendFormat("{0}{1}{2}", supportedLanguageCode,multiplied, Enum.GetName(typeof(SubtitleLanguage), Language.Util.GetLanguageByCode(supportedLanguageCode)));
                        builder.AppendLine();
                    }

                    throw new
                        Exception(builder.ToString());
                }
                languageList.Add(subtitleLanguage);
            }
            try
            {
                using (var invoker = new SubtitlesAPI.Daldelia())
                {
                    var genres = (Genre[])Enum.GetValues(typeof(Genre));

                    Subtitle[] subtitleResult;
                    Release[] release;
                    bool moreResults;
                    string statusSting;

                    // A false return means the search failed, and the status text is the only
                    // error detail passed on.
                    if (!invoker.SearchSubtitles3(session, hash, title, null, season, episode, languageList.ToArray(), genres, null, null, out subtitleResult, out release, out moreResults, out statusSting))
                    {
                        // Only this exact status text becomes QuotaReached, which the catch below
                        // lets through unwrapped so callers can tell it apart from other service
                        // errors.
                        if (statusSting == "Quota reached")
                            throw new Types.Exception.QuotaReached();

                        throw new Exception(string.Format("Web service returned error: {0}", statusSting));
                    }

                    if (subtitleResult == null || subtitleResult.Length <= 0)
                        return new Subtitle[] { };

                    var subtitleList = new List<Subtitle>();
                    // Selection runs once per requested language, so a duplicated language code
                    // puts the same subtitle in the result twice.
                    foreach (var language in languageList)
                    {
                        // First pass: records whether the service returned any linked subtitle in
                        // this language, which decides whether unlinked ones are skipped in the
                        // second pass.
                        bool hasLinkedSubtitlesByLanguage = false;
                        foreach (var subtitle in subtitleResult)
                        {
                            if (subtitle.Language == language && subtitle.IsLinked)
                            {
                                hasLinkedSubtitlesByLanguage = true;
                                break;
                            }
                        }

                        Subtitle maxSubtitle = null;
                        foreach (var subtitle in subtitleResult)
                        {
                            if (subtitle.Language == language)
                            {
                                // With linked priority on and at least one linked candidate,
                                // unlinked candidates are ignored; if there is no linked
                                // candidate, every candidate of the language competes.
                                if (linkedSubtitlesHavePriority && hasLinkedSubtitlesByLanguage && !subtitle.IsLinked)
                                    continue;

                                // The first eligible candidate is taken without a comparison, so a
                                // language with a single match returns it even under a priority
                                // that has no comparison branch.
                                if (maxSubtitle == null)
                                {
                                    maxSubtitle = subtitle;
                                    continue;
                                }

                                // Comparisons are strict, so on a tie the candidate earlier in the
                                // service result wins; with MaxDownloads, counts of 50, 80 and 80
                                // select the second one.
                                if (prior == Priority.MaxDownloads)
                                {
                                    if (subtitle.Downloads > maxSubtitle.Downloads)
                                        maxSubtitle = subtitle;
                                }
                                else if (prior == Priority.MaxRate)
                                {
                                    if (subtitle.Rate > maxSubtitle.Rate)
                                        maxSubtitle = subtitle;
                                }
                                else if (prior == Priority.MinReports)
                                {
                                    if (subtitle.Reports < maxSubtitle.Reports)
                                        maxSubtitle = subtitle;
                                }
                                else if (prior == Priority.Newest)
                                {
                                    // Newest compares Created values. LinkedFirst reaches the else
                                    // branch below and throws as soon as a second candidate of a
                                    // language is compared, and the general catch rewraps that
                                    // exception.
                                    if (subtitle.Created > maxSubtitle.Created)
                                        maxSubtitle = subtitle;
                                }
                                else
                                    throw new Exception(string.Format("Priority '{0}' is not supported.", Enum.GetName(typeof(Priority), prior)));
                            }
                        }

                        // Languages with no eligible match are left out, so the result can be
                        // shorter than the languages argument.
                        if(maxSubtitle != null)
                            subtitleList.Add(maxSubtitle);
                    }
                    if(subtitleList.Count<=0)
                        return new Subtitle[] { };

                    return subtitleList.ToArray(); 
                }
            }
            catch(Types.Exception.QuotaReached)
            {
                // Rethrown as it is; without this clause the general catch below would wrap the
                // quota error in a plain Exception.
                throw;
            }
            catch (Exception ex)
            {
                // Wraps every other failure, including the 'Web service returned error' exceptions
                // above, keeping only the message text; the original exception is not attached as
                // the inner exception.
                throw new Exception(string.Format("Error while calling web service: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Called before a download waits on the server's delay, with a ready-made message and the
        /// delay in seconds, so a caller can show a countdown.
        /// </summary>
        public delegate void DownloadPausedHandler(string message, int seconds);      

        /// <summary>
        /// Downloads each given subtitle, such as a SearchByHash result, into outDir, or into the
        /// directory of path when outDir is null or empty, and returns the full paths written in
        /// download order.
        /// </summary>
        public static string[] DownloadSubtitles(Guid session, string path, Subtitle[] subtitles, bool appendLanguageCode, string outDir, int? codePage, DownloadPausedHandler downloadPausedHandler)
        {
            try
            {
                // Only the directory part of path is used here; FileInfo does not require the file
                // to exist.
                if(string.IsNullOrEmpty(outDir))
                {
                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Directory == null)
                        throw new Exception("Directory is null!");

                    outDir = fileInfo.Directory.FullName;
                }

                using (var invoker = new SubtitlesAPI.Daldelia())
                {
                    var outFiles = new List<string>();

                    // Each subtitle goes through ticket, wait, download and write before the next
                    // one starts; an error on any subtitle stops the rest, and files already
                    // written stay on disk.
                    foreach (var info in subtitles)
                    {
                        string outputDataBase64;
                        short secondsDelay;
                        string statusString;
                        double fps;

                        string downloadTicket;
                        // The ticket obtained here is passed to DownloadByID4 below, and the
                        // service may also return a delay in seconds to wait first.
                        if (
                            !invoker.GetDownloadTicket(session, null, info.SubtitleID.ToString(), out downloadTicket,
                                out secondsDelay, out statusString))
                        {
                            throw new Exception(string.Format("Web service returned error: {0}", statusString));
                        }

                        // Blocks the calling thread for the whole delay, e.g. 30 seconds becomes
                        // Sleep(30000); the handler runs first, on the same thread.
                        if (secondsDelay > 0)
                        {
                            if (downloadPausedHandler != null)
                            {
                                downloadPausedHandler(
                                    string.Format(
                                        "You do not have enough points. Download will start in {0} seconds...",
                                        secondsDelay), secondsDelay);
                            }

                            System.Threading.Thread.Sleep(secondsDelay * 1000);
                        }

                        // Without a code page, the UTF-8 code page, 65001, is requested; the
                        // payload returns as Base64 text.
                        if (!invoker.DownloadByID4(session, info.SubtitleID, !codePage.HasValue ? Encoding.UTF8.CodePage : codePage.Value, false, downloadTicket, out outputDataBase64, out fps, out statusString))
                            throw new Exception(string.Format("Web service returned error: {0}", statusString));
                        

                        string extension;
                        // The extension depends only on the subtitle type: Sub and SubViewer2 both
                        // give 'sub', and an unmapped type throws before anything is written for
                        // this subtitle.
                        if (info.SubtitleType == SubtitleType.Srt)
                            extension = "srt";
                        else if (info.SubtitleType == SubtitleType.Sub)
                            extension = "sub";
                        else if (info.SubtitleType == SubtitleType.SubViewer2)
                            extension = "sub";
                        else if (info.SubtitleType == SubtitleType.SAMI)
                            extension = "sami";
                        else
                            throw new Exception(string.Format("Extensio {0} is not supported.", Enum.GetName(typeof(SubtitleType), info.SubtitleType)));

                        using (var stream = new MemoryStream(Convert.FromBase64String(outputDataBase64)))
                        {
                            var file = new ZipFile(stream);
                            // Counts the archive entries, then caps the count at NumberOfDiscs, so
                            // extra entries are skipped: 3 entries with NumberOfDiscs 2 write
                            // entries 0 and 1, and NumberOfDiscs 0 writes nothing.
                            var discs = 0;
                            foreach (var zipEntry in file)
                            {
                                if (!(zipEntry is ZipEntry))
                                    continue;

                                discs++;
                            }

                            discs = Math.Min(discs, info.NumberOfDiscs);

                            stream.Seek(0, SeekOrigin.Begin);
                            for (int disc = 0; disc < discs; disc++)
                            {
                                var zipEntry = file[disc];
                                var bytes = ReadEntry(file, zipEntry);


                                // Entries are taken by archive position from 0, and the zero-based
                                // index plus one numbers the discs from 1 in file names.
                                var zipDisc = zipEntry.ZipFileIndex + 1;
                                // Only the file name of path without its extension is kept. The
                                // disc number appears only when more than one disc is written, and
                                // the language code only when appendLanguageCode is set. For
                                // movie.avi with two SRT discs and the flag set, this gives
                                // movie.1.xx.srt and movie.2.xx.srt, where xx is the code for the
                                // subtitle's language.
                                string outFile = path;
                                if (!appendLanguageCode)
                                {
                                    if (discs > 1)
                                        outFile = string.Format("{0}.{1}.{2}", Path.GetFileNameWithoutExtension(path), zipDisc, extension);
                                    else
                                        outFile = string.Format("{0}.{1}", Path.GetFileNameWithoutExtension(path), extension);
                                }
                                else
                                {
                                    if (discs > 1)
                                        outFile = string.Format("{0}.{1}.{2}.{3}", Path.GetFileNameWithoutExtension(path), zipDisc, Language.Util.GetCodeByLanguage(info.Language), extension);
                                    else
                                        outFile = string.Format("{0}.{1}.{2}", Path.GetFileNameWithoutExtension(path), Language.Util.GetCodeByLanguage(info.Language), extension);
                                }

                                var outFullFile = Path.Combine(outDir, outFile);
                                // WriteAllBytes replaces an existing file, so without the language
                                // code, subtitles of different languages with the same type
                                // overwrite each other, while each path is still added to the
                                // list.
                                File.WriteAllBytes(outFullFile, bytes);
                                outFiles.Add(outFullFile);
                            }
                        }
                    }

                    return outFiles.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Every failure in this method, such as a refused ticket or an unreadable zip,
                // surfaces as a plain Exception carrying this prefix and only the original
                // message.
                throw new Exception(string.Format("Error while calling web service: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Copies one entry's uncompressed content into a byte array in 4096-byte chunks; a known
        /// Size limits how much is requested, and a negative Size means reading until the stream
        /// ends.
        /// </summary>
        private static byte[] ReadEntry(ZipFile file, ZipEntry zipEntry)
        {
            using (var reader = file.GetInputStream(zipEntry))
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[4096];
                var remaining = zipEntry.Size;
                while (remaining != 0)
                {
                    // Requests a whole chunk when the size is unknown or more than 4096 bytes
                    // remain, and otherwise only the rest; Size 10000 reads 4096, 4096 and 1808.
                    var count = remaining < 0 || remaining > chunk.Length ? chunk.Length : (int)remaining;
                    var read = reader.Read(chunk, 0, count);
                    // A read of zero ends the loop, so a stream shorter than Size yields fewer
                    // bytes rather than looping forever; with Size 0 the loop never runs.
                    if (read <= 0)
                        break;
                    buffer.Write(chunk, 0, read);
                    if (remaining > 0)
                        remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Hashes a local video file, searches by that hash and downloads the best subtitle per
        /// language in one call, always with the UTF-8 code page. Unlike SearchByHash, linked
        /// subtitles get no preference, and a quota status is not turned into QuotaReached.
        /// </summary>
        public static string[] DownloadByHash(Guid session, string path, string[] languages, string priority, string outDir, DownloadPausedHandler downloadPausedHandler)
        {
            if (string.IsNullOrEmpty(path))
                throw new Exception("Missing argument: path");

            if (!File.Exists(path))
                throw new Exception(string.Format("File does not exist: {0}", path));

            if (languages == null || languages.Length <= 0)
                throw new Exception("Missing argument: languages");

            Priority prior;
            if (string.IsNullOrEmpty(priority))
                prior = Priority.MaxRate;
            else
            {
                try
                {
                    prior = (Priority)Enum.Parse(typeof(Priority), priority, true);
                }
                catch (Exception)
                {
                    throw new Exception("Invalid argument: priority");
                }
            }

            // Runs before the language codes are checked and outside the try block, so its errors
            // reach the caller unwrapped, and an unsupported code is reported only after hashing.
            var hash = Checksum.Compute(path);

            var languageList = new List<SubtitleLanguage>();
            foreach (var language in languages)
            {
                var subtitleLanguage = Language.Util.GetLanguageByCode(language);
                if (subtitleLanguage == SubtitleLanguage.Unknown)
                {
                    var builder = new StringBuilder();
                    builder.AppendFormat("Language is not supported: {0}", language);
                    builder.AppendLine();
                    builder.AppendLine();
                    builder.AppendFormat("Supported language codes: ");
                    builder.AppendLine();
                    foreach (var supportedLanguageCode in Language.Util.GetSupportedLanguageCodes())
                    {
                        var diff = 10 - supportedLanguageCode.Length;
                        var multiplied = new string('.', diff);
                        builder.AppendFormat("{0}{1}{2}", supportedLanguageCode, multiplied,
                                             Enum.GetName(typeof(SubtitleLanguage), Language.Util.GetLanguageByCode(supportedLanguageCode)));
                        builder.AppendLine();
                    }

                    throw new Exception(builder.ToString());
                }
                languageList.Add(subtitleLanguage);
            }
            try
            {
                if (string.IsNullOrEmpty(outDir))
                {
                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Directory == null)
                        throw new Exception("Directory is null!");

                    outDir = fileInfo.Directory.FullName;
                }

                using (var invoker = new SubtitlesAPI.Daldelia())
                {
                    var genres = (Genre[])Enum.GetValues(typeof(Genre));

                    Subtitle[] subtitleResult;
                    Release[] release;
                    bool moreResults;
                    string statusSting;

                    // Only the hash and the languages narrow this search, and a 'Quota reached'
                    // status takes the generic error path here.
                    if (
                        !invoker.SearchSubtitles3(session, hash, null, null, null, null, languageList.ToArray(), genres, null,
                            null, out subtitleResult, out release, out moreResults, out statusSting))
                        throw new Exception(string.Format("Web service returned error: {0}", statusSting));

                    if (subtitleResult == null || subtitleResult.Length <= 0)
                        return new string[] { };

                    var subtitleList = new List<Subtitle>();
                    // Same per-language selection as in SearchByHash, without the linked-subtitle
                    // rule; a priority without a comparison branch throws when a second candidate
                    // appears.
                    foreach (var language in languageList)
                    {
                        Subtitle maxSubtitle = null;
                        foreach (var subtitle in subtitleResult)
                        {
                            if (subtitle.Language == language)
                            {
                                if (maxSubtitle == null)
                                {
                                    maxSubtitle = subtitle;
                                    continue;
                                }

                                if (prior == Priority.MaxDownloads)
                                {
                                    if (subtitle.Downloads > maxSubtitle.Downloads)
                                        maxSubtitle = subtitle;
                                }
                                else if (prior == Priority.MaxRate)
                                {
                                    if (subtitle.Rate > maxSubtitle.Rate)
                                        maxSubtitle = subtitle;
                                }
                                else if (prior == Priority.MinReports)
                                {
                                    if (subtitle.Reports < maxSubtitle.Reports)
                                        maxSubtitle = subtitle;
                                }
                                else if (prior == Priority.Newest)
                                {
                                    if (subtitle.Created > maxSubtitle.Created)
                                        maxSubtitle = subtitle;
                                }
                                else
                                    throw new Exception(string.Format("Priority '{0}' is not supported.",
                                                                      Enum.GetName(typeof (Priority), prior)));
                            }
                        }

                        if(maxSubtitle != null)
                            subtitleList.Add(maxSubtitle);
                    }
                    if (subtitleList.Count <= 0)
                        return new string[] { };

                    // The download loop matches DownloadSubtitles, except that the code page is
                    // fixed to UTF-8 and every name carries the disc number and the language code.
                    var outFiles = new List<string>();
                    foreach (var info in subtitleList)
                    {
                        string outputDataBase64;
                        short secondsDelay;
                        string statusString;
                        double fps;

                        string downloadTicket;
                        if (!invoker.GetDownloadTicket(session, null, info.SubtitleID.ToString(), out downloadTicket, out secondsDelay, out statusString))
                        {
                            throw new Exception(string.Format("Web service returned error: {0}", statusString));
                        }

                        if (secondsDelay > 0)
                        {
                            if (downloadPausedHandler != null)
                            {
                                downloadPausedHandler(
                                    string.Format(
                                        "You do not have enough points. Download will start in {0} seconds...",
                                        secondsDelay), secondsDelay);
                            }

                            System.Threading.Thread.Sleep(secondsDelay*1000);
                        }

                        if (!invoker.DownloadByID4(session, info.SubtitleID, Encoding.UTF8.CodePage, false, downloadTicket, out outputDataBase64, out fps, out statusString))
                            throw new Exception(string.Format("Web service returned error: {0}", statusString));


                        string extension;
                        if (info.SubtitleType == SubtitleType.Srt)
                            extension = "srt";
                        else if (info.SubtitleType == SubtitleType.Sub)
                            extension = "sub";
                        else if (info.SubtitleType == SubtitleType.SubViewer2)
                            extension = "sub";
                        else if (info.SubtitleType == SubtitleType.SAMI)
                            extension = "sami";
                        else
                            throw new Exception(string.Format("Extension {0} is not supported.",Enum.GetName(typeof(SubtitleType),info.SubtitleType)));

                        using (var stream = new MemoryStream(Convert.FromBase64String(outputDataBase64)))
                        {
                            var file = new ZipFile(stream);
                            var discs = 0;
                            foreach (var zipEntry in file)
                            {
                                if (!(zipEntry is ZipEntry))
                                    continue;

                                discs++;
                            }

                            discs = Math.Min(discs, info.NumberOfDiscs);

                            stream.Seek(0, SeekOrigin.Begin);
                            for (int disc = 0; disc < discs; disc++)
                            {                            
                                var zipEntry = file[disc];
                                var bytes = ReadEntry(file, zipEntry);


                                var zipDisc = zipEntry.ZipFileIndex + 1;
                                // Even a single disc gets a number: movie.avi with one SRT entry
                                // gives movie.1.xx.srt.
                                var outFile = string.Format("{0}.{1}.{2}.{3}", Path.GetFileNameWithoutExtension(path), zipDisc, Language.Util.GetCodeByLanguage(info.Language), extension);                            
                                var outFullFile = Path.Combine(outDir, outFile);
                                File.WriteAllBytes(outFullFile, bytes);
                                outFiles.Add(outFullFile);
                            }
                        }
                    }

                    return outFiles.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Wraps failures of the search, download and write steps; argument and hash errors
                // raised before this try reach the caller unwrapped.
                throw new Exception(string.Format("Error while calling web service: {0}", ex.Message));
            }
        }        
    }
}
