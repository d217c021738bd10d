/*
 * Search criteria passed to providers as an array of SearchFilter objects, each subclass carrying
 * one value. BaseSubtitleProvider picks them out by exact type, turns the first of a type into
 * query text through ToString, and compares language, year, season, episode and disc values with a
 * found subtitle. Year, discs, season and episode override ToString to give their number in
 * decimal, so a year of 2005 gives "2005"; the language and max-results filters do not override
 * it. The constructor fixes each value, except SubtitleFilterMaxResults.Value, which has a public
 * setter.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public abstract class SearchFilter
    {
        /// <summary>
        /// The filter's value as query text; a filter that gives no text overrides it.
        /// </summary>
        public virtual string ToString(string format)
        {
            // The format is ignored here, and none of the filters below overrides this overload.
            return ToString();
        }
    }
    public class SearchFilterLanguage : SearchFilter
    {
        public SearchFilterLanguage(Language language)
        {
            Language = language;
        }

        public Language Language
        {
            get;
            private set;
        }
    }

    public class SearchFilterYear : SearchFilter
    {
        public SearchFilterYear(int year)
        {
            Year = year;
        }

        public int Year
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return string.Format("{0}", Year);
        }
    }

    public class SearchFilterDiscs : SearchFilter
    {
        public SearchFilterDiscs(int discs)
        {
            Value = discs;
        }

        public int Value
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return string.Format("{0}", Value);
        }
    }

    public class SearchFilterSeason : SearchFilter
    {
        public SearchFilterSeason(short season)
        {
            Value = season;
        }

        public short Value
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return string.Format("{0}", Value);
        }
    }

    public class SearchFilterEpisode : SearchFilter
    {
        public SearchFilterEpisode(int episode)
        {
            Value = episode;
        }

        public int Value
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return string.Format("{0}", Value);
        }
    }

    public class SubtitleFilterMaxResults : SearchFilter
    {
        public SubtitleFilterMaxResults(int value)
        {
            Value = value;
        }

        public int Value
        {
            get;
            set;
        }
    }
}
