using System;
using System.IO;
using System.Linq;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// New versions that the launcher downloads into the local data folder's Update folder, one folder per version;
    /// a folder still holding a "downloading" file is not complete yet. The launcher installs a complete one at the
    /// next start.
    /// </summary>
    internal static class Updater
    {
        private const string DownloadingMarker = "downloading";

        /// <summary>
        /// The newest version above this one: its number when it is ready, "downloading;number" while it is still coming
        /// (onDownloaded gets the number once it is complete), null when there is none or on error (errorDesc).
        /// </summary>
        internal static string IsLocalUpdateReady(Action<string> onDownloaded, out string errorDesc)
        {
            errorDesc = null;
            try
            {
                var updates = Globals.GetLocalDaldeliaDataAbsolutePath("Update");
                var current = new Version(Globals.Version);
                Version parsed;
                var newest = Directory.GetDirectories(updates)
                    .Select(d => Version.TryParse(Path.GetFileName(d), out parsed) ? parsed : null)
                    .Where(v => v != null && v > current)
                    .OrderByDescending(v => v)
                    .FirstOrDefault();
                if (newest == null)
                    return null;

                var folder = Path.Combine(updates, newest.ToString());
                if (!File.Exists(Path.Combine(folder, DownloadingMarker)))
                    return newest.ToString();

                var watcher = new FileSystemWatcher(folder, DownloadingMarker);
                watcher.Deleted += (sender, e) =>
                {
                    watcher.Dispose();
                    if (onDownloaded != null)
                        onDownloaded(newest.ToString());
                };
                watcher.EnableRaisingEvents = true;
                return "downloading;" + newest;
            }
            catch (Exception ex)
            {
                errorDesc = ex.Message;
                return null;
            }
        }
    }
}
