/*
 * Names the subtitle formats; the factory in BaseSubtitle builds readers only for Sub, Srt and
 * SubViewer2.
 */
namespace Daldelia.Lib.Types
{
    public enum SubtitleType
    {
        Sub,
        Srt,
        SubViewer2,
        Ass,
        Undefined
    }
}
