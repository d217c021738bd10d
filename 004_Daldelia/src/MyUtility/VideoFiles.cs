using System;
using System.IO;
using System.Linq;

namespace Daldelia.MyUtility
{
    internal static class NfoUtility
    {
        /// <summary>The IMDb id named in the video's .nfo file (same name first, then any in its folder); null when none.</summary>
        internal static string GetImdbIdFromNfo(string videoPath)
        {
            try
            {
                var dir = Path.GetDirectoryName(videoPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return null;
                var own = Path.ChangeExtension(videoPath, ".nfo");
                var nfos = Directory.GetFiles(dir, "*.nfo").OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                return nfos.Select(f => Globals.TryGetImdbId(File.ReadAllText(f))).FirstOrDefault(id => id != null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return null;
            }
        }
    }

    internal static class SubtitleUtil
    {
        private static readonly string[] SubtitleExtensions = { ".srt", ".sub", ".sami", ".sv2" };

        /// <summary>True when a subtitle with the video's name lies beside it, also with the language code the naming
        /// setting appends ("Film.srt", "Film.en.srt"); subtitlePath is that file, the shortest name first.</summary>
        internal static bool IsSubtitleAvailable(string videoPath, out string subtitlePath)
        {
            subtitlePath = Directory.GetFiles(Path.GetDirectoryName(videoPath), Path.GetFileNameWithoutExtension(videoPath) + ".*")
                .Where(f => SubtitleExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f.Length).FirstOrDefault();
            return subtitlePath != null;
        }
    }
}
