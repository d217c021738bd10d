/*
 * Parses MicroDVD lines of the form "{begin}{end}text" with frame numbers into SubtitleDialog
 * objects. Frame numbers are divided by fps to give times, so at 25 fps "{100}{250}" becomes 4 s
 * to 10 s. The text starts after the line's second '}' and is split on '|' into separate dialog
 * lines. Each line with text after its second '}' yields one dialog, in file order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Daldelia.Lib.Subtitle
{
    public class FormatMicroDVD : BaseSubtitle, ISubtitleReader
    {
        /// <summary>
        /// Returns null for a null stream; otherwise returns an array, empty when no line
        /// qualifies.
        /// </summary>
        public SubtitleDialog[] Read(System.IO.StreamReader stream, double fps)
        {
            if (stream == null)
            {
                return null;
            }

            List<SubtitleDialog> dialogs = new List<SubtitleDialog>();
            string line = null;
            while ((line = stream.ReadLine()) != null)
            {
                line = line.Trim();
                // Lazy digit groups may match empty, and an empty one leaves its time at zero; a line
                // with zero or several frame pairs keeps both times at zero.
                MatchCollection mc = Regex.Matches(line, "{(?<begin>\\d*?)}{(?<end>\\d*?)}");

                TimeSpan begin = TimeSpan.Zero;
                TimeSpan end = TimeSpan.Zero;
                if (mc.Count == 1)
                {
                    float beginFloat = mc[0].Groups["begin"].Value.Length > 0 ? float.Parse(mc[0].Groups["begin"].Value) : -1;
                    // Without a positive fps the time stays at zero.
                    if (beginFloat >= 0 && fps > 0)
                    {
                        begin = TimeSpan.FromSeconds(beginFloat / fps);
                    }

                    float endFloat = mc[0].Groups["end"].Value.Length > 0 ? float.Parse(mc[0].Groups["end"].Value) : -1;
                    if (endFloat >= 0 && fps > 0)
                    {
                        end = TimeSpan.FromSeconds(endFloat / fps);
                    }
                }

                // The text start is found by counting '}' characters rather than from the regex
                // match, so a line whose frame pair didn't match, such as "{a}{b}Hi", still gets a
                // dialog timed at zero.
                int bracketCount = 0;
                for (int i = 0; i < line.Length; i++)
                {
                    if (line[i] == '}')
                    {
                        bracketCount++;
                    }

                    if (bracketCount == 2)
                    {
                        int textBegin = i + 1;
                        if (textBegin >= line.Length)
                        {
                            break;
                        }
                        string text = line.Substring(textBegin);
                        // Each '|' separates a displayed line; pieces are trimmed and empty ones
                        // skipped, so "{1}{2}A| |B" gives lines "A" and "B", while "{1}{2}|" still
                        // adds a dialog with no lines.
                        string[] lines = text.Split(new Char[] { '|' });
                        if (lines == null || lines.Length <= 0)
                        {
                            break;
                        }

                        SubtitleDialog d = new SubtitleDialog();
                        d.Start = begin;
                        d.End = end;
                        foreach (string l in lines)
                        {
                            string l_ = l.Trim();
                            if (l_.Length > 0)
                            {
                                d.AddLine(l_);
                            }
                        }
                        dialogs.Add(d);

                        // Only the first two '}' count; later braces stay part of the text.
                        break;
                    }
                }
            }

            return dialogs.ToArray();
        }

    }
}
