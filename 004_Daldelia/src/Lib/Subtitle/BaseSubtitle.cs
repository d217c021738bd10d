using Daldelia.Lib.Types;

namespace Daldelia.Lib.Subtitle
{
  /// <summary>
  /// BaseSubtitle can be used to parse (read and write) subtitle streams.
  /// http://www.matroska.org/technical/specs/subtitles/index.html
  /// </summary>
  public abstract class BaseSubtitle
  {
    /// <summary>
    /// Creates subtitle parser (reader or writer) for specified format.
    /// </summary>
    /// <param name="type">Requested subtitle format.</param>
    /// <returns>Subtitle parser or null if format was not recognized.</returns>
    public static ISubtitleReader Create(SubtitleType type)
    {
      // Only formats that implement ISubtitleReader can be returned here.
      if (type == SubtitleType.Srt)
      { // SRT format
        return new FormatSubRip();
      }
      else if (type == SubtitleType.Sub)
      { // MicroDVD format
        return new FormatMicroDVD();
      }
      else if (type == SubtitleType.SubViewer2)
      { // SubViewer2 format
        return new FormatSubViewer2();
      }
      // Unknown and SAMI fall through to here, so callers must check for null. SAMI only has a
      // writer.
      return null;
    }
  }
}
