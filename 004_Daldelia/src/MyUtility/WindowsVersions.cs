/*
 * Tells Windows generations apart by OS version numbers: only 5.0 and 5.1 count as XP or lower,
 * while any major version 6 or above counts as Vista or higher.
 */
using System;

namespace Daldelia.MyUtility
{
    internal static class WindowsVersions
    {
        #region Methods

        internal static bool IsWinXPOrLower()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Version.Major == 5 &&
                   os.Version.Minor <= 1;
        }

        internal static bool IsWinVistaOrHigher()
        {
            return Environment.OSVersion.Version.Major >= 6;
        }

        #endregion
    }
}
