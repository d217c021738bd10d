/*
 * Contract for writers that emit dialogs to a stream and report success as a bool.
 */
using System.IO;

namespace Daldelia.Lib.Subtitle
{
    public interface ISubtitleWriter
    {
        bool Write(SubtitleDialog[] dialogs, double fps, StreamWriter stream);
    }
}
