/*
 * Serializable points entry: an action label, its point count, creation time and a free-text
 * comment.
 */
using System;

namespace Daldelia.Types
{
    [DataContract]
    public class PointsDetails
    {
        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public int Points { get; set; }

        [DataMember]
        public DateTime Created { get; set; }

        [DataMember]
        public string Comment { get; set; }
    }
}
