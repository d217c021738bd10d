/*
 * Gets a video's run time and frame rate in the constructor by running MediaInfoCmd.exe on the
 * file and parsing its output; the properties only return the stored values. A missing tool, a
 * failed start, a non-zero exit code, unexpected output or any exception leaves both values at 0.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Utility.Video
{
    public class VideoInfo
    {
        private readonly double m_FramesPerSecond;
        private readonly short m_RunTime;

        public VideoInfo(string path)
        {
            try
            {
                // Nothing is run if the tool is not next to the host executable; when the main
                // module or its directory is null, this check is skipped and the start is still
                // attempted.
                var mainModule = Process.GetCurrentProcess().MainModule;
                if (mainModule != null)
                {
                    var directoryInfo = new FileInfo(mainModule.FileName).Directory;
                    if (directoryInfo != null)
                    {
                        var filePath = Path.Combine(directoryInfo.FullName, "MediaInfoCmd.exe");
                        if (!File.Exists(filePath))
                            return;
                    }
                }

                var startInfo = new ProcessStartInfo("MediaInfoCmd.exe", string.Format("\"{0}\"", path))
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };

                var proccess = Process.Start(startInfo);
                if (proccess != null)
                {
                    // Output is read to the end before waiting for exit. It must split on ';' into
                    // exactly two non-empty parts: '5400;23.976' gives RunTime 5400 and
                    // FramesPerSecond 23.976, the rate read with en-US number rules.
                    var output = proccess.StandardOutput.ReadToEnd();
                    proccess.WaitForExit();
                    if (proccess.ExitCode == 0)
                    {
                        if (!string.IsNullOrEmpty(output))
                        {
                            var values = output.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            if (values != null && values.Length == 2)
                            {
                                var provider = new CultureInfo("en-US");
                                m_RunTime = short.Parse(values[0]);
                                m_FramesPerSecond = double.Parse(values[1], provider);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Parse errors, such as a run time above the range of short, end here and reset
                // both values to zero.
                m_RunTime = 0;
                m_FramesPerSecond = 0;
            }
        }

        public double FramesPerSecond
        {
            get { return m_FramesPerSecond; }
        }

        public short RunTime
        {
            get { return m_RunTime; }
        }
    }
}
