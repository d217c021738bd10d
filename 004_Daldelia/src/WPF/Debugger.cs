/*
 * Window that collects diagnostics text. While open, it subscribes to the global DebugMessage
 * event and appends each message to a StringBuilder, then copies the whole buffer into tbOutput on
 * its dispatcher and scrolls to the end. The subscription is removed on Closing, and IsClosed is
 * set once the window has closed. Loaded writes a framed banner with version and environment
 * details. The static ShowNotifyUs and ShowConnProblem run on the main form's dispatcher, open the
 * window through ShowDebugger, post explanatory messages and activate it.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for Debugger.xaml
    /// </summary>
    public partial class Debugger : Window
    {
        public Debugger()
        {
            InitializeComponent();

            Globals.Instance.Events.DebugMessage += Events_DebugMessage;

            Closing += Debugger_Closing;

            Loaded += Debugger_Loaded;
        }

        void Debugger_Loaded(object sender, RoutedEventArgs e)
        {
            // Each banner line is padded to 105 characters before the closing "==========", so
            // lines up to that length end at column 115. PadRight never truncates, so a longer
            // line pushes its border further right.
            int w = 105;

            AddToOutput((string.Format("{0}", "==========").PadRight(w, '=') + "=========="));
            AddToOutput((string.Format("{0} Diagnostics ready, you can start using Daldelia (diagnostics messages will be displayed here)", "==========").PadRight(w, ' ') + "=========="));
            // Placeholder {2} is the OS, {3} its bitness (of the OS, not of the process), {4} the
            // CLR version and {1} the app version.
            AddToOutput((string.Format("{0} {2} ({3}-bit), CLR {4}, Daldelia {1}", "==========", Globals.Version, Environment.OSVersion, Environment.Is64BitOperatingSystem ? 64 : 32, Environment.Version).PadRight(w, ' ') + "=========="));
            AddToOutput((string.Format("{0} .NET capability: 4.6 => {1}", "==========", Globals.FrameworkCapability.DotNet46OrNewer ? "1" : "0").PadRight(w, ' ') + "=========="));
            AddToOutput((string.Format("{0} You can see Daldelia changelog at: http://www.subtitles-portal.example/history", "==========").PadRight(w, ' ') + "=========="));
            AddToOutput((string.Format("{0}", "==========").PadRight(w, '=') + "=========="));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            IsClosed = true;
        }

        /// <summary>
        /// Lets callers know this window is finished, since a closed WPF window cannot be shown
        /// again.
        /// </summary>
        internal bool IsClosed { get; private set; }

        void Debugger_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unsubscribing stops a closing window from receiving messages and from staying
            // referenced by the global event.
            Globals.Instance.Events.DebugMessage -= Events_DebugMessage;
        }

        void Events_DebugMessage(object sender, string message)
        {
            AddToOutput(message);
        }

        private readonly StringBuilder _sbOutput = new StringBuilder();

        /// <summary>
        /// Appends under a lock because messages can come from any thread, then synchronously
        /// replaces the box's text with a snapshot of the whole buffer. The buffer is never trimmed
        /// while the window lives.
        /// </summary>
        internal void AddToOutput(string message)
        {
            lock (_sbOutput)
            {
                _sbOutput.AppendLine(message);
            }

            tbOutput.Dispatcher.Invoke(new System.Action(() =>
            {
                string text;
                lock (_sbOutput)
                {
                    text = _sbOutput.ToString();
                }
                tbOutput.Text = text;
                tbOutput.Focus();
                tbOutput.CaretIndex = tbOutput.Text.Length;
                tbOutput.ScrollToEnd();
            }));
        }

        private void Edit_CopyToClipboard(object sender, RoutedEventArgs e)
        {
            // Copies everything, then selects it all so the user sees what went to the clipboard.
            Clipboard.SetText(tbOutput.Text);

            tbOutput.SelectAll();
        }

        internal static void ShowNotifyUs(string context, string what)
        {
            // Blank arguments are reported as "N/A" so the message always has both parts.
            if (string.IsNullOrWhiteSpace(context))
            {
                context = "N/A";
            }

            if (string.IsNullOrWhiteSpace(what))
            {
                what = "N/A";
            }


            Globals.MainForm.Dispatcher.Invoke(
                new System.Action(
                    () =>
                    {

                        // The window is opened before the message is raised and is activated
                        // afterwards; a null result simply skips activation.
                        Window diagnostics = Globals.MainForm.ShowDebugger();

                        Globals.Instance.Events.OnDebugMessage(
                            "There were some problems while calling server. Please copy/paste entire content" + Environment.NewLine +
                            "of this window and send it by email to: contact@subtitles-portal.example" + Environment.NewLine +
                            string.Format("{0}: {1}", context, what));

                        if (diagnostics != null)
                        {
                            diagnostics.Activate();
                        }
                    }));
        }

        /// <summary>Reports the problem in the diagnostics window; true when the internet connection seems to work.</summary>
        internal static bool ShowConnProblem(string context, Exception ex)
        {
            // Written inside the delegate. Dispatcher.Invoke is synchronous, so the value is final
            // by the time it is returned.
            bool internetWorks = false;
            Daldelia.MyUtility.ConnManager.TrySetStrategy();

            Globals.MainForm.Dispatcher.Invoke(
                new System.Action(
                    () =>
                    {

                        Window diagnostics = Globals.MainForm.ShowDebugger();

                        Globals.Instance.Events.OnDebugMessage(
                            "There was a problem connecting to your Daldelia account." + Environment.NewLine +
                            "The server might be temporarily unavailable or you might have some issues with your Internet connection." + Environment.NewLine +
                            "You can also check that your firewall or antivirus software is not blocking Daldelia." + Environment.NewLine);

                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine();
                        sb.AppendLine("   source: " + context);
                        sb.AppendLine("   type: " + Globals.ConnectionStrategy);

                        // A null exception is logged as "N/A" rather than failing.
                        string status = ex != null ? ex.ToString() : "N/A";
                        sb.AppendLine("   exception: " + status);

                        // A null result means the internet check succeeded, which is logged as
                        // "OK" and makes the method return true; otherwise the result's text is
                        // logged and false is returned.
                        var inetConn = DialogLogin.TryCheckInternetConnectionEx();
                        internetWorks = inetConn == null;

                        status = inetConn != null ? inetConn.ToString() : "OK";
                        sb.AppendLine("   connection: " + status);

                        Globals.Instance.Events.OnDebugMessage(sb.ToString());

                        if (diagnostics != null)
                        {
                            diagnostics.Activate();
                        }
                    }));
            return internetWorks;
        }

    }
}
