/*
 * Short-backed hash states, with the two deletion states numbered 129 and 130.
 */
namespace Daldelia.Common.Types {
    public enum HashStatus : short {
        Unconfirmed = 0,
        Confirmed = 1,
        Deleted = 129,
        AutoDeleted = 130
    }
}
