using System.IO;

namespace Daldelia.Lib.Subtitle
{
    /// <summary>
    /// Turns a subtitle stream into timed dialogs; fps converts frame numbers to time.
    /// </summary>
    public interface ISubtitleReader
    {
        SubtitleDialog[] Read(StreamReader stream, double fps);
    }
}
