/*
 * A plain subtitle record that both the data-contract serializer and XmlSerializer (root element
 * "Subtitle") can read and write. Every member is a public get/set property, so a plug-in or the
 * service can fill any subset of them, and a member left unset keeps its type's default.
 */
using System;
using System.Xml.Serialization;

namespace Daldelia.Types
{
    /// <summary>
    /// A subtitle as the service and the provider plug-ins describe it.
    /// </summary>
    [DataContract]
    [XmlRoot("Subtitle")]
    public class Subtitle
    {
        [DataMember]
        public Guid SubtitleID { get; set; }

        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// An unset value is the enum's zero value.
        /// </summary>
        [DataMember]
        public MediaType MediaType { get; set; }

        /// <summary>
        /// Being a byte, the disc count ranges from 0 to 255.
        /// </summary>
        [DataMember]
        public byte NumberOfDiscs { get; set; }

        /// <summary>
        /// An unset value is SubtitleLanguage.Unknown, the enum's zero member.
        /// </summary>
        [DataMember]
        public SubtitleLanguage Language { get; set; }

        [DataMember]
        public int Downloads { get; set; }

        [DataMember]
        public int Votes { get; set; }

        [DataMember]
        public float Rate { get; set; }

        [DataMember]
        public int Reports { get; set; }

        [DataMember]
        public string Publisher { get; set; }

        [DataMember]
        public Guid PublisherID { get; set; }

        [DataMember]
        public DateTime Created { get; set; }

        /// <summary>
        /// Season, Episode and Year are nullable, so "no value" is kept apart from 0 when
        /// serialized.
        /// </summary>
        [DataMember]
        public byte? Season { get; set; }

        [DataMember]
        public int? Episode { get; set; }

        [DataMember]
        public int? Year { get; set; }

        [DataMember]
        public string IMDB { get; set; }

        /// <summary>The provider's own id of a subtitle found by a plug-in.</summary>
        [DataMember]
        public string ExternalId { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public Genre Genre { get; set; }

        [DataMember]
        public bool IsLinked { get; set; }

        [DataMember]
        public bool IsHearingImpaired { get; set; }

        [DataMember]
        public bool IsSynchronization { get; set; }

        [DataMember]
        public bool IsVotedBad { get; set; }

        /// <summary>
        /// Null unless it is set; there is no empty array by default.
        /// </summary>
        [DataMember]
        public Release[] Releases { get; set; }
    }
}
