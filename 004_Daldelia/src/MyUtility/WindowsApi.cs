/*
 * Locates the current user's Downloads folder. On Vista or later it prefers the shell's
 * known-folder lookup; otherwise it looks for a Downloads folder next to Documents.
 * TryGetDownloadsPath turns any exception into null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Daldelia.MyUtility
{
    internal static class WindowsApi
    {
        #region Fields

        // https://msdn.microsoft.com/en-us/library/dd378457.aspx#FOLDERID_Downloads
       private static Guid FolderDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        #endregion

        #region Methods

        // http://www.pinvoke.net/default.aspx/shell32/SHGetKnownFolderPath.html
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern int SHGetKnownFolderPath(ref Guid id, int flags, IntPtr token, out IntPtr path);

        #endregion

        #region Methods

        internal static string TryGetDownloadsPath()
        {
            try
            {
                return GetDownloadsPath();
            }
            catch 
            {
            }

            return null;
        }

        private static string GetDownloadsPath()
        {
            string path = null;
            IntPtr outPath;

            if (WindowsVersions.IsWinVistaOrHigher()
                && SHGetKnownFolderPath(ref FolderDownloads, 0, IntPtr.Zero, out outPath) == 0) // S_OK
            {
                path = Marshal.PtrToStringUni(outPath);
                // The shell allocates the returned string with the COM task allocator, so it is
                // freed right after being copied.
                Marshal.FreeCoTaskMem(outPath);

                if (Directory.Exists(path))
                {
                    return path;
                }
            }

            // Fallback: the parent of the Documents folder plus "Downloads", so
            // <profile>\Documents gives <profile>\Downloads.
            path = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            path = Path.Combine(path, "Downloads");

            if (Directory.Exists(path))
            {
                return path;
            }

            // Null when neither location exists.
            return null;
        }

        #endregion
    }
}
