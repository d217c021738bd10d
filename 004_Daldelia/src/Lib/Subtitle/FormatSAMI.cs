/*
 * Writes dialogs as a SAMI document: a fixed header with one caption style, then for each dialog a
 * SYNC at its start showing its text and a SYNC at its end showing a non-breaking space, which
 * blanks the caption.
 */
using System.Text;
using System.IO;

namespace Daldelia.Lib.Subtitle
{
  /// <summary>
  /// Subtitle parser for Synchronized Accessible Media Interchange (SAMI).
  /// http://www.matroska.org/technical/specs/subtitles/sami.html
  /// </summary>
  public class FormatSAMI : BaseSubtitle, ISubtitleWriter
  {
    #region ISubtitleWriter members

    /// <summary>
    /// Writes subtitle dialogs to stream in specific format.
    /// </summary>
    /// <param name="dialogs">Dialogs to be written.</param>
    /// <param name="stream">Stream (writer).</param>
    /// <returns>True if subtitle was written to stream, otherwise false.</returns>
    public bool Write(SubtitleDialog[] dialogs, double fps, StreamWriter stream)
    {
      // A null array writes nothing and returns false.
      if (dialogs == null)
      { // write nothing
        return false;
      }

      stream.WriteLine(@"<SAMI>");
      stream.WriteLine(@"<HEAD>");
      stream.WriteLine(@"   <STYLE TYPE=""Text/css"">");
      stream.WriteLine(@"    <!--");
      stream.WriteLine(@"       P {margin-left: 29pt; margin-right: 29pt; font-size: 24pt; text-align: center; font-family: Tahoma; font-weight: bold; color: #FFFFFF; background-color: #000000;}");
      stream.WriteLine(@"       .SUBTTL {Name: 'Subtitles'; Lang: en-US; SAMIType: CC;}");
      stream.WriteLine(@"    -->");
      stream.WriteLine(@"    </STYLE>");
      stream.WriteLine(@"</HEAD>");
      stream.WriteLine(@"<BODY>");

      foreach (SubtitleDialog dialog in dialogs)
      {
        // Dialogs without lines produce no SYNC entries at all.
        if ((dialog.Lines != null) && (dialog.Lines.Length > 0))
        {
          // Times are written as total milliseconds, e.g. a start of 1.5 s gives START=1500.
          stream.WriteLine(string.Format(@"   <SYNC START={0}>", dialog.Start.TotalMilliseconds));

          StringBuilder sb = new StringBuilder();
          // Lines are joined with <br /> and none is added after the last one, e.g. "Hi" and
          // "There" become "Hi<br />There".
          for (int i = 0; i < dialog.Lines.Length; i++)
          {
            sb.Append(dialog.Lines[i]);
            if (i < (dialog.Lines.Length - 1))
            {
              sb.Append(@"<br />");
            }
          }
          stream.WriteLine(string.Format(@"      <P CLASS=SUBTTL>{0}", sb));

          stream.WriteLine(string.Format(@"   <SYNC START={0}>", dialog.End.TotalMilliseconds));
          stream.WriteLine(@"      <P CLASS=SUBTTL>&nbsp;");
        }
      }

      stream.WriteLine(@"</BODY>");
      stream.WriteLine(@"</SAMI>");

      return true;
    }

    #endregion
  }
}
