/*
 * Contract for parsers that turn a text stream and a frame rate into an array of timed dialogs.
 */
using System.IO;

namespace Daldelia.Lib.Subtitle
{
    public interface ISubtitleReader
    {
        SubtitleDialog[] Read(StreamReader stream, double fps);
    }
}
