/*
 * Parses SubViewer 2 text in two phases. Leading lines that start with "[" are skipped as header.
 * After that, a line holding two comma-separated times opens a new dialog and stores the previous
 * one. Every other non-empty line is split on "[br]" and added as text lines to the current
 * dialog. A dialog is stored only when the next timing line arrives or the input ends, so blank
 * lines never close one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Daldelia.Lib.Subtitle
{
    public class FormatSubViewer2 : BaseSubtitle, ISubtitleReader
    {
        public SubtitleDialog[] Read(StreamReader stream, double fps)
        {
            if (stream == null)
            {
                return null;
            }

            List<SubtitleDialog> dialogs = new List<SubtitleDialog>();

            string line;
            SubtitleDialog dialog = null;
            // Turns true at the first line that does not start with "[", blank lines included, and
            // never turns back, so any bracketed line after that point is treated as text.
            bool readData = false;
            while ((line = stream.ReadLine()) != null)
            {

                // Trim line text
                line = line.Trim();

                // Read [INFORMATION] values, wait to [SUBTITLE] tag
                if (!readData)
                {
                    if (line.StartsWith("["))
                    {
                        continue;
                    }
                }
                readData = true;

                // Read empty line??
                if (String.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Read next dialog
                if (Regex.IsMatch(line, @"\d{1,2}:\d{1,2}:\d{1,2}.\d{1,2},\d{1,2}:\d{1,2}:\d{1,2}.\d{1,2}"))
                {
                    // Close prevory dialog
                    if (dialog != null)
                    {
                        dialogs.Add(dialog);
                    }

                    // New dialog
                    dialog = new SubtitleDialog();

                    // Parse start
                    string strStart = line.Substring(0, line.IndexOf(",")).Trim();
                    dialog.Start = ParseTime(strStart);

                    // Parse end
                    string strEnd = line.Substring(line.IndexOf(",") + 1).Trim();
                    dialog.End = ParseTime(strEnd);

                    // Continue
                    continue;
                }
                else
                {
                    // Confirm dialog
                    if (dialog == null)
                    {
                        // Text that comes before any timing line still gets a dialog, which keeps
                        // its default Start and End.
                        dialog = new SubtitleDialog();
                    }

                    // Parse line
                    foreach (string text in line.Split(new string[] { "[br]" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        dialog.AddLine(text);
                    }
                    continue;
                }

            }
            if (dialog != null)
            {
                dialogs.Add(dialog);
            }
            return dialogs.ToArray();
        }

        /// <summary>
        /// Parses "h:m:s.ff"; the fraction is read as hundredths of a second, so ".50" gives 500 ms. Any
        /// other shape gives zero.
        /// </summary>
        private static TimeSpan ParseTime(string time)
        {
            TimeSpan span = TimeSpan.FromTicks(0L);
            // A single fraction digit is scaled the same way, so ".5" gives 50 ms, not 500.
            MatchCollection matchs = Regex.Matches(time, @"(?<hh>\d*?):(?<mm>\d*?):(?<ss>\d*?).(?<mmm>\d*?)$");
            if (matchs.Count == 1)
            {
                Match m = matchs[0];

                // Hour
                if (m.Groups["hh"].Success)
                {
                    span = span.Add(TimeSpan.FromHours(int.Parse(m.Groups["hh"].Value)));
                }
                else
                {
                    return TimeSpan.Zero;
                }

                // Minutes
                if (m.Groups["mm"].Success)
                {
                    span = span.Add(TimeSpan.FromMinutes(int.Parse(m.Groups["mm"].Value)));
                }
                else
                {
                    return TimeSpan.Zero;
                }

                // Seconds
                if (m.Groups["ss"].Success)
                {
                    span = span.Add(TimeSpan.FromSeconds(int.Parse(m.Groups["ss"].Value)));
                }
                else
                {
                    return TimeSpan.Zero;
                }

                // Milis
                if (m.Groups["mmm"].Success)
                {
                    span = span.Add(TimeSpan.FromMilliseconds(int.Parse(m.Groups["mmm"].Value) * 10));
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
            else
            {
                return TimeSpan.Zero;
            }
            return span;
        }

    }
}
