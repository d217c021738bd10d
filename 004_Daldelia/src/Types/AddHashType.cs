/*
 * Ways a hash was added; numbering starts at 1, so zero matches no member.
 */
namespace Daldelia.Types
{
    [DataContract]
    public enum AddHashType
    {
        Manual = 1,

        VideoPlayerUser = 2,

        VideoPlayerAutomatic = 3
    }
}
