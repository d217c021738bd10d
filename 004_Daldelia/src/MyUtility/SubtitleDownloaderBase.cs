/*
 * Defines the common contract for downloading a subtitle and picks the implementation. Create
 * returns a native downloader when the Data has no subtitle provider and an external one
 * otherwise, after queuing background work for the video path. Subclasses implement DownloadAsync
 * and report through two events. DownloadWait lets handlers set cancel flags on its args, which
 * the subclass reads after the event returns. DownloadCompleted carries the outcome, files and
 * data for one download id.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;
using Daldelia.MyTypes;
using Daldelia.Plugins.SubtitleProvider.Types;
using static Daldelia.Controls.SuperListItem;

// ReSharper disable CheckNamespace

namespace Daldelia.MyUtility
{
    abstract class SubtitleDownloaderBase
    {
        public delegate void DownloadCompletedHandler (object sender, DownloadCompletedArgs args);
        public event DownloadCompletedHandler DownloadCompleted;

        public delegate void DownloadWaitHandler (object sender, DownloadWaitArgs args);
        public event DownloadWaitHandler DownloadWait;

        public string VideoFilePath { get; set; }

        public System.Action SuccessfulDownloadCallback { get; set; }
        public System.Action FailureDownloadCallback { get; set; }

        /// <summary>
        /// Play is pinned to 0, so Download, DownloadAndOpen, LinkManagement and LinkSearch are 1
        /// to 4; the value is passed into DownloadAsync.
        /// </summary>
        internal enum Action
        {
            Play = 0,
            Download,
            DownloadAndOpen,
            LinkManagement,
            LinkSearch
        }

        /// <summary>
        /// Result of one download; the subclasses set Success to true for cancellations as well, so
        /// check IsCanceledByUser and IsCanceledBySystem before treating it as a delivered file.
        /// </summary>
        public class DownloadCompletedArgs : EventArgs
        {
            private readonly string[] _fileNames;

            public DownloadCompletedArgs(
                ISubtitleProvider provider,
                bool success, 
                Subtitle subtitle,
                string[] fileNames, 
                byte[][] data,
                Guid downloadId,
                string command = null, 
                string errorResourceString = null,
                Exception exception = null,
                bool isCanceledByUser = false,
                bool isCanceledBySystem = false,
                bool guiUserSearch = true
                )
            {
                this.Success = success;
                this.Command = command;
                this.ErrorResourceString = errorResourceString;
                this.Exception = exception;
                this._fileNames = fileNames;
                this.Data = data;
                this.DownloadId = downloadId;
                this.Subtitle = subtitle;
                this.IsCanceledByUser = isCanceledByUser;
                this.IsCanceledBySystem = isCanceledBySystem;
                this.Provider = provider;
                // IsBatchJob is the inverse of guiUserSearch, so the default of true yields a
                // non-batch result.
                this.IsBatchJob = !guiUserSearch;
            }

            public bool IsBatchJob { get; set; }
            /// <summary>
            /// Not set by the constructor; it stays null unless assigned afterwards.
            /// </summary>
            public string VideoFilePath { get; set; }
            public ISubtitleProvider Provider { get; private set; }
            public string Command { get; private set; }
            /// <summary>
            /// Returns the array passed to the constructor, not a copy.
            /// </summary>
            public string[] FileNames { get { return this._fileNames; } }
            public bool Success { get; private set; }
            public bool IsCanceledByUser { get; private set; }
            public Subtitle Subtitle { get; private set; }
            public bool IsCanceledBySystem { get; private set; }
            public string ErrorResourceString { get; set; }
            public Exception Exception { get; private set; }
            public Guid DownloadId { get; private set; }
            public byte[][] Data { get; private set; }
        }

        /// <summary>
        /// Passed to DownloadWait handlers; the cancel flags are writable so a handler can stop the
        /// download, and the raiser inspects them after the handlers return.
        /// </summary>
        public class DownloadWaitArgs : EventArgs
        {
            public DownloadWaitArgs(int seconds, Guid downloadId)
            {
                this.Seconds = seconds;
                this.DownloadId = downloadId;
            }

            public int Seconds { get; private set; }
            public bool IsCanceledByUser { get; set; }
            public bool IsCanceledBySystem { get; set; }
            public Guid DownloadId { get; set; }
        }

        protected virtual void OnDownloadCompleted(DownloadCompletedArgs args)
        {
            // Skipped when nothing is subscribed; handlers run synchronously on the downloader's
            // thread before this returns.
            if (this.DownloadCompleted != null)
            {
                this.DownloadCompleted(this, args);
            }
        }

        protected virtual void OnDownloadWait(DownloadWaitArgs args)
        {
            if (this.DownloadWait != null)
            {
                this.DownloadWait(this, args);
            }
        }

        internal static SubtitleDownloaderBase Create(
            Data data, 
            string videoFilePath)
        {
            // A null Data yields null instead of a downloader, and no background work is queued.
            if (data == null)
            {
                return null;
            }

            TryMarkSubtitleAsync(data, videoFilePath);

            SubtitleDownloaderBase downloader;

            // The native downloader handles entries without a provider plugin; both kinds get the
            // video path copied onto VideoFilePath.
            if (data.SubtitleProvider == null)
            {
                downloader = new SubtitleDownloaderNative()
                {
                    VideoFilePath = videoFilePath
                };
            }
            else
            {
                downloader = new SubtitleDownloaderExternal()
                {
                    VideoFilePath = videoFilePath
                };
            }
            return downloader;
        }

        private static void TryMarkSubtitleAsync(Data data, string videoFilePath)
        {
            // A blank path skips the work entirely; otherwise the worker runs on a thread-pool
            // thread, so Create returns without waiting for it.
            if (string.IsNullOrWhiteSpace(videoFilePath))
            {
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                TryMarkSubtitleWorker(data, videoFilePath);
            });
        }

        private static void TryMarkSubtitleWorker(Data data, string videoFilePath)
        {
            if (string.IsNullOrWhiteSpace(videoFilePath))
            {
                return;
            }

            // Any failure, such as a null data.Subtitle or a path that FileInfo rejects, is
            // swallowed.
            try
            {
                string videoFileName = new FileInfo(videoFilePath).Name;
                // A non-zero season or episode marks a show; for example, season 0 with episode 3
                // still counts.
                bool isShow = data.Subtitle.Season != 0 || data.Subtitle.Episode != 0;
                // The movie test depends on the source: native entries need an IMDB value,
                // provider entries a Title.
                bool isMovie = data.SubtitleProvider == null
                    ? !string.IsNullOrEmpty(data.Subtitle.IMDB)
                    : !string.IsNullOrEmpty(data.Subtitle.Title);


            }
            catch
            {
            }
        }

        /// <summary>
        /// Implementations report the result through DownloadCompleted rather than through the
        /// Task, which carries no value.
        /// </summary>
        public abstract System.Threading.Tasks.Task DownloadAsync(
            Action action,
            ISubtitleProvider provider,
            Guid downloadId,
            Subtitle subtitle,
            string command = null,
            string videoPath = null,
            bool guiUserSearch = true);
    }
}
