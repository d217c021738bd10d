// INTERIM, to be deleted: the members of Main, DialogLogin and TabSearch that the rest of the program calls, declared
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
        internal TabSearch tabSearch;

        internal TaskScheduler UIScheduler { get { throw Pending(); } }

        internal bool IsContentRendered { get { throw Pending(); } }

        internal static Exception Pending()
        {
            return new NotImplementedException("written by issues 10-12");
        }

        internal static void InitThemes(Main main, out string primeThemeSettings, out string secondaryThemeSettings) { throw Pending(); }

        internal static string GetPurchaseLink(string url, string username) { throw Pending(); }

        internal static void ForceLimitedFunctionality() { throw Pending(); }

        internal Task TryLoginNoGui(Action onDone) { throw Pending(); }

        internal void Translate() { throw Pending(); }

        internal void ResetPanelsAndAnimateMessageButtonStart() { throw Pending(); }

        internal void EnsureUserIsLoggedIn() { throw Pending(); }

        internal void EnableDisableCustomTitlebarButtons(bool enable) { throw Pending(); }

        internal void HideHelpOverlay() { throw Pending(); }

        internal void DispatchSearchPageReady() { throw Pending(); }

        internal void ShowSearchTabIfNotVisible() { throw Pending(); }

        internal void ShowHideMessagesTab(Visibility visibility) { throw Pending(); }

        internal void ShowPublish() { throw Pending(); }

        internal Window ShowDebugger() { throw Pending(); }

        internal void DoLogout(bool loginAgain) { throw Pending(); }

        internal void ShowMessageInfo(string title, string message) { throw Pending(); }

        internal void ShowMessageWarning(string title, string message) { throw Pending(); }

        internal void StartPeriodicMonitoredFoldersBatch() { throw Pending(); }
    }

    public partial class DialogLogin : BaseInlineWindow
    {
        internal string Username { get; set; }

        internal string Password { get; set; }

        internal bool RememberMe { get; set; }

        internal bool TryAutoLogin { get; set; }

        internal static void HandleSuccessfulLoginLogic(MyUtility.DaldeliaServerProxy.LogInCompletedEventArgs args, bool interactive) { throw Main.Pending(); }

        internal static void SetDynamicTextBlock(TextBlock textBlock, string html, System.Collections.Generic.Dictionary<string, RoutedEventHandler> links) { throw Main.Pending(); }

        internal static void ClearLocalSettings(bool all) { throw Main.Pending(); }

        internal static bool TryCheckInternetConnection() { throw Main.Pending(); }

        internal static Exception TryCheckInternetConnectionEx() { throw Main.Pending(); }

        internal static void NavigateGoogleAuthHelp() { throw Main.Pending(); }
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
