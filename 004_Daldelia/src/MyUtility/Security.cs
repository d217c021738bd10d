using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// The key that signs calls to the Daldelia service: it changes every hour and is made from the client's id and
    /// the hour of the server's clock (given when the server found this computer's date wrong) or of this computer's.
    /// </summary>
    internal static class Security
    {
        internal static string GetApiKey(DateTime? serverTime)
        {
            var utc = (serverTime ?? DateTime.UtcNow).ToUniversalTime();
            return U.Hash(string.Format("{0:yyyyMMddHH};{1}", utc, DaldeliaServerProxy.ClientInfo));
        }
    }

    /// <summary>
    /// The ids the licence check sends: this computer's and this installation's.
    /// </summary>
    internal static class U
    {
        /// <summary>The computer's id: a hash of its name, processor count and word size.</summary>
        internal static string C()
        {
            return Hash(string.Format("{0};{1};{2}", Environment.MachineName, Environment.ProcessorCount, Environment.Is64BitOperatingSystem));
        }

        /// <summary>The installation's id: the local settings' LocalId, made and saved on first use.</summary>
        internal static string A()
        {
            if (SettingsProvider.Properties.LocalId == Guid.Empty)
            {
                SettingsProvider.Properties.LocalId = Guid.NewGuid();
                SettingsProvider.SaveLocalSafe();
            }
            return SettingsProvider.Properties.LocalId.ToString("N");
        }

        /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// Encryption of the password sent at sign-in and of the one remembered on this computer.
    /// </summary>
    internal static class Encryption
    {
        /// <summary>AES with a key made from the shared secret (see DaldeliaServerProxy.EncryptStringAES); null on failure.</summary>
        internal static string TryEncryptString(string text, string sharedSecret)
        {
            try
            {
                return DaldeliaServerProxy.EncryptStringAES(text, sharedSecret);
            }
            catch (Exception ex)
            {
                Globals.Log.WriteException("Encryption.TryEncryptString", ex);
                return null;
            }
        }

        /// <summary>Protected for the current Windows user (DPAPI), as base64; empty stays empty.</summary>
        internal static string EncryptPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return password;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>The password EncryptPassword protected; error is set and null returned when it cannot be read.</summary>
        internal static string DecryptPassword(string encrypted, out bool error)
        {
            error = false;
            if (string.IsNullOrEmpty(encrypted))
                return encrypted;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                error = true;
                return null;
            }
        }
    }
}
