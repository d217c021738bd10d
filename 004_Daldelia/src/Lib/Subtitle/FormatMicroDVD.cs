using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;

namespace Daldelia.Lib.Subtitle
{
  /// <summary>
  /// Subtitle parser for MicroDVD player.
  /// http://wiki.multimedia.cx/index.php?title=MicroDVD
  /// http://forum.doom9.org/archive/index.php/t-46600.html
  /// http://www.mplayerhq.hu/DOCS/HTML/en/subfiles.html#microdvdformat
  /// </summary>
  public class FormatMicroDVD : BaseSubtitle, ISubtitleReader
  {
    #region ISubtitleReader members

    /// <summary>
    /// Reads subtitle dialogs from stream.
    /// </summary>
    /// <param name="stream">Stream (reader).</param>
    /// <param name="fps">The number of frames per second.</param>
    /// <returns>List of subtitle dialogs read from stream.</returns>
    public SubtitleDialog[] Read(StreamReader stream, double fps)
    {
      if (stream == null)
      { // read nothing
        return null;
      }

      List<SubtitleDialog> dialogs = new List<SubtitleDialog>();

      string line = null;
      while ((line = stream.ReadLine()) != null)
      { // read each line from stream
        line = line.Trim();

        // This matches "{begin}{end}". Either group can be empty, and then that time stays at
        // zero.
        MatchCollection mc = Regex.Matches(line, @"{(?<begin>\d*?)}{(?<end>\d*?)}");

        TimeSpan start = TimeSpan.Zero;
        TimeSpan end = TimeSpan.Zero;

        // Times are only set when the line has exactly one {}{} pair. Otherwise the dialog keeps
        // zero times.
        if (mc.Count == 1)
        { // only TIME is in the line
          float startFrame = mc[0].Groups["begin"].Value.Length > 0 ? float.Parse(mc[0].Groups["begin"].Value) : -1;
          if ((startFrame >= 0) && (fps > 0))
          {
            // This converts a frame number to seconds. For example, frame 250 at 25 fps is 10 s.
            // If fps is 0 or less, the time stays at zero.
            start = TimeSpan.FromSeconds(startFrame / fps);
          }

          float endFrame = mc[0].Groups["end"].Value.Length > 0 ? float.Parse(mc[0].Groups["end"].Value) : -1;
          if ((endFrame >= 0) && (fps > 0))
          {
            end = TimeSpan.FromSeconds(endFrame / fps);
          }
        }
        // -------------------------------------------------------------------------

        int charsFound = 0;
        for (int i = 0; i < line.Length; i++)
        { // search all {xx} parts

          // search: "}"
          if (line[i] == '}')
          {
            charsFound++;
          }
          // -------------------------------------------------------------------------

          if (charsFound == 2)
          {
            int lineStart = i + 1;
            if (lineStart >= line.Length)
            {
              break;
            }

            // '|' separates lines in this format. Blank parts are dropped, so a dialog can end up
            // with no lines.
            string[] sLines = line.Substring(lineStart).Split('|');

            if ((sLines == null) || (sLines.Length < 1))
            {
              break;
            }

            SubtitleDialog dialog = new SubtitleDialog();
            dialog.Start = start;
            dialog.End = end;
            foreach (string sLine in sLines)
            {
              string s = sLine.Trim();
              if (s.Length > 0)
              {
                dialog.AddLine(s);
              }
            }

            dialogs.Add(dialog);
            break;
          }
        }
        // -------------------------------------------------------------------------
      }

      return dialogs.ToArray();
    }

    #endregion
  }
}
