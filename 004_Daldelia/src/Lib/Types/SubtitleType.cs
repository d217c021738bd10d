/*
 * Lists subtitle formats; BaseSubtitle.Create returns a reader for Sub, Srt and SubViewer2 and
 * null otherwise.
 */
namespace Daldelia.Lib.Types
{
  public enum SubtitleType
  {
    Unknown,

    /// <summary>
    /// http://www.mplayerhq.hu/DOCS/HTML/en/subfiles.html#microdvdformat
    /// http://wiki.multimedia.cx/index.php?title=MicroDVD
    /// </summary>
    Sub,

    Srt,

    SubViewer2,

    /// <summary>
    /// http://www.matroska.org/technical/specs/subtitles/sami.html
    /// </summary>
    SAMI
  }
}
