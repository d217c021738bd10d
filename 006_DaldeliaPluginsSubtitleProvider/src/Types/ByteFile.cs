/*
 * Holds a named block of bytes, such as a downloaded file; both values are set once by the
 * constructor.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class ByteFile
    {
        public ByteFile(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name
        {
            get;
            private set;
        }

        public byte[] Data
        {
            get;
            private set;
        }
    }
}
