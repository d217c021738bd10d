using System;
using System.Diagnostics;
using System.IO;

namespace Daldelia.Tests.JaltaNo
{
    /// <summary>
    /// Runs JaltaNo.exe as a user would (under Mono), with its own history folder.
    /// </summary>
    internal static class JaltaNoRunner
    {
        internal class Result
        {
            public int ExitCode;
            public string Output;
            public string Error;
        }

        internal static string Exe
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaltaNo.exe"); }
        }

        internal static Result Run(string arguments, string input = "")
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
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Output = output, Error = error.Result };
            }
        }
    }
}
