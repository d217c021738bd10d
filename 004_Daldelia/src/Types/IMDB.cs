/*
 * Serializable title record with an optional year range, season and episode numbers, poster link,
 * rating, tag and genre, plus links to a parent and an alternative record of the same type.
 */
using System;

namespace Daldelia.Types
{
    [DataContract]
    public class IMDb
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string TitleDisplay { get; set; }
        
        /// <summary>
        /// Nullable so a missing year stays apart from zero.
        /// </summary>
        [DataMember]
        public int? Year { get; set; }
        
        [DataMember]
        public int? YearTo { get; set; }

        [DataMember]
        public int? Season { get; set; }
        
        [DataMember]
        public int? Episode { get; set; }

        [DataMember]
        public string PosterUrl { get; set; }

        [DataMember]
        public float? UserRating { get; set; }

        /// <summary>
        /// Unlike every other property here, this one carries no DataMember marker.
        /// </summary>
        public DateTime? SyncDate { get; set; }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public Genre? Genre { get; set; }

        [DataMember]
        public IMDb ParentIMDB { get; set; }

        [DataMember]
        public IMDb AltIMDB { get; set; }
    }
}
