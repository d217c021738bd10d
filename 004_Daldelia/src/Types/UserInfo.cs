/*
 * Serializable account info: an email address and a flag for a Google link.
 */
namespace Daldelia.Types
{
    [DataContract]
    public class UserInfo
    {
        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public bool LinkedWithGoogle { get; set; }
    }
}
