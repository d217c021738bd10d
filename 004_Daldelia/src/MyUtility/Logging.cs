/*
 * Writes diagnostics to files: exceptions go to a named log through FileLogger.TryLog, and debug
 * lines are appended to debug.txt in the local App data folder. Debug lines are written only when
 * that file already exists. The on/off state and the path are each worked out on first use and
 * cached in static fields shared by all instances.
 */
using System;
using System.IO;

namespace Daldelia.MyUtility
{
    class Logging
    {
        private const string LOG_NAME = "Daldelia.log";

        /// <summary>
        /// Null means not checked yet; once set, the value holds for the process lifetime, so
        /// creating or deleting debug.txt later has no effect until restart.
        /// </summary>
        private static bool? isDebugOn;
        protected static bool IsDebugOn
        {
            get
            {
                if (isDebugOn == null)
                {
                    try
                    {
                        isDebugOn = File.Exists(DebugFilePath);
                    }
                    catch
                    {
                        // Any failure while probing the file, such as a path error, counts as
                        // debug off.
                        isDebugOn = false;
                    }
                }
                return isDebugOn.Value;
            }
        }

        private static string _debugFilePath;
        protected static string DebugFilePath
        {
            get
            {
                if (_debugFilePath == null)
                {
                    _debugFilePath = Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    _debugFilePath = Path.Combine(_debugFilePath, "debug.txt");
                }
                return _debugFilePath;
            }
        }

        internal void WriteException(string context, Exception ex)
        {
            FileLogger.TryLog(
                LOG_NAME,
                context,
                "Exception.Message: {0}{1}Exception.StackTrace: {2}",
                ex.Message,
                Environment.NewLine,
                ex.StackTrace);
            // Inner exceptions are logged as separate entries under the same context, outermost
            // first.
            if (ex.InnerException != null)
            {
                WriteException(context, ex.InnerException);
            }
        }

        internal void WriteError(string context, string text, params object[] args)
        {
        }

        internal void WriteWarning(string context, string text, params object[] args)
        {
        }

        internal void WriteDebug(string format, params object[] args)
        {
            if (!IsDebugOn)
            {
                return;
            }

            string text = string.Format(format, args);
            // The lock serializes appends from threads using the same instance, and any failure to
            // write the file is swallowed here.
            lock (this)
            {
                try
                {
                    File.AppendAllText(
                        DebugFilePath, 
                        string.Format("{0}: Daldelia -> {1}{2}",
                        DateTime.UtcNow,
                        text,
                        Environment.NewLine));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
