/*
 * Byte-backed encoding choices numbered 0 to 3, so a default value means Ansi.
 */
namespace Daldelia.Types
{
    public enum MySubtitleEncoding :
        byte
    {
        Ansi = 00,

        CustomCodePage = 01,

        Utf8 = 02,

        Unicode = 03,
    }
}
