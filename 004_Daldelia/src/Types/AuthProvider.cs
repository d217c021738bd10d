/*
 * Defines one provider code, Google as 10, and two actions, Link and Unlink.
 */
namespace Daldelia.Types
{
    [DataContract]
    public enum AuthProvider
    {
        Google = 10
    }

    [DataContract]
    public enum AuthProviderAction
    {
        Link = 1,

        Unlink = 2
    }
}
