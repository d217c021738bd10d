// INTERIM, to be deleted: the members of Main and TabSearch that the rest of the program calls, declared
// so that the program compiles before those windows are written (issues 10-12). Each body throws until then.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Daldelia.Types;

namespace Daldelia.WPF
{
    public partial class Main : Window
    {
        internal static Exception Pending()
        {
            return new NotImplementedException("written by issues 10-12");
        }

        internal void StartPeriodicMonitoredFoldersBatch() { throw Pending(); }
    }

    public partial class TabSearch : BaseTab
    {
        internal void ClearForm(bool autoClear) { throw Main.Pending(); }

        internal void AutoDetectTitleAndSearch(string file, bool userSearch, Action<bool> onCompleted) { throw Main.Pending(); }

        internal void CancelSearch(bool silent) { throw Main.Pending(); }

        internal void DownloadFirstSubtitle(bool batchMode, Action onDownloadSuccess, Action onDownloadFailed) { throw Main.Pending(); }

        internal void DownloadFirstSubtitleForLanguage(SubtitleLanguage language, bool batchMode, Action onDownloadSuccess, Action onDownloadFailed) { throw Main.Pending(); }
    }
}
