/*
 * Colour themes; both dark values set bit 0x10000000, which both light values leave clear.
 */
namespace Daldelia.MyTypes
{
    internal enum AppTheme
    {
        LightBlue = 0,
        LightGreen = 1,
        DarkBlue = 0x10000000,
        DarkGray = 0x10000001
    }
}
