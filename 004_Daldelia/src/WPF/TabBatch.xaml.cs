using Daldelia.MyUtility;
using System.Windows;
using static Daldelia.AppEvents;

namespace Daldelia.WPF
{
    /// <summary>
    /// The batch page: the folders to search, the languages to fetch, the monitored folders, the options and the output;
    /// its start searches every video of the folders (DialogBatchSearch).
    /// </summary>
    public partial class TabBatch : BaseTab
    {
        public TabBatch()
        {
            InitializeComponent();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            ctrlLanguages.OnBeforeBatchStart();
            tiOutput.IsSelected = true;
            Start(SettingsProvider.Properties.BatchFolders, Source.Batch);
        }

        /// <summary>
        /// Batch mode is for premium users (DialogLicenseExpired): the others are told so, or, when the monitored folders'
        /// periodic scan starts it, the batch output says so.
        /// </summary>
        internal static void Start(string[] folders, Source source)
        {
            string refused = null;
            if (!Globals.IsPremium)
                refused = Globals.Instance.TranslationManager.GetText("TabBatch_MsgBox_PremiumOnly", "Batch mode is a feature of Daldelia Premium.");
            else if (folders == null || folders.Length == 0)
                refused = Globals.Instance.TranslationManager.GetText("TabBatch_MsgBox_NoFolders", "Please add at least one folder.");
            if (refused == null)
                Globals.InlineWindowTemplate.ShowControl(new DialogBatchSearch { Folders = folders });
            else if (source == Source.Batch)
                DialogMessage.ShowInfo(refused);
            else
                Globals.Instance.Events.OnBatchNotification(new BatchNotificationArgs(refused, BatchNotificationLevel.Tip, source));
        }
    }

    public partial class Main
    {
        /// <summary>The monitored folders' batch, started by their periodic scan while the program is inactive.</summary>
        internal void StartPeriodicMonitoredFoldersBatch()
        {
            TabBatch.Start(SettingsProvider.Properties.BatchMonitoredFolders, Source.PeriodicMonitoredFolderAgent);
        }
    }
}
