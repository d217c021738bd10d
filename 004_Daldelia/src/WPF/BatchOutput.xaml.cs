/*
 * Shows batch notifications as lines in a read-only log text box. The constructor subscribes to
 * the app-wide BatchNotification event, and on each Loaded the control writes out the
 * notifications buffered in AppEvents and then clears that buffer. Both paths filter with
 * IsShownInBatchOutput and format with DialogBatchSearch.FormatBatchNotification before appending.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Daldelia.WPF
{
    public partial class BatchOutput : UserControl, IDisposable
    {
        #region Fields

        private bool _initialized;

        private bool _isDisposed;

        #endregion

        #region Constructors

        public BatchOutput()
        {
            InitializeComponent();
            Loaded += BatchOutput_Loaded;

            Globals.Instance.Events.BatchNotification += Events_BatchNotification;
        }

        #endregion

        #region Event Handlers

        void Events_BatchNotification(object sender, AppEvents.BatchNotificationArgs e)
        {
            if (AppEvents.IsShownInBatchOutput(e))
                AddToOutput(DialogBatchSearch.FormatBatchNotification(e));
        }

        void BatchOutput_Loaded(object sender, RoutedEventArgs e)
        {
            // automatically write outstanding information
            var bufferedOutput = AppEvents.BufferedBatchNotifications;

            if (null != bufferedOutput && bufferedOutput.Count > 0)
            {
                // Only the notifications meant for this output are written, but the whole buffer
                // is cleared afterwards.
                foreach (var buffEvt in bufferedOutput.FindAll(AppEvents.IsShownInBatchOutput))
                {
                    AddToOutput(DialogBatchSearch.FormatBatchNotification(buffEvt));
                }

                AppEvents.ClearBufferedBatchNotifications();
            }

            if (_initialized) return;

            _initialized = true;
        }

        #endregion

        #region Internal functions

        internal void AddToOutput(string message)
        {
            // Dispatcher.Invoke lets callers on any thread append text. Focusing the box and
            // moving the caret to the end keeps the newest line in view.
            Dispatcher.Invoke(() =>
            {
                this.tbOutput.AppendText(message);
                this.tbOutput.AppendText(Environment.NewLine);

                this.tbOutput.Focus();
                this.tbOutput.CaretIndex = this.tbOutput.Text.Length;
                this.tbOutput.ScrollToEnd();
            });
        }

        internal void Clear()
        {
            tbOutput.Dispatcher.Invoke(() => tbOutput.Clear());
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposes the functional object.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            Loaded -= BatchOutput_Loaded;

            Globals.Instance.Events.BatchNotification -= Events_BatchNotification;
        }

        #endregion
    }
}
