/*
 * Disc media codes 1 to 4 plus Unknown at 255; zero matches no member.
 */
namespace Daldelia.Types
{
    [DataContract]
    public enum MediaType
    {
        CD = 1,

        DVD = 2,

        HD_DVD = 3,

        BluRay = 4,

        Unknown = 255,
    }
}
