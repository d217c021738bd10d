/*
 * Writes dialogs as a SAMI document: a fixed header with one CSS paragraph style and the SUBTTL
 * class, then two SYNC entries for each dialog, and then the closing tags. The first SYNC entry
 * sits at the dialog's start and carries its text. The second sits at its end and carries a
 * non-breaking space, so the caption is cleared on screen. Both times are written as the total
 * milliseconds of the dialog's Start and End.
 */
using System.IO;
using System.Text;

namespace Daldelia.Lib.Subtitle
{
    public class FormatSAMI : BaseSubtitle, ISubtitleWriter
    {
        public bool Write(SubtitleDialog[] dialogs, double fps, StreamWriter stream)
        {
            // Returns false before anything is written, so a null array leaves the stream
            // untouched; the stream is never flushed or closed here.
            if (dialogs == null)
            {
                return false;
            }

            // Write header
            stream.WriteLine("<SAMI>");
            stream.WriteLine("<HEAD>");
            stream.WriteLine("   <STYLE TYPE=\"Text/css\">");
            stream.WriteLine("    <!--");
            stream.WriteLine("       P {margin-left: 29pt; margin-right: 29pt; font-size: 24pt; text-align: center; font-family: Tahoma; font-weight: bold; color: #FFFFFF; background-color: #000000;}");
            stream.WriteLine("       .SUBTTL {Name: 'Subtitles'; Lang: en-US; SAMIType: CC;}");
            stream.WriteLine("    -->");
            stream.WriteLine("    </STYLE>");
            stream.WriteLine("</HEAD>");
            stream.WriteLine("<BODY>");

            // Write dialogs
            foreach (SubtitleDialog dialog in dialogs)
            {
                // A dialog with null or empty Lines is skipped entirely, so its time range gets no
                // SYNC entries.
                if (dialog.Lines != null && dialog.Lines.Length > 0)
                {

                    // Start
                    stream.WriteLine(string.Format("   <SYNC START={0}>", dialog.Start.TotalMilliseconds));

                    // Build text
                    StringBuilder text = new StringBuilder();
                    // A break goes between each pair of lines but not after the last, so ["Hi",
                    // "there"] becomes "Hi<br />there".
                    for (int i = 0; i < dialog.Lines.Length; i++)
                    {
                        text.Append(dialog.Lines[i]);

                        // Breaks
                        if (i < dialog.Lines.Length - 1)
                        {
                            text.Append("<br />");
                        }
                    }

                    // Writre Dialog
                    stream.WriteLine(string.Format("      <P CLASS=SUBTTL>{0}", text));

                    // End
                    stream.WriteLine(string.Format("   <SYNC START={0}>", dialog.End.TotalMilliseconds));

                    // And blank dialog
                    stream.WriteLine("      <P CLASS=SUBTTL>&nbsp;");
                }
            }

            // Write footer
            stream.WriteLine("</BODY>");
            stream.WriteLine("</SAMI>");

            // Reached once the footer is written; exceptions thrown by the stream are not caught
            // and leave the method instead.
            return true;
        }
    }
}
