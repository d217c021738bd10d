/*
 * Byte-backed genre codes; each named category is a single bit, while Unknown is 255.
 */
namespace Daldelia.Types
{
    [DataContract]
    public enum Genre :
        byte
    {
        Movie = 1,

        Cartoon = 2,

        Serial = 4,

        Documentary = 8,

        Other = 128,

        Unknown = 255,
    }
}
