using System;
using System.Net;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// Checks how the Daldelia service's host (the ConnectionArgs setting, else the default host) is reached.
    /// </summary>
    internal static class ConnManager
    {
        private const string DefaultHost = "www.subtitle-service.example";

        /// <summary>The service's host: the ConnectionArgs setting without surrounding slashes or blanks, else the default host.</summary>
        internal static string GetHost()
        {
            var host = Globals.ConnectionArgs;
            return string.IsNullOrWhiteSpace(host) ? DefaultHost : host.Trim('/', ' ');
        }

        /// <summary>
        /// Resolves the host's name again (after a failed look-up or for the connection report) and records the
        /// outcome in Globals.ConnectionStrategy; false when the name does not resolve.
        /// </summary>
        internal static bool TrySetStrategy()
        {
            var source = string.IsNullOrWhiteSpace(Globals.ConnectionArgs) ? "default host" : "ConnectionArgs setting";
            var name = new Uri("http://" + GetHost()).Host;
            try
            {
                var addresses = Dns.GetHostAddresses(name);
                Globals.ConnectionStrategy = string.Format("direct to {0} ({1}, {2} address(es))", name, source, addresses.Length);
                return true;
            }
            catch (Exception ex)
            {
                Globals.ConnectionStrategy = string.Format("{0} ({1}) does not resolve: {2}", name, source, ex.Message);
                return false;
            }
        }
    }
}
