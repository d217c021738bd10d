/*
 * Downloads a subtitle straight from the Daldelia server, with no provider plugin. DownloadAsync
 * runs Download on a pool thread. Download gets a ticket, raises DownloadWait for a positive wait
 * and honors the cancel flags that handlers set. It then fetches the files with
 * TryDownloadByIdSync and updates points. Each path through Download ends in a DownloadCompleted
 * call with a null provider.
 */
using System;
using System.Threading.Tasks;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;
using Daldelia.MyTypes;

// ReSharper disable CheckNamespace

namespace Daldelia.MyUtility
{
    class SubtitleDownloaderNative : SubtitleDownloaderBase
    {
        #region async

        public override Task DownloadAsync(
            Action action,
            ISubtitleProvider provider,
            Guid downloadId,
            Subtitle subtitle,
            string command = null, 
            string videoPath = null,
            bool guiUserSearch = true
            )
        {
            // Download is synchronous, so this Task finishes when the download and its event have
            // completed; exceptions that still escape, such as one from a handler of the failure
            // report, are swallowed.
            return Task.Run(() =>
            {
                try
                {
                    Download(downloadId, subtitle, command, videoPath, guiUserSearch);
                }
                catch
                {
                }
            });
        }
        #endregion

        /// <summary>
        /// Ticket and download failures are thrown so that the single catch at the end reports them
        /// as failed results with the server's error text.
        /// </summary>
        private void Download(
            Guid downloadId,
            Subtitle subtitle,
            string command,
            string videoPath,
            bool guiUserSearch = true)
        {
            try
            {
                string ticket;
                short waitSeconds;
                double dailyPoints;
                string exception;

                if (!Globals.DaldeliaServerProxyInstance.TryGetDownloadTicketSync(
                    videoPath,
                    subtitle,
                    out ticket,
                    out waitSeconds,
                    out dailyPoints,
                    out exception))
                {
                    throw new Exception(string.Format("Could not get download ticket ({0}).", exception));
                }

                DownloadWaitArgs waitArgs = new DownloadWaitArgs(waitSeconds, downloadId);
                // The wait event fires only for a positive wait; at 0 seconds the flags stay false
                // and the download goes ahead.
                if (waitSeconds > 0)
                {
                    OnDownloadWait(waitArgs);
                }

                // Cancellation counts as Success true, with a cancel flag set and no files.
                if (waitArgs.IsCanceledByUser)
                {
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: null,
                        success: true,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        isCanceledByUser: true,
                        guiUserSearch: guiUserSearch));
                    return;
                }

                // System cancellation is reported the same way, with IsCanceledBySystem set.
                if (waitArgs.IsCanceledBySystem)
                {
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: null,
                        success: true,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        isCanceledBySystem: true,
                        guiUserSearch: guiUserSearch));
                    return;
                }

                string[] fileNames;
                byte[][] data;
                DateTime? pointsResetTime;
                // Reuses the ticket from the first call; dailyPoints is overwritten with the value
                // from this call.
                if (!Globals.DaldeliaServerProxyInstance.TryDownloadByIdSync(
                    subtitle,
                    ticket,
                    videoPath,
                    guiUserSearch,
                    out fileNames,
                    out data,
                    out dailyPoints,
                    out pointsResetTime,
                    out exception))
                {
                    throw new Exception(string.Format("Error while downloading subtitle ({0}).", exception));
                }

                // Points are published before the success event.
                Globals.Instance.Events.OnPointsUpdated(dailyPoints, pointsResetTime);

                OnDownloadCompleted(new DownloadCompletedArgs(
                    provider: null,
                    success: true,
                    subtitle: subtitle,
                    fileNames: fileNames,
                    data: data,
                    downloadId: downloadId,
                    command: command,
                    guiUserSearch: guiUserSearch));
            }
            catch (Exception e)
            {
                // Any failure, including one thrown by a handler of the success event, becomes a
                // failed result here.
                OnDownloadCompleted(new DownloadCompletedArgs(
                    provider: null,
                    success: false,
                    subtitle: subtitle,
                    fileNames: null,
                    data: null,
                    downloadId: downloadId,
                    command: command,
                    exception: e,
                    guiUserSearch: guiUserSearch));
            }
        }
    }
}
