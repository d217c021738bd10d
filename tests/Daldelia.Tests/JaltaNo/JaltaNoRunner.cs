using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Daldelia.Tests.JaltaNo
{
    /// <summary>
    /// Runs JaltaNo.exe as a user would (under Mono), with its own history folder, against the
    /// DaldeliaServer stand-in that test.sh starts (DALDELIA_SERVER_URL) with the sample videos
    /// of make-videos.sh (DALDELIA_VIDEOS).
    /// </summary>
    internal static class JaltaNoRunner
    {
        internal class Result
        {
            public int ExitCode;
            public string Output;
            public string Error;
        }

        static JaltaNoRunner()
        {
            var url = Environment.GetEnvironmentVariable("DALDELIA_SERVER_URL");
            if (url != null)
                File.WriteAllText(Exe + ".config", Regex.Replace(File.ReadAllText(Exe + ".config"), "<value>[^<]*</value>", "<value>" + url + "</value>"));
        }

        internal static string Exe
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaltaNo.exe"); }
        }

        /// <summary>
        /// A new folder holding copies of the named sample videos.
        /// </summary>
        internal static string Videos(params string[] names)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (var name in names)
                File.Copy(Path.Combine(Environment.GetEnvironmentVariable("DALDELIA_VIDEOS"), name), Path.Combine(folder, name));
            return folder;
        }

        /// <summary>
        /// Mono 6.8 on this machine (aarch64) now and then aborts at exit, after the program's work,
        /// with this assertion of its I/O thread pool; the exit code is lost, so the (repeatable)
        /// command runs again.
        /// </summary>
        private const string MonoExitCrash = "* Assertion at mono-threads.c";

        internal static Result Run(string arguments, Action whileRunning = null)
        {
            Result result;
            var attempts = 0;
            do
                result = RunOnce(arguments, whileRunning);
            while (result.ExitCode == 134 && (result.Output + result.Error).Contains(MonoExitCrash) && ++attempts < 3);
            return result;
        }

        private static Result RunOnce(string arguments, Action whileRunning)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (whileRunning != null)
                {
                    // watch runs until ENTER.
                    whileRunning();
                    process.StandardInput.WriteLine();
                }
                process.StandardInput.Close();
                process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
            }
        }
    }
}
