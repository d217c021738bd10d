/*
 * Parses SubRip text into dialogs with a small state machine. A line that parses as an integer
 * opens a dialog. Inside a dialog, a line containing "-->" sets Start and End through ParseTime,
 * and any other non-empty line becomes text. A blank line stores the dialog and goes back to
 * waiting. Each line is trimmed first, so a line of spaces counts as blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Daldelia.Lib.Subtitle
{
    public class FormatSubRip : BaseSubtitle, ISubtitleReader
    {

        public SubtitleDialog[] Read(StreamReader stream, double fps)
        {
            if (stream == null)
            {
                return null;
            }

            List<SubtitleDialog> dialogs = new List<SubtitleDialog>();

            string line;
            // Null between blocks, and only a numeric index line leaves this state, so stray text
            // between blocks is dropped.
            SubtitleDialog dialog = null;
            while ((line = stream.ReadLine()) != null)
            {

                // Trim line text
                line = line.Trim();

                if (dialog != null)
                {
                    // Any line with "-->" is read as timing, even when it comes after text lines;
                    // a second such line overwrites the times from the first.
                    if (line.Contains("-->"))
                    {
                        string strStart = line.Substring(0, line.IndexOf("-->")).Trim();
                        dialog.Start = ParseTime(strStart);

                        string strEnd = line.Substring(line.IndexOf("-->") + 3).Trim();
                        dialog.End = ParseTime(strEnd);
                    }
                    else if (line.Length > 0)
                    {
                        dialog.AddLine(line);
                    }
                    else
                    {
                        // A block with no timing line is still stored, keeping the Start and End a
                        // new SubtitleDialog starts with.
                        dialogs.Add(dialog);
                        dialog = null;
                    }
                }
                else
                {
                    try
                    {
                        // Used only as a test: "12" opens a dialog, while "abc" throws and keeps
                        // the state null.
                        int.Parse(line);
                        dialog = new SubtitleDialog();
                    }
                    catch
                    {
                        dialog = null;
                    }
                }
            }
            // Stores the last block when the file ends without a trailing blank line.
            if (dialog != null)
            {
                dialogs.Add(dialog);
            }
            return dialogs.ToArray();
        }

        private static TimeSpan ParseTime(string time)
        {
            TimeSpan span = TimeSpan.FromTicks(0L);
            // The pattern is anchored at the end and needs colons and then a comma, so
            // "01:02:03,450" gives 1 h + 2 min + 3 s + 450 ms. The fraction digits are read as a
            // plain count of milliseconds, so ",5" gives 5 ms.
            MatchCollection matchs = Regex.Matches(time, @"(?<hh>\d*?):(?<mm>\d*?):(?<ss>\d*?),(?<mmm>\d*?)$");
            // Text of another shape, such as "01:02:03.450" with a dot, gives zero rather than an
            // error.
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
                    span = span.Add(TimeSpan.FromMilliseconds(int.Parse(m.Groups["mmm"].Value)));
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
