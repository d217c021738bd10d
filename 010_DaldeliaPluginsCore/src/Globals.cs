using System;
using System.Resources;

namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Global application/control settings.
    /// </summary>
    public abstract class Globals
    {
        internal static ResourceManager m_ResourceManager;
        /// <summary>
        /// Guid.Empty until OnUserLogIn is called; nothing here resets it.
        /// </summary>
        internal static Guid m_Session;
        internal static string[] m_Roles;
        private static string m_SubtitlesClientURL;

        /// <summary>
        /// Returns the resource manager.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get { return m_ResourceManager; }
        }

        /// <summary>
        /// Returns the session of the logged-in user (if logged-in).
        /// </summary>
        public static Guid Session
        {
            get { return m_Session; }
        }

        /// <summary>
        /// Sets the session of the currently logged-in user.
        /// </summary>
        /// <param name="session">Current logged-in user session.</param>
        public static void OnUserLogIn(Guid session, string[] roles)
        {
            m_Session = session;
            // The array is kept by reference, so later changes the caller makes to it change the
            // role check.
            m_Roles = roles;
        }

        /// <summary>
        /// Checks if the current logged-in user is in the specified role. If
        /// no user is logged-in, this method will return false in all cases.
        /// </summary>
        /// <param name="name">The name of the role to check.</param>
        /// <returns>True if user is in role, false otherwise.</returns>
        public static bool IsInRole(string name)
        {
            // Null roles mean no user has logged in, so every role check fails.
            if (m_Roles == null)
            {
                return false;
            }

            foreach (string role in m_Roles)
            {
                // The comparison ignores case, so "administrator" matches Role.Administrator; a
                // null entry or null name only fails to match.
                if (string.Compare(role, name, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Subtitles URL.
        /// </summary>
        public static string SubtitlesClientURL
        {
            get { return m_SubtitlesClientURL; }
        }

        /// <summary>
        /// Sets the Subtitles client URL.
        /// </summary>
        /// <param name="subtitlesClientURL">Subtitles client URL.</param>
        public static void OnInit(string subtitlesClientURL)
        {
            m_SubtitlesClientURL = subtitlesClientURL;

            // Ensure that the uri is converted from http to https,
            // so that Firefox based browsers can display the content without a warning.
            if (m_SubtitlesClientURL != null)
            {
                // Localhost addresses keep their scheme, as a local server usually has no
                // certificate.
                if (!m_SubtitlesClientURL.ToLower().Contains("//localhost:"))
                {
                    m_SubtitlesClientURL = System.Text.RegularExpressions.Regex.Replace(m_SubtitlesClientURL,
                        "http://", "https://",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }
        }
    }
}
