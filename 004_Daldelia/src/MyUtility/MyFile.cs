using Daldelia.MyTypes;
using System;
namespace Daldelia.MyUtility {
    internal class MyFile {
        /// <summary>
        /// Replaces invalid path characters with spaces before extracting the file name, so
        /// GetFileName does not throw on them.
        /// </summary>
        internal static string GetSafeFileName(string path) {
            path = EnsureValidFileName(path);
            return System.IO.Path.GetFileName(path);
        }
        private static string EnsureValidFileName(string testName) {
            var sb = new System.Text.StringBuilder();
            // Only invalid path characters are replaced, not the wider set of invalid file-name
            // characters.
            var invalidFileChars = System.IO.Path.GetInvalidPathChars();
            foreach (char ch in invalidFileChars) {
                sb.Append(ch);
            }
            // Escape keeps characters that are special inside a regex from breaking the character
            // class.
            var rg = new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(sb.ToString()) + "]");
            if (!rg.IsMatch(testName)) {
                return testName;
            }
            testName = rg.Replace(testName, " ");
            return testName;
        }
        /// <summary>
        /// Wrapper that turns any exception from the full overload into null.
        /// </summary>
        internal static async System.Threading.Tasks.Task<Daldelia.MyTypes.VideoDetails> GetVideoDetailsAsync(string filePath, string hash = null) {
            try {
                return await GetVideoDetailsAsync(filePath, hash, true);
            } catch {
                return null;
            }
        }
        /// <summary>
        /// Builds VideoDetails for the supplied file path.
        /// If hash is supplied and starts with a known version prefix then it is used as is.
        /// Otherwise it is calculated from current passed file path.
        /// </summary>
        /// <param name="filePath">Full file path of video file</param>
        /// <param name="hash">Optional hash for the file. If this parameter is supplied then client must ensure that passed hash matches to passed filePath</param>
        /// <returns>Video details for the file</returns>
        internal static async System.Threading.Tasks.Task<Daldelia.MyTypes.VideoDetails> GetVideoDetailsAsync(string filePath, string hash, bool isCallerAsync) {
            // Returns null for a blank path, a missing file or a hash that cannot be computed.
            if (string.IsNullOrWhiteSpace(filePath)) {
                return null;
            }
            if (!System.IO.File.Exists(filePath)) {
                return null;
            }
            if (hash == null) {
                hash = await Utility.Video.Checksum.ComputeHash2Async(filePath);
            }
            if (string.IsNullOrWhiteSpace(hash)) {
                return null;
            }
            // A supplied hash without a "02" or "03" prefix is discarded and recomputed from the
            // file.
            if (!hash.StartsWith("02") && !hash.StartsWith("03")) {
                hash = await Utility.Video.Checksum.ComputeHash2Async(filePath);
                if (string.IsNullOrWhiteSpace(hash)) {
                    return null;
                }
            }
            var fi = new System.IO.FileInfo(filePath);
            return new VideoDetails {
                Filename = GetSafeFileName(filePath),
                DirContext = TryGetDirContext(fi.Directory),
                Hash = hash,
                Size = fi.Length
            };
        }
        /// <summary>
        /// Returns at most two names ordered parent first, e.g. C:\Movies\Show\ep.mkv gives
        /// ["Movies", "Show"]; returns null on any error.
        /// </summary>
        private static string[] TryGetDirContext(System.IO.DirectoryInfo dir) {
            try {
                if (dir == null) {
                    return null;
                }
                var dirStructure = new System.Collections.Generic.List<string>(2);
                if (!string.IsNullOrWhiteSpace(dir.Name)) {
                    dirStructure.Add(dir.Name);
                }
                var parentDir = dir.Parent;
                if (parentDir != null) {
                    if (!string.IsNullOrWhiteSpace(parentDir.Name)) {
                        dirStructure.Add(parentDir.Name);
                    }
                }
                // The list was filled child first, so reversing puts it in outer-to-inner order.
                dirStructure.Reverse();
                return dirStructure.ToArray();
            } catch {
                return null;
            }
        }
    }
}
