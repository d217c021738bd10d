/*
 * Writes diagnostic text to log files in the application's "App" data folder and reads back the
 * tail of the unhandled-exception log. Every method takes the same static lock, so appends,
 * deletes and reads within the process never interleave. A file larger than MAX_FILE_SIZE is
 * deleted just before the next append, which restarts it from empty. Failures are swallowed,
 * except that the reader returns the exception message as its result.
 */
using System;
namespace Daldelia.MyUtility {
    public static class FileLogger {
        const string UNHANDLED_EXCEPTION_LOG = "UnhandledExceptions.log";
        /// <summary>
        /// About 1000 KiB; because the check runs before appending, a file can pass this size by
        /// one entry and is only removed on the following write.
        /// </summary>
        const int MAX_FILE_SIZE = 1024000;
        static readonly object _locker = new object();
        /// <summary>
        /// Try to log an unhandled exception with diagnostic details to a file
        /// </summary>
        public static void TryLog(Exception ex) {
            if (ex == null) {
                return;
            }
            // Remoting exceptions are dropped without writing anything.
            if (ex is System.Runtime.Remoting.RemotingException) {
                return;
            }
            lock (_locker) {
                try {
                    string uxLog = Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    uxLog = System.IO.Path.Combine(uxLog, UNHANDLED_EXCEPTION_LOG);
                    if (System.IO.File.Exists(uxLog) && (new System.IO.FileInfo(uxLog).Length) > MAX_FILE_SIZE) {
                        System.IO.File.Delete(uxLog);
                    }
                    var sb = new System.Text.StringBuilder();
                    sb.AppendFormat("*** {0}: Unhandled Exception ***{1}", DateTime.UtcNow, Environment.NewLine);
                    var e = ex;
                    // The InnerException chain is walked outermost first; each level gives the
                    // type name, full type name, message and stack trace, followed by a blank
                    // line.
                    while (e != null) {
                        sb.AppendFormat("Exception: {0} ({1}){2}", e.GetType().Name, e.GetType().FullName, Environment.NewLine);
                        sb.AppendFormat("Message: {0}{1}", e.Message, Environment.NewLine);
                        sb.AppendFormat("Stack Trace: {0}{1}", e.StackTrace, Environment.NewLine);
                        sb.AppendLine();
                        e = e.InnerException;
                    }
                    System.IO.File.AppendAllText(uxLog, sb.ToString());
                } catch {
                }
            }
        }
        /// <summary>
        /// Removes the unhandled-exception log; a missing file or any IO error leaves nothing to
        /// report.
        /// </summary>
        internal static void TryDeleteLog() {
            lock (_locker) {
                try {
                    string uxLog = Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    uxLog = System.IO.Path.Combine(uxLog, UNHANDLED_EXCEPTION_LOG);
                    if (System.IO.File.Exists(uxLog)) {
                        System.IO.File.Delete(uxLog);
                    }
                } catch {
                }
            }
        }
        /// <summary>
        /// Returns the last 50 lines plus a version line. Returns null when the file is missing,
        /// empty or only whitespace, and an error message string if reading fails.
        /// </summary>
        internal static string TryGetLatestUnhandledExceptions() {
            lock (_locker) {
                try {
                    string uxLog = Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    uxLog = System.IO.Path.Combine(uxLog, UNHANDLED_EXCEPTION_LOG);
                    if (!System.IO.File.Exists(uxLog)) {
                        return null;
                    }
                    var q = new System.Collections.Generic.Queue<string>(50);
                    using (var fs = new System.IO.FileStream(uxLog, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
                        using (var sr = new System.IO.StreamReader(fs)) {
                            while (true) {
                                var l = sr.ReadLine();
                                if (l == null) {
                                    break;
                                }
                                q.Enqueue(l);
                                while (q.Count > 50) {
                                    q.Dequeue();
                                }
                            }
                        }
                    }
                    if (q.Count == 0) {
                        return null;
                    }
                    var sb = new System.Text.StringBuilder();
                    while (q.Count > 0) {
                        sb.AppendLine(q.Dequeue());
                    }
                    bool whitespaceOnly = true;
                    for (int i = 0; i < sb.Length; ++i) {
                        if (!Char.IsWhiteSpace(sb[i])) {
                            whitespaceOnly = false;
                            break;
                        }
                    }
                    if (whitespaceOnly) {
                        return null;
                    }
                    // The trailing line records Globals.Version, the OS version and the CLR
                    // version.
                    sb.AppendLine(string.Format("Subligh={0}, OS={1}, CLR={2}", Globals.Version, Environment.OSVersion, Environment.Version));
                    return sb.ToString();
                } catch (Exception ex) {
                    return string.Format("FileLogger.TryGetLatestUnhandledExceptions: {0}", ex.Message);
                }
            }
        }
        /// <summary>
        /// Appends to the file named logName in the same folder. Text is a composite format filled
        /// from args, so a stray brace in it makes AppendFormat throw and the entry is silently
        /// dropped.
        /// </summary>
        public static void TryLog(string logName, string context, string text, params object[] args) {
            if (text == null) {
                return;
            }
            lock (_locker) {
                try {
                    string uxLog = Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    uxLog = System.IO.Path.Combine(uxLog, logName);
                    if (System.IO.File.Exists(uxLog) && (new System.IO.FileInfo(uxLog).Length) > MAX_FILE_SIZE) {
                        System.IO.File.Delete(uxLog);
                    }
                    var sb = new System.Text.StringBuilder();
                    sb.AppendFormat("*** {0}: {1} ***{2}", DateTime.UtcNow, context, Environment.NewLine);
                    sb.AppendFormat(text, args);
                    sb.AppendLine();
                    sb.AppendLine();
                    System.IO.File.AppendAllText(uxLog, sb.ToString());
                } catch {
                }
            }
        }
    }
}
