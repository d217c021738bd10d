/*
 * Serializable summary of a points grant: when and how it was paid, the amount and currency, when
 * it stops being valid, the initial and current points, and its status.
 */
using System;

namespace Daldelia.Types
{
    [DataContract]
    public class PointsOverview
    {
        [DataContract]
        public enum PointsType : byte
        {
            Contribution = 0,
            PayPal = 1,
        }

        [DataContract]
        public enum PointsStatus : byte
        {
            Expired = 0,
            Active = 1,
        }

        [DataMember]
        public DateTime DateUtc { get; set; }

        [DataMember]
        public string PaymentType { get; set; }

        [DataMember]
        public decimal Amount { get; set; }

        [DataMember]
        public string AmountCurrency { get; set; }

        /// <summary>
        /// Nullable, so a grant may have no end date at all.
        /// </summary>
        [DataMember]
        public DateTime? ValidToUtc { get; set; }

        /// <summary>
        /// Nullable, unlike CurrentPoints, which always holds a number.
        /// </summary>
        [DataMember]
        public int? InitialPoints { get; set; }

        [DataMember]
        public int CurrentPoints { get; set; }

        [DataMember]
        public PointsStatus Status { get; set; }
    }
}
