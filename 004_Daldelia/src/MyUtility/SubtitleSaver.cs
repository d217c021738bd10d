/*
 * Writes downloaded subtitle byte arrays to disk and reports where each one was written, together
 * with the video it was matched to. A static entry point hands the download result to one shared
 * instance. That instance first tries the normal location, which is next to the video, a
 * configured folder or a path picked in a save dialog. When that pass writes nothing, it repeats
 * the writes into a local fallback folder. File names are built from the video name, with part
 * numbers, a language code or an index added to tell several subtitles apart, and for multi-part
 * videos nearby files and folders are searched for the matching parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using Daldelia.Types;
using Daldelia.MyTypes;

using Microsoft.Win32;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// All work goes through the one static instance, so the cached folder paths below are shared
    /// by every save.
    /// </summary>
    internal class SubtitleSaver
    {
        #region Singleton pattern
        private static readonly SubtitleSaver _singleton = new SubtitleSaver();
        #endregion


        /// <summary>
        /// Cached result of the default download folder lookup; it is looked up again on each
        /// access while still blank.
        /// </summary>
        private string _SettingDefaultDownloadDir;
        /// <summary>
        /// Cached fallback folder path, set on first access and kept afterwards.
        /// </summary>
        private string _subtitlesFolder;
  

        #region Custom Types
        /// <summary>
        /// Thrown when the user closes the save dialog without choosing a file; TrySaveToDisc
        /// rethrows it so that SaveToDiscSafe returns an empty result instead of writing to the
        /// fallback folder.
        /// </summary>
        [Serializable]
        internal class FilepathNotProvided : Exception
        {
            public FilepathNotProvided() : base() { }
        }

        /// <summary>
        /// One written subtitle: SubtitlePath is where the bytes went, and VideoPath is the video
        /// it was matched to, or null for later entries that share the user's video path.
        /// </summary>
        internal class SaveInfo
        {
            public string VideoPath { get; set; }
            public string SubtitlePath { get; set; }
        }
        #endregion


        /// <summary>
        /// Returns an empty array when nothing was written, whether because there was no data, the
        /// dialog was cancelled or both passes failed.
        /// </summary>
        internal static SaveInfo[] SaveToDisc(string userVideoPath, SubtitleDownloaderBase.DownloadCompletedArgs args)
        {
            return _singleton.SaveToDiscSafe(userVideoPath, args);
        }
        /// <summary>
        /// Tries to ensure files are written to disk in oldschool way.
        /// Should never ask the user any question.
        /// Task manager interation not allowed when in centrelized batch job.
        /// </summary>
        /// <remarks>
        /// If file is not provided by args, and has data to save it will try to save into fallback path. Anyway.
        /// </remarks>
        private SaveInfo[] SaveToDiscSafe(string userVideoPath, SubtitleDownloaderBase.DownloadCompletedArgs args)
        {
            SaveInfo[] result;
            try
            {
                // The first pass uses the normal location rules and may show a save dialog.
                result = TrySaveToDisc(userVideoPath, args, false);
                if (result != null && result.Length > 0)
                {
                    return result;
                }
            }
            catch (SubtitleSaver.FilepathNotProvided)
            {
                // A cancelled dialog ends the save with nothing written, and the fallback pass is
                // not run.
                return new SaveInfo[0];
            }
            // Reached when the first pass wrote nothing or failed. The fallback pass never calls
            // GetDownloadLocation, so no dialog can appear in it.
            result = TrySaveToDisc(userVideoPath, args, true);
            if (result != null && result.Length > 0)
            {
                // Every entry in this pass goes into the fallback folder, so the first path is
                // enough to show which folder was used.
                Globals.MainForm.ShowMessageWarning("subtitle", string.Format("Saved to fallback location: '{0}'.", result[0].SubtitlePath));
            }
            return result;
        }
        /// <summary>
        /// Maps a path to a folder. A directory is returned as is and an existing file gives its
        /// parent folder, while null, a missing path or any exception gives null, which
        /// GetDownloadLocation treats as an unknown video folder.
        /// </summary>
        private string GetVideoDirectory(string videoPath)
        {
            try
            {
                if (videoPath == null)
                {
                    return null;
                }
                else if (Directory.Exists(videoPath))
                {
                    return videoPath;
                }
                else if (File.Exists(videoPath))
                {
                    FileInfo info = new FileInfo(videoPath);
                    return info.Directory.FullName;
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Builds a target path for each entry of args.Data and writes it, and fallbackSave forces
        /// the fallback folder. Any failure other than FilepathNotProvided returns an empty array
        /// even when earlier files were already written, which makes SaveToDiscSafe write them all
        /// again in the fallback folder.
        /// </summary>
        private SaveInfo[] TrySaveToDisc(string userVideoPath, SubtitleDownloaderBase.DownloadCompletedArgs args, bool fallbackSave)
        {
            if (args == null || args.Data == null)
            {
                return new SaveInfo[0];
            }
            try
            {
                var suggestedFilenames = args.FileNames;
                // Append language name only when we have languages with the same name.
                var appendLanguageName = SettingsProvider.Properties.SubtitleNamingAppendLanguageName;
                // In a batch that ensures more than one language, the language code is appended as
                // well, so that subtitles for the same video in different languages get different
                // names.
                if (!appendLanguageName && Globals.BatchInProgress)
                {
                    var ensureLanguages = SettingsProvider.Properties.BatchTryEnsureLanguages2;
                    if (ensureLanguages != null && ensureLanguages.Length > 1)
                    {
                        appendLanguageName = true;
                    }
                }
                // Stays null when no video path is known; every entry then uses userVideoPath and
                // keeps its suggested name.
                string[] multipartedVideoPaths = null;
                // If we have the file, let's try to find other matching files and save 
                // subtitles next to those
                if (!string.IsNullOrWhiteSpace(userVideoPath))
                {
                    if (suggestedFilenames.Length > 1)
                    {
                        // Several suggested names are treated as several parts, so the other part
                        // files are looked up and each subtitle can be named after its own video.
                        multipartedVideoPaths = FindMultipartedVideoPaths(userVideoPath, args);
                    }
                    else
                    {
                        multipartedVideoPaths = new string[] { userVideoPath };
                    }
                    // suggestedFilenames is rewritten in place, and names beyond the parts that
                    // were found reuse userVideoPath.
                    for (int j = 0; j < suggestedFilenames.Length; j++)
                    {
                        string videoPath;
                        if (multipartedVideoPaths != null && multipartedVideoPaths.Length >= (j + 1))
                        {
                            videoPath = multipartedVideoPaths[j];
                        }
                        else
                        {
                            videoPath = userVideoPath;
                        }
                        // appendOnly is true for the first name and for any part that has its own
                        // video, which gives a plain '<video name>.<ext>'. Later names that fall
                        // back to userVideoPath get the part number worked in, so 'Movie CD1' with
                        // j=1 becomes 'Movie CD2.srt'.
                        suggestedFilenames[j] = FileNameToMatchVideo(videoPath, suggestedFilenames[j], j + 1, j == 0 || videoPath != userVideoPath);
                    }
                }
                var result = new List<SaveInfo>();
                for (int i = 0; i < args.Data.Length; i++)
                {
                    // i picks the suggested name, and a missing name becomes a random name ending
                    // in .txt.
                    var subtitleFilepath = GetFileName(args, suggestedFilenames, i, appendLanguageName);
                    var subtitleData = args.Data[i];
                    string explicitVideoPath;
                    // Pairs entry i with the i-th part video when one was found, otherwise with
                    // the user's video.
                    if (multipartedVideoPaths != null && multipartedVideoPaths.Length >= (i + 1))
                    {
                        explicitVideoPath = multipartedVideoPaths[i];
                    }
                    else
                    {
                        explicitVideoPath = userVideoPath;
                    }
                    string videoDir;
                    bool isDir;
                    if (fallbackSave)
                    {
                        videoDir = SettingDefaultFallbackDownloadDir;
                        isDir = true;
                    }
                    else
                    {
                        // isDir false means GetDownloadLocation returned a full file path from the
                        // save dialog, which is used as it stands.
                        var localVideoDir = GetVideoDirectory(explicitVideoPath);
                        videoDir = GetDownloadLocation(localVideoDir, subtitleFilepath, args.Command, args, out isDir);
                    }
                    string subtitlePath;
                    if (isDir)
                    {
                        // A missing or null directory makes Directory.Exists return false, which
                        // sends the write to the fallback folder instead.
                        if (!Directory.Exists(videoDir))
                        {
                            videoDir = SettingDefaultFallbackDownloadDir;
                        }
                        subtitlePath = Path.Combine(videoDir, subtitleFilepath);
                    }
                    else
                    {
                        subtitlePath = videoDir;
                    }
                    // Overwrites any existing file at that path.
                    File.WriteAllBytes(subtitlePath, subtitleData);
                    // Only the first entry records the user's video; later entries record a video
                    // only when they were matched to a different part file.
                    if (i > 0 && explicitVideoPath == userVideoPath)
                    {
                        explicitVideoPath = null;
                    }
                    result.Add(new SaveInfo { SubtitlePath = subtitlePath, VideoPath = explicitVideoPath });
                }
                return result.ToArray();
            }
            catch (SubtitleSaver.FilepathNotProvided)
            {
                // The cancelled-dialog signal has to reach SaveToDiscSafe, so it is rethrown
                // before the catch-all below turns errors into an empty array.
                throw;
            }
            catch
            {
                return new SaveInfo[0];
            }
        }
        /// <summary>
        /// Builds a subtitle name from the video name and the extension of suggestedFileName; a
        /// video path without a usable name yields a random hex name.
        /// </summary>
        private string FileNameToMatchVideo(string videoPath, string suggestedFileName, int i, bool appendOnly)
        {
            var ext = GetSubtitleExtension(suggestedFileName);
            // Make the file name out of video name if possible
            var name = Path.GetFileNameWithoutExtension(videoPath);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = Guid.NewGuid().ToString("N");
            }
            if (appendOnly)
            {
                return string.Format("{0}.{1}", name, ext);
            }
            // The last '1' in the name is taken as the part number and replaced by i, so
            // 'Show.S01.CD1' with i=3 gives 'Show.S01.CD3'. Without any '1', i is inserted before
            // the extension, so 'Movie' with i=2 gives 'Movie.2.srt'.
            var pos = name.LastIndexOf(1.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
            if (pos >= 0)
            { 
                return string.Format("{0}{1}{2}.{3}", name.Substring(0, pos), i, name.Substring(pos + 1), ext);
            }
            else
            { 
                return string.Format("{0}.{1}.{2}", name, i, ext);
            }
        }
        /// <summary>
        /// Looks in order at the configured folder, then the system Downloads folder, then a
        /// Downloads folder under the local app data, which is created if missing. Only a non-blank
        /// result is kept, so a blank setting is looked up again on the next access.
        /// </summary>
        public string SettingDefaultDownloadDir
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_SettingDefaultDownloadDir))
                {
                    _SettingDefaultDownloadDir = SettingsProvider.Properties.DefaultDownloadDir;
                    if (string.IsNullOrWhiteSpace(_SettingDefaultDownloadDir))
                    {
                        _SettingDefaultDownloadDir = WindowsApi.TryGetDownloadsPath();
                        if (String.IsNullOrWhiteSpace(_SettingDefaultDownloadDir))
                        {
                            _SettingDefaultDownloadDir = Path.Combine(Globals.LocalDaldeliaData, "Downloads");
                            if (!Directory.Exists(_SettingDefaultDownloadDir))
                            {
                                Directory.CreateDirectory(_SettingDefaultDownloadDir);
                            }
                        }
                    }
                }
                return _SettingDefaultDownloadDir;
            }
        }
        /// <summary>
        /// Always the Downloads folder under the local app data; it is created on first access if
        /// needed.
        /// </summary>
        public string SettingDefaultFallbackDownloadDir
        {
            get
            {
                if (_subtitlesFolder == null)
                {
                    _subtitlesFolder = Path.Combine(Globals.LocalDaldeliaData, "Downloads");

                    if (!Directory.Exists(_subtitlesFolder))
                    {
                        Directory.CreateDirectory(_subtitlesFolder);
                    }
                }
                return _subtitlesFolder;
            }
        }
        /// <summary>
        /// Fixed at VideoFolderOrAsk, so non-batch saves go next to the video, or ask for a file
        /// when no video folder is known.
        /// </summary>
        public DownloadLocation SettingDownloadLocation
        {
            get
            {
                return DownloadLocation.VideoFolderOrAsk;
            }
        }

        internal const string CommandCustomFolder = "custom-folder";
        internal const string CommandOpenWithNotepad = "notepad";

        /// <summary>
        /// Shows a save dialog seeded with the suggested name and filtered to its extension;
        /// cancelling throws FilepathNotProvided rather than returning null.
        /// </summary>
        private string GetUserSelectedFilePath(string suggestedFileName)
        {
            var saveFileDialog = WpfUtility.CreateSaveFileDialog();
            saveFileDialog.FileName = suggestedFileName;
            if (!string.IsNullOrWhiteSpace(suggestedFileName))
            { 
                saveFileDialog.Filter = string.Format("Subtitle Files|*.{0}", Path.GetExtension(suggestedFileName).TrimStart(new char[] { '.' }));
            }
            if (saveFileDialog.ShowDialog() == true)
            {
                return saveFileDialog.FileName;
            }
            throw new FilepathNotProvided();
        }
        /// <summary>
        /// Returns the extension without its dot. A name with no extension gives an empty string,
        /// and an exception, such as from a null name, gives 'txt'.
        /// </summary>
        private string GetSubtitleExtension(string subtitleFileName)
        {
             try
             {
                return Path.GetExtension(subtitleFileName).TrimStart(new char[]{ '.'});
             }
             catch
             {
                 return "txt";
             }
        }
        /// <summary>
        /// If there is already a file saved it, and other video files that match the name 
        /// we'll name subtitles based on this.
        /// Works only for CDs and DVDs.
        /// </summary>
        private string[] FindMultipartedVideoPaths(string videoPath, SubtitleDownloaderBase.DownloadCompletedArgs args)
        {
            // Returns null when inputs are missing. Otherwise the result lists the given video
            // first, followed by the other parts, and cnt, the number of subtitles, is the number
            // of parts expected.
            if (args == null || args.Data == null || string.IsNullOrWhiteSpace(videoPath))
            {
                return null;
            }
            try
            {
                int cnt = args.Data.Length;
                var fileInfo = new FileInfo(videoPath);
                var result = new List<string>();
                result.Add(videoPath);
                if (fileInfo.Directory != null)
                {
                    // ext is without dot already
                    var files = GetVideoFiles(fileInfo.Directory.FullName, string.Format("*.{0}", fileInfo.Extension.TrimStart(new char[] { '.' })));
                    // Same folder and same extension with exactly one file per subtitle: all of
                    // them are taken in sorted order after the given video. For example, cnt=2
                    // with 'B.avi' chosen next to 'A.avi' gives ['B.avi', 'A.avi'].
                    if (files.Length == cnt)
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            if (string.Compare(files[i], videoPath, true) != 0)
                            {
                                result.Add(files[i]);
                            }
                        }
                        return result.ToArray();
                    }
                    else if (files.Length > cnt)
                    {
                        // filter this files we found in a single folder
                        var files2 = new List<string>();
                        // Too many candidates, so only names of equal length that differ by at
                        // most one edit are kept, such as 'Film CD1.avi' and 'Film CD2.avi'. The
                        // given video itself passes with distance 0 and is skipped when copied
                        // below.
                        foreach (var f in files)
                        {
                            var info2 = new FileInfo(f);
                            // compute name that with only single number change
                            if (info2.Name.Length == fileInfo.Name.Length)
                            {
                                if (StringUtil.ComputeLevenshteinDistance(fileInfo.Name, info2.Name) <= 1)
                                { 
                                    files2.Add(f);
                                }
                            }
                        }
                        // something left after filtering
                        if (files2.Count == cnt)
                        {
                            files2.Sort();
                            for (int i = 0; i < files2.Count; i++)
                            {
                                if (string.Compare(files2[i], videoPath, true) != 0)
                                {
                                    result.Add(files2[i]);
                                }
                            }
                            return result.ToArray();
                        }
                    }
                    // AAA CD1 AAA CD2
                    if (fileInfo.Directory.Parent != null)
                    {
                        // Every folder beside the video's folder, its own folder included, is
                        // searched for a single video with the same extension. The folder count
                        // only needs to reach cnt, but the collected list must match it exactly.
                        var subFolders = Directory.GetDirectories(fileInfo.Directory.Parent.FullName);
                        if (subFolders.Length >= cnt)
                        {
                            foreach (var sf in subFolders)
                            {
                                var files2 = GetVideoFiles(sf, string.Format("*.{0}", fileInfo.Extension.TrimStart(new char[] { '.' })));
                                if (files2.Length == 1)
                                {
                                    if (string.Compare(files2[0], videoPath, true) != 0)
                                    {
                                        result.Add(files2[0]);
                                    }
                                }
                            }
                            // should match too
                            if (result.Count == cnt)
                            {
                                return result.ToArray();
                            }
                            // No exact match, so the list is reset to just the given video before
                            // the next strategy.
                            result.Clear();
                            result.Add(videoPath);
                        }
                    }
                    // AAA/CD1/CD1.AAA AAA/CD2/CD2.AAA
                    if (fileInfo.Directory.Parent != null && fileInfo.Directory.Parent.Parent != null)
                    {
                        // Two levels up: each folder there must hold exactly one subfolder with
                        // exactly one matching video, and the number of those folders must equal
                        // cnt.
                        var subFolders = Directory.GetDirectories(fileInfo.Directory.Parent.Parent.FullName);
                        if (subFolders.Length == cnt)
                        {
                            foreach (var sf in subFolders)
                            {
                                var subSubFolders = Directory.GetDirectories(sf);
                                if (subSubFolders.Length == 1)
                                {
                                    var files2 = GetVideoFiles(subSubFolders[0], string.Format("*.{0}", fileInfo.Extension.TrimStart(new char[] { '.' })));
                                    if (files2.Length == 1)
                                    {
                                        if (string.Compare(files2[0], videoPath, true) != 0)
                                        {
                                            result.Add(files2[0]);
                                        }
                                    }
                                }
                            }
                        }
                        // should match too
                        if (result.Count == cnt)
                        {
                            return result.ToArray();
                        }
                        // On a mismatch the collected list is dropped and execution falls through
                        // to the default below.
                        result.Clear();
                        result.Add(videoPath);
                    }
                }
            }
            catch
            {
            }
            // well lets return same video for all subs
            var result2 = new string[args.Data.Length];
            // No strategy matched or an exception occurred, so every subtitle is paired with the
            // given video, one entry per data item.
            for (int i = 0; i < args.Data.Length; i++)
            {
                result2[i] = videoPath;
            }
            return result2;
        }
        /// <summary>
        /// Lists the top-level files that match each ';'-separated pattern, or the global video
        /// filter when none is given, then merges and sorts them; any error gives an empty array.
        /// </summary>
        private static string[] GetVideoFiles(string folder, string videoExtension)
        {
            try
            {
                if (videoExtension == null)
                {
                    videoExtension = Globals.VideoExtensionsFilter;
                }
                var exts = videoExtension.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var localFiles = new List<string>();
                foreach (var ext in exts)
                {
                    var files = Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly);
                    if (files != null && files.Length > 0)
                    {
                        localFiles.AddRange(files);
                    }
                }
                localFiles.Sort();
                return localFiles.ToArray();
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Produces the final file name from the safe form of the suggested name, then an optional
        /// language code, then an optional 1-based index, then the extension. The index is added to
        /// every entry when any two neighbouring suggested names are equal ignoring case, so
        /// duplicates get '.1', '.2' and so on before the extension.
        /// </summary>
        protected string GetFileName(SubtitleDownloaderBase.DownloadCompletedArgs args, string[] suggestedfileNames, int fileIndex, bool appendLanguageName = false)
        {
            bool hasSameFilenames = false;
            if (suggestedfileNames != null && suggestedfileNames.Length > 1)
            {
                for (int i = 1; i < suggestedfileNames.Length; i++)
                {
                    if (string.Compare(suggestedfileNames[i - 1], suggestedfileNames[i], true) == 0)
                    {
                        hasSameFilenames = true;
                        break;
                    }
                }
            }
            bool appendLanguageCode = false;
            if (hasSameFilenames)
            {
                appendLanguageCode = true;
            }
            string suggestedFilename;
            if (suggestedfileNames != null && suggestedfileNames.Length > fileIndex)
            {
                suggestedFilename = suggestedfileNames[fileIndex];
            }
            else
            {
                suggestedFilename = string.Format("{0}.txt", Guid.NewGuid().ToString("N"));
            }
            suggestedFilename = MyFile.GetSafeFileName(suggestedFilename);
            var filenameBuilder = new System.Text.StringBuilder();
            filenameBuilder.Append(Path.GetFileNameWithoutExtension(suggestedFilename));
            
            if (appendLanguageName)
            {
                // Uses the language of args.Subtitle for every index, so all entries of one call
                // get the same code.
                filenameBuilder.AppendFormat(".{0}", Globals.LangUtil.GetCodeByLanguage(args.Subtitle.Language));
            }
            if (appendLanguageCode)
            {
                filenameBuilder.AppendFormat(".{0}", (fileIndex + 1));
            }
            
            filenameBuilder.AppendFormat(".{0}", GetSubtitleExtension(suggestedFilename));

            return filenameBuilder.ToString();
        }
        /// <summary>
        /// Returns a folder with isDir true, or a full file path chosen in a dialog with isDir
        /// false. The custom-folder command, and non-batch saves without a known video folder, show
        /// the dialog. Batch jobs without that command never do: they try the video folder, then an
        /// existing default folder, then the fallback folder.
        /// </summary>
        protected string GetDownloadLocation(string videoPath, string suggestedFileName, string command, SubtitleDownloaderBase.DownloadCompletedArgs myArgs, out bool isDir)
        {
            // User selects
            if (command == CommandCustomFolder)
            {
                isDir = false;
                // could throw exception file not provided, that is wanted 
                return GetUserSelectedFilePath(suggestedFileName);
            }
            // Normal operation, video file folder is the preferred save location
            isDir = true;
            if (myArgs != null && myArgs.IsBatchJob)
            {
                // When download folder is provided, use it
                if (!string.IsNullOrWhiteSpace(videoPath))
                {
                    return videoPath;
                }
                // First try to use default download dir, because it would checked if it exists
                // and maybe restore after some error or reset in settings
                if (!string.IsNullOrWhiteSpace(SettingDefaultDownloadDir) && Directory.Exists(SettingDefaultDownloadDir))
                {
                    return SettingDefaultDownloadDir;
                }

                // Fallback, EnsureBatchJobPaths should cover this later
                return SettingDefaultFallbackDownloadDir;
            }
            // Make sure user select folder
            else if (SettingDownloadLocation == DownloadLocation.AlwaysChosenByUser)
            {
                isDir = false;
                // could throw exception file not provided, that is wanted 
                return GetUserSelectedFilePath(suggestedFileName);
            }
            else if (SettingDownloadLocation == DownloadLocation.AlwaysCustomFolder)
            {
                return SettingDefaultDownloadDir;
            }
            else if (SettingDownloadLocation == DownloadLocation.VideoFolderOrAsk)
            {
                if (string.IsNullOrWhiteSpace(videoPath))
                {
                    isDir = false;
                    // Video path is not known, strange that Downloads filepath is not set
                    return GetUserSelectedFilePath(suggestedFileName);
                }
                else
                {
                    return videoPath;
                }
            }
            else if (SettingDownloadLocation == DownloadLocation.Auto)
            {
                if (!string.IsNullOrWhiteSpace(videoPath))
                {
                    return videoPath;
                }
                return SettingDefaultDownloadDir;
            }
            else
            {
                // An unknown setting throws, and TrySaveToDisc turns that into an empty result.
                throw new Exception(string.Format("DownloadLocation '{0}' not supported.", SettingDownloadLocation));
            }
        }
    }
}
