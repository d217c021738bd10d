/*
 * Three-state choice where Default is 0, so an unset value reads as Default.
 */
namespace Daldelia.MyTypes
{
    internal enum Preference
    {
        Default = 0,

        Prefer = 1,

        DoNotPrefer = 2,
    }
}
