/*
 * Declares the preview callback type, which passes the sender plus a subtitle's path, extension,
 * text and encoding.
 */
namespace SubtitleEdit.Interface
{
  public class Delegates
  {
    public delegate void SubtitlePreviewHandler(
                object sender,
                string filePath,
                string extension,
                string subtitle,
                System.Text.Encoding encoding);
  }
}
