/*
 * Serializable release record pairing a Guid identifier and a name with a frame-rate code.
 */
using System;

namespace Daldelia.Types
{
    [DataContract]
    public class Release
    {
        [DataMember]
        public Guid ReleaseID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public FPS FPS { get; set; }
    }
}
