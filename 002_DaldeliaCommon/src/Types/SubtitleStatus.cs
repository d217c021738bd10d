/*
 * Byte-backed subtitle states; Deleted is 128, the byte's high bit.
 */
namespace Daldelia.Common.Types {
    public enum SubtitleStatus : byte {
        PartiallyAuthorised = 0,
        PartiallyAuthorisedWarning = 1,
        Authorised = 32,
        Deleted  = 128
    }

    
}
