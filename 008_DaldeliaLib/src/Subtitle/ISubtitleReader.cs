using System.IO;

namespace Daldelia.Lib.Subtitle
{
    public interface ISubtitleReader
    {
        /// <summary>
        /// Parses a whole subtitle stream into dialogs; fps is for frame-based formats.
        /// </summary>
        SubtitleDialog[] Read(StreamReader stream, double fps);
    }
}
