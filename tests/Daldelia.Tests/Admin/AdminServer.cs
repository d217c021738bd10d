using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Daldelia.Plugins.Admin.SC;

namespace Daldelia.Tests.Admin
{
    /// <summary>
    /// The DaldeliaServer stand-in that test.sh starts (DALDELIA_SERVER_URL, its data folder DALDELIA_DATA).
    /// </summary>
    internal static class AdminServer
    {
        internal static readonly string Url = Environment.GetEnvironmentVariable("DALDELIA_SERVER_URL");

        internal static SubtitlesClient Client()
        {
            return new SubtitlesClient { Url = Url };
        }

        internal static Guid Id(int subtitle)
        {
            return new Guid(string.Format("5d000000-0000-0000-0000-{0:000000000000}", subtitle));
        }

        internal static Guid[] Ids(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => (Guid)r["ID_Subtitle"]).ToArray();
        }

        /// <summary>
        /// Runs the thread's Windows Forms messages until the condition holds (10 s at most).
        /// </summary>
        internal static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
