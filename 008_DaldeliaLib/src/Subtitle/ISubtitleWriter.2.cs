using System.IO;

namespace Daldelia.Lib.Subtitle
{
    /// <summary>
    /// Writes dialogs to a stream; fps converts times back to frames where the format needs it.
    /// </summary>
    interface ISubtitleWriter
    {
        bool Write(SubtitleDialog[] dialogs, double fps, StreamWriter stream);
    }
}
