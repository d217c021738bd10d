/*
 * Serializable record of a watched title, plus byte-backed enums for filtering by kind and by time
 * period; ToString builds the display text that FormattedTitle exposes.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Daldelia.Types
{
    [DataContract]
    public class Seen
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string IMDb { get; set; }

        [DataMember]
        public DateTime SeenOnLocal { get; set; }

        [DataMember]
        public DateTime AddedUtc { get; set; }

        [DataMember]
        public int? Season { get; set; }

        [DataMember]
        public int? Episode { get; set; }

        [DataMember]
        public int Year { get; set; }

        public string FormattedTitle
        {
            // Returns the same text as ToString, so both read identically.
            get { return ToString(); }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Title);

            // Years below 1900, including the default 0, are left out; Title "Heat" with Year 1995
            // gives "Heat (1995)".
            if (Year >= 1900)
                sb.AppendFormat(" ({0})", Year);

            // Added only when both parts are set, padded to two digits: Season 1, Episode 5
            // appends ", S01E05".
            if (Season.HasValue && Episode.HasValue)
                sb.AppendFormat(", S{0:00}E{1:00}", Season.Value, Episode.Value);

            return sb.ToString();
        }
    }

    [DataContract]
    public enum SeenFilterType : byte
    {
        TypeAll = 1,
        TypeMovies = 2,
        TypeTvSeries = 3
    }

    [DataContract]
    public enum SeenFilterPeriod : byte
    {
        RecentlyAdded = 1,
        SeenInLast7Days = 2,
        SeenInLast30Days = 3,
        SeenInLast6Months = 4,
        SeenInLast12Months = 5,
        SeenInAllTime = 6
    }
}
