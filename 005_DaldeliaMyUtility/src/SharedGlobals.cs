/*
 * Defines shared string constants, each a key prefix ending in an equals sign.
 */
namespace Daldelia.MyUtility
{
    public sealed class SharedGlobals
    {
        public const string CMD_ARG_FILE_PLAY = "file-play=";
        public const string CMD_ARG_FILE = "file=";
        public const string CMD_ARG_DIR = "dir=";
    }
}
