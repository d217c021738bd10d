/*
 * Wraps a web service client for account and session work: registering, logging in with a name and
 * password or anonymously, and logging out. Each call creates its own service proxy and disposes
 * it when the call ends, so no connection is kept between calls. The client details set once
 * through SetClientInfo are held in a static field and sent with both login calls. Failed logins
 * and registrations raise an exception carrying the service's reason text.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Daldelia.Lib.Session
{
    public class Util
    {
        /// <summary>
        /// Shared by every caller in the process; it stays null until SetClientInfo runs, and the
        /// login calls then send that null.
        /// </summary>
        private static Lib.SubtitlesAPI.ClientInfo _ClientInfo;

        public static Guid LogIn(string username, string password)
        {
            using (SubtitlesAPI.Daldelia daldelia = new Lib.SubtitlesAPI.Daldelia())
            {
                string[] usernameList;
                string reason;
                Guid session;
                string[] announcements;
                SubtitlesAPI.SubtitleLanguage[] languageList;

                // The password goes out as its hash, not as typed; the returned Guid is the
                // session, with Guid.Empty meaning refusal.
                session = daldelia.LogIn6(username, Util.ToHash(password), ClientInfo, null, out session, out announcements, out languageList, out usernameList, out reason);
                if (session == Guid.Empty)
                {
                    throw new Exception(string.Format("Login failed: {0}", reason));
                }

                return session;
            }
        }

        public static void Register(string username, string password, string email)
        {
            using (SubtitlesAPI.Daldelia daldelia = new Lib.SubtitlesAPI.Daldelia())
            {
                string reason;

                if (!daldelia.Register(username, password, email, out reason))
                {
                    throw new Exception(string.Format("Username registration failed: {0}", reason));
                }
            }
        }

        /// <summary>
        /// Returns the MD5 digest as 32 lowercase hex characters (16 bytes, two characters each);
        /// null input gives null.
        /// </summary>
        private static string ToHash(string input)
        {
            if (input == null) return null;

            MD5 md5 = new MD5CryptoServiceProvider();
            // Encoding.Unicode is UTF-16 little-endian, so each character adds two bytes and the
            // digest differs from one taken over UTF-8.
            byte[] data = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(input));
            StringBuilder sb = new StringBuilder();
            foreach (byte d in data)
            {
                // "x2" keeps each byte at two digits, so 0x0A becomes "0a", not "a".
                sb.Append(d.ToString("x2"));
            }
            return sb.ToString();
        }

        public static Guid LogInAnonymous()
        {
            using (SubtitlesAPI.Daldelia daldelia = new Lib.SubtitlesAPI.Daldelia())
            {
                string[] announcements;
                string reason;

                Guid session = daldelia.LogInAnonymous4(ClientInfo, null, out announcements, out reason);
                if (session == Guid.Empty)
                {
                    throw new Exception(string.Format("Anonymous login failed: {0}", reason));
                }

                return session;
            }
        }

        public static void LogOut(Guid session)
        {
            using (SubtitlesAPI.Daldelia daldelia = new Lib.SubtitlesAPI.Daldelia())
            {
                string reason;

                // The reason is discarded and the result is not checked, so a failed logout raises
                // nothing.
                daldelia.LogOut(session, out reason);
            }
        }

        public static void SetClientInfo(string clientId, string apiKey)
        {
            Daldelia.Lib.SubtitlesAPI.ClientInfo info = new Lib.SubtitlesAPI.ClientInfo();
            info.ClientId = clientId;
            info.ApiKey = apiKey;

            // The new object replaces the old one in a single assignment.
            _ClientInfo = info;
        }

        protected static Daldelia.Lib.SubtitlesAPI.ClientInfo ClientInfo
        {
            get { return _ClientInfo; }
        }
    }
}
