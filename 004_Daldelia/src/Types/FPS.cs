/*
 * Byte-backed frame-rate codes, with separate NotSet (196) and NotAvailable (255) values.
 */
namespace Daldelia.Types
{
    [DataContract]
    public enum FPS :
        byte
    {
        FPS_23_976 = 50,

        FPS_25 = 100,

        FPS_29_97 = 150,

        NotAvailable = 255,


        NotSet = 196,

    }
}
