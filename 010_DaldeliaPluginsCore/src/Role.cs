namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Defines pre-defined role names available in Daldelia - additional role names
    /// can be used, however these are the ones defined by default in the enterprise server.
    /// </summary>
    public class Role
    {
        /// <summary>
        /// Administrator role.
        /// </summary>
        public static string Administrator = "Administrator";

        /// <summary>
        /// SubtitleEditor role.
        /// </summary>
        public static string SubtitleEditor = "SubtitleEditor";

        /// <summary>
        /// User role.
        /// </summary>
        public static string User = "User";

        /// <summary>
        /// Anonymous user.
        /// </summary>
        public static string Anonymous = "Anonymous";
    }
}
