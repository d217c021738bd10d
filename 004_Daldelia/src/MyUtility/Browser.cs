using System;
using System.Diagnostics;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// Opens addresses in the user's web browser.
    /// </summary>
    internal static class Browser
    {
        internal static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Globals.Log.WriteException("Browser.OpenUrl", ex);
            }
        }
    }

    /// <summary>
    /// Text helpers of the web calls.
    /// </summary>
    internal static class WebText
    {
        /// <summary>URL-encodes a query value.</summary>
        internal static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }
    }

    internal static class NetUtil
    {
        /// <summary>A UNC path (\\server\share) or a path on a mapped network drive.</summary>
        internal static bool IsNetworkFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return true;
            try
            {
                var root = System.IO.Path.GetPathRoot(path);
                return !string.IsNullOrEmpty(root) && new System.IO.DriveInfo(root).DriveType == System.IO.DriveType.Network;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
