/*
 * Shows the About tab: the build version, a line about time saved taken from the server's user
 * stats, an update check and links that open in a browser. Each Loaded event hides the update
 * button in portable mode and requests the stats; the callback looks for a positive SavedTime
 * value, waits 2.5 seconds and then rewrites the two subtitle text blocks through the Dispatcher.
 * The update button disables itself and runs CheckUpdates on the thread pool. CheckUpdates shows
 * one of four messages and then enables the button again.
 */
namespace Daldelia.WPF {
    using MyUtility;
    using System;
    using System.Globalization;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    public partial class TabAbout: UserControl
    {
        public TabAbout()
        {
            InitializeComponent();

            this.tbVersion.Text = string.Format("Version: {0}", Globals.Version);

            // WPF can raise Loaded more than once, for example each time the tab is shown again,
            // so each time costs one more stats request.
            this.Loaded += TabAbout_Loaded;

            Globals.Instance.Events.UserLogIn += Events_UserLogIn;
        }

        private void Events_UserLogIn(object sender, bool isAnonymous, object state)
        {
        }       

        private void TabAbout_Loaded(object sender, RoutedEventArgs e)
        {
            if (Globals.IsPortable)
            {
                this.btnCheckUpdates.Visibility = Visibility.Collapsed;
            }

            // The callback may run off the UI thread, so every control change inside it goes
            // through the Dispatcher.
            Globals.DaldeliaServerProxyInstance.GetUserStatAsync(async (details) =>
            {
                if (details != null)
                {
                    foreach (string row in details)
                    {
                        // Rows are key=value strings and only SavedTime is used; the value is
                        // everything after the first '='.
                        if (row.StartsWith("SavedTime="))
                        {
                            // A value that is not a number or is too large for int makes the parse
                            // throw. The empty catch then leaves the default subtitle text in
                            // place.
                            try
                            {
                                // For example, "SavedTime=7200" parses to 7200, which shows as
                                // "2.0 hours".
                                int seconds = int.Parse(row.Substring(row.IndexOf('=') + 1), CultureInfo.InvariantCulture);
                                if (seconds > 0)
                                {
                                    string output = SecondsToReadableTime(seconds);
                                    // ConfigureAwait(false) lets the rest of the code run on a
                                    // pool thread, which is why the UI update below is queued with
                                    // BeginInvoke.
                                    await Task.Delay(TimeSpan.FromSeconds(2.5)).ConfigureAwait(false);
                                    this.Dispatcher.BeginInvoke((Action) delegate()
                                    {
                                        this.tbSubbyLine1.Text = "Saved you at least";
                                        this.tbSubbyLine1.FontSize = 24.0;
                                        tbSubbyLine2.Text = output;
                                        tbSubbyLine2.FontSize = 28.0;
                                        tbSubbyLine2.FontWeight = FontWeights.Bold;
                                    });
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Uses three units. Under 60 seconds gives whole seconds, for example 45 gives "45
        /// seconds". Under 100 minutes gives minutes rounded up, for example 3000 gives "50
        /// minutes". Anything else gives hours with one decimal, for example 9000 gives "2.5
        /// hours".
        /// </summary>
        private static string SecondsToReadableTime(int seconds)
        {
            double dSec = seconds;

            if (dSec < 60)
            {
                // seconds
                return string.Format("{0} seconds", dSec);
            }
            
            dSec = dSec / 60;
            // Because of the rounding up, 61 seconds shows as "2 minutes", and 5941 to 5999
            // seconds show as "100 minutes".
            if (dSec < 100)
            {
                // minutes
                return string.Format("{0} minutes", Convert.ToInt32(Math.Ceiling(dSec)));
            }

            // The hours format uses the current culture, so the decimal separator follows the
            // user's locale.
            dSec = dSec / 60;
            
            // hours
            return string.Format("{0:0.0} hours", dSec);
        }

        /// <summary>
        /// This title is shared by every dialog the update check shows.
        /// </summary>
        private const string _updateDialogTitle = "daldelia update";

        private void Hyperlink_Daldelia(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The as-cast gives null when the resource is not a string, and the blank check then
            // opens nothing.
            string url = this.FindResource("UrlHome") as string;
            if (string.IsNullOrWhiteSpace(url))
                return;
            Browser.OpenUrl(url);
        }

        /// <summary>
        /// Runs on a thread-pool thread. The updater returns null when no update is pending,
        /// "downloading;" plus a version while a download runs, or otherwise the ready version.
        /// When it returns null, errorDesc tells an error apart from an up-to-date result. The
        /// delegate announces a finished download, with a blank version shown as "N/A".
        /// </summary>
        private void CheckUpdates()
        {            
            //check for updates
            string errorDesc;
            var res = Daldelia.MyUtility.Updater.IsLocalUpdateReady(delegate(string version) {
                                                                        if (string.IsNullOrWhiteSpace(version))
                                                                        {
                                                                            version = "N/A";
                                                                        }

                                                                        DialogMessage.ShowInfo(
                                                                            string.Format
                                                                                ("New version of Daldelia ({0}) was downloaded. It will be automatically installed when you restart application.",
                                                                                 version), title: _updateDialogTitle);
                                                                    },
                                                            out errorDesc);
            if (res != null)
            {
                if (res.StartsWith("downloading;"))
                {
                    // For example, "downloading;2.1" gives the version "2.1".
                    string version = res.Substring("downloading;".Length);
                    DialogMessage.ShowInfo(
                        string.Format("Downloading new version of Daldelia ({0}).",
                                      version), title: _updateDialogTitle);
                }
                else
                {
                    DialogMessage.ShowInfo(
                        string.Format("New version of Daldelia is available ({0}). It will be automatically installed when you restart Daldelia.",
                                      res), title: _updateDialogTitle);
                }
            }
            else if (!string.IsNullOrWhiteSpace(errorDesc))
            {
                DialogMessage.ShowErrorWithList(_updateDialogTitle, "Error while checking for updates.", errorDesc);
            }
            else
            {
                DialogMessage.ShowInfo("Your current version of Daldelia is up to date.", title: _updateDialogTitle);
            }

            // This re-enables the button on every path, pairing with the disable in the click
            // handler.
            WpfUtility.SetIsEnabled(this.btnCheckUpdates, true);
        }//CheckUpdates()

        private void btnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second check from starting while one is still running.
            WpfUtility.SetIsEnabled(this.btnCheckUpdates, false);            
            
            // The check runs on the thread pool so the UI thread is not held while the updater
            // works.
            ThreadPool.QueueUserWorkItem(o => CheckUpdates());
        }

        private void Hyperlink_Changelog(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            string url = this.FindResource("UrlChangeLog") as string;
            if (string.IsNullOrWhiteSpace(url))
                return;
            Browser.OpenUrl(url);
        }

        private void Hyperlink_Feedback(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            string url = this.FindResource("UrlFeedback") as string;
            if (string.IsNullOrWhiteSpace(url))
                return;
            Browser.OpenUrl(url);
        }

        private void Hyperlink_DaldeliaContact(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            if (hyperlink == null)
                return;
            // This link opens its own NavigateUri instead of a resource URL; a sender that is not
            // a Hyperlink is ignored.
            Browser.OpenUrl(hyperlink.NavigateUri.ToString());
        }

    }
}
