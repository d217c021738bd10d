using System;
using System.Collections.Generic;
using System.Threading;
using Daldelia.MyUtility;

namespace Daldelia
{
    /// <summary>
    /// The program's events: each On… method raises its event to the subscribers.
    /// </summary>
    internal class AppEvents
    {
        private const int MaxBufferedBatchNotifications = 1000;

        private static readonly List<BatchNotificationArgs> _bufferedBatchNotifications = new List<BatchNotificationArgs>();

        public delegate void UserLogInHandler(object sender, bool isAnonymous, object state);

        public enum Source { Batch, MonitoredFolderAgent, PeriodicMonitoredFolderAgent }

        /// <summary>From the most to the least detailed; the batch log level setting shows its level and those after it.</summary>
        public enum BatchNotificationLevel { Debug, Tip, StartStop }

        public enum BatchNotificationCode { FileSearchSkippedBecauseItWasRecentlySearched }

        public class BatchNotificationArgs : EventArgs
        {
            public BatchNotificationArgs(string message, BatchNotificationLevel level, Source source, BatchNotificationCode? code = null)
            {
                Message = message;
                Level = level;
                Source = source;
                Code = code;
            }

            public string Message { get; private set; }

            public BatchNotificationLevel Level { get; private set; }

            public Source Source { get; private set; }

            public BatchNotificationCode? Code { get; private set; }
        }

        public event EventHandler<IList<string>> AppCommandLineArgs;
        public event EventHandler<string> DebugMessage;
        public event EventHandler<string> LoadSettingsError;
        public event EventHandler<BatchNotificationArgs> BatchNotification;
        public event Action<double, DateTime?> PointsUpdated;
        public event Action<string, long> AfterWebServiceCall;
        public event EventHandler UserLogout;
        public event UserLogInHandler UserLogIn;
        public event EventHandler UserCloudSettingsLoaded;
        public event EventHandler UserSubtitleLanguagesChanged;
        public event EventHandler TranslationRequested;
        public event EventHandler PluginsChanged;
        public event EventHandler<bool> SettingsChanged;
        public event EventHandler ThemeChanged;
        public event EventHandler SeenEntryUpdated;
        public event EventHandler PrimarySourceReturnedResults;

        /// <summary>Notifications raised while nobody listened, oldest first, for the batch output to show.</summary>
        public static List<BatchNotificationArgs> BufferedBatchNotifications
        {
            get
            {
                lock (_bufferedBatchNotifications)
                    return new List<BatchNotificationArgs>(_bufferedBatchNotifications);
            }
        }

        public static void ClearBufferedBatchNotifications()
        {
            lock (_bufferedBatchNotifications)
                _bufferedBatchNotifications.Clear();
        }

        public void OnAppCommandLineArgs(IList<string> args)
        {
            AppCommandLineArgs?.Invoke(this, args);
        }

        public void OnDebugMessage(string message, params object[] args)
        {
            DebugMessage?.Invoke(this, args.Length == 0 ? message : string.Format(message, args));
        }

        /// <param name="isCloud">True for the cloud settings, false for the local file.</param>
        public void OnLoadSettingsError(bool isCloud, string error)
        {
            OnDebugMessage("Loading {0} settings failed: {1}", isCloud ? "cloud" : "local", error);
            LoadSettingsError?.Invoke(this, error);
        }

        /// <summary>Whether the batch output shows the notification: its level is at or above the batch log level setting.</summary>
        public static bool IsShownInBatchOutput(BatchNotificationArgs args)
        {
            BatchNotificationLevel minLevel;
            return !Enum.TryParse(SettingsProvider.Properties.BatchLogLevel, out minLevel) || args.Level >= minLevel;
        }

        /// <summary>Passes the notification on; with nobody listening it is kept for the batch output.</summary>
        public void OnBatchNotification(BatchNotificationArgs args)
        {
            var handler = BatchNotification;
            if (handler != null)
            {
                handler(this, args);
                return;
            }
            lock (_bufferedBatchNotifications)
            {
                if (_bufferedBatchNotifications.Count >= MaxBufferedBatchNotifications)
                    _bufferedBatchNotifications.RemoveAt(0);
                _bufferedBatchNotifications.Add(args);
            }
        }

        public void OnPointsUpdated(double points, DateTime? validUntil)
        {
            PointsUpdated?.Invoke(points, validUntil);
        }

        public void OnAfterWebServiceCall(string method, long elapsedMilliseconds)
        {
            AfterWebServiceCall?.Invoke(method, elapsedMilliseconds);
        }

        public void OnUserLogut()
        {
            UserLogout?.Invoke(this, EventArgs.Empty);
        }

        public void OnUserLogIn(bool isAnonymous, object state)
        {
            UserLogIn?.Invoke(this, isAnonymous, state);
        }

        public void OnUserCloudSettingsLoaded()
        {
            UserCloudSettingsLoaded?.Invoke(this, EventArgs.Empty);
        }

        public void OnUserSubtitleLanguagesChanged()
        {
            UserSubtitleLanguagesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnTranslationRequested()
        {
            TranslationRequested?.Invoke(this, EventArgs.Empty);
        }

        public void OnPluginsChanged()
        {
            PluginsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <param name="canAutoSetParameters">Whether a video-app page may fill in the player's parameters itself.</param>
        public void OnSettingsChanged(bool canAutoSetParameters)
        {
            SettingsChanged?.Invoke(this, canAutoSetParameters);
        }

        public void OnThemeChange()
        {
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnSeenEntryUpdated()
        {
            SeenEntryUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void OnPrimarySourceReturnedResults()
        {
            PrimarySourceReturnedResults?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Cancels the third-party search of the given token source.</summary>
        public void OnThirdPartySearchCanceled(CancellationTokenSource cts)
        {
            if (cts != null && !cts.IsCancellationRequested)
                cts.Cancel();
        }
    }
}
