/*
 * Shared helpers for subtitle providers. They read search filters, decide whether a found subtitle
 * passes them, clean titles and HTML for queries, map languages to provider ids, and build the
 * standard home-page and donation actions. Filters arrive as a SearchFilter array. The static
 * helpers pick filters out of it by exact runtime type, and DoesMatchFilter checks a subtitle
 * against all of them. A derived provider fills LanguageMapper with its own id for each language
 * before converting ids, and reads UserAgent, which takes its name and version from the provider's
 * ISubtitleProvider members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace Daldelia.Plugins.SubtitleProvider
{
    public abstract class BaseSubtitleProvider
    {
        private LanguageMapperUtility m_LanguageMapper;

        /// <summary>
        /// Created on first read and kept for the life of the provider, so mappings added once stay
        /// for later calls; virtual so a derived provider can return a mapper of its own.
        /// </summary>
        protected virtual LanguageMapperUtility LanguageMapper
        {
            get
            {
                if (m_LanguageMapper == null)
                {
                    m_LanguageMapper = new LanguageMapperUtility();
                }

                return m_LanguageMapper;
            }
        }

        /// <summary>
        /// True once count has reached the Value of any SubtitleFilterMaxResults in the array, so
        /// with several limits the smallest decides: a limit of 10 gives false for count 9 and true
        /// for 10. A null array, or one with no such filter, never stops the caller.
        /// </summary>
        protected static bool MaxResultsReached(SearchFilter[] filter, int count)
        {
            if (filter == null)
            {
                return false;
            }

            foreach (SearchFilter f in filter)
            {
                SubtitleFilterMaxResults maxResults = f as SubtitleFilterMaxResults;
                if (maxResults != null)
                {
                    if (count >= maxResults.Value)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Filters whose runtime type is exactly t, in array order; a subclass of t does not match.
        /// A null array gives an empty array rather than null, so callers can test Length directly.
        /// </summary>
        protected static SearchFilter[] GetFilter(SearchFilter[] filter, Type t)
        {
            if (filter == null)
            {
                return new SearchFilter[0];
            }

            List<SearchFilter> found = new List<SearchFilter>();

            foreach (SearchFilter f in filter)
            {
                if (f.GetType() == t)
                {
                    found.Add(f);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Text of the first filter of type t, or the empty string when there is none; later
        /// filters of that type are ignored. A SearchFilterYear of 2005 gives "2005".
        /// </summary>
        protected static string GetFilterScalar(SearchFilter[] filter, Type t)
        {
            SearchFilter[] result = GetFilter(filter, t);
            if (result.Length > 0)
            {
                return result[0].ToString();
            }

            return string.Empty;
        }

        protected static string GetFilterScalar(SearchFilter[] filter, Type t, string format)
        {
            SearchFilter[] result = GetFilter(filter, t);
            if (result.Length > 0)
            {
                return result[0].ToString(format);
            }

            return string.Empty;
        }

        /// <summary>
        /// The wait the SubtitleMaxWait filter asks for, in milliseconds; null when there is none.
        /// </summary>
        protected static int? GetTimeout(SearchFilter[] filter)
        {
            SearchFilter[] result = GetFilter(filter, typeof(SubtitleMaxWait));
            if (result.Length > 0)
            {
                return ((SubtitleMaxWait)result[0]).Miliseconds;
            }

            return null;
        }

        /// <summary>
        /// A title as query text: apostrophes are dropped, other punctuation becomes a space, and
        /// runs of spaces become one. "Grey's Anatomy: Part II" gives "Greys Anatomy Part II".
        /// </summary>
        protected static string NormalizeTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return string.Empty;
            }

            title = Regex.Replace(title, @"['`]", string.Empty);
            // \W matches each non-word character, and the underscore is added because \w includes
            // it; each run becomes one space and Trim removes spaces left at the ends, so
            // "_Alien_" gives "Alien".
            return Regex.Replace(title, @"[\W_]+", " ").Trim();
        }

        /// <summary>
        /// The text of an HTML fragment: tags are removed and entities decoded.
        /// </summary>
        protected static string CleanHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            // Tags are stripped before decoding, so an encoded "&lt;b&gt;" survives as the text
            // "<b>" rather than being removed as a tag.
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty)).Trim();
        }

        /// <summary>
        /// The built-in providers ship no logo.
        /// </summary>
        public Image Logo
        {
            get { return null; }
        }

        /// <summary>
        /// A one-to-one map between Language values and a provider's own language ids, held in two
        /// dictionaries that Map and Clear update together so lookups work in both directions.
        /// </summary>
        protected class LanguageMapperUtility
        {
            readonly Dictionary<Language, string> m_LanguageToId = new Dictionary<Language, string>();
            readonly Dictionary<string, Language> m_IdToLanguage = new Dictionary<string, Language>();

            /// <summary>
            /// Mapping the same pair again is allowed and changes nothing. Throws for
            /// Language.Unknown, for a null or empty id, or when either side is already paired with
            /// something else, so no key ever gets a second partner.
            /// </summary>
            public void Map(Language language, string id)
            {

                if (language == Language.Unknown)
                {
                    throw new Exception("Can not map unknown language.");
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new Exception("Nothing to map.");
                }

                if (m_LanguageToId.ContainsKey(language))
                {
                    if (m_LanguageToId[language] != id)
                    {
                        throw new Exception(string.Format("Language {0} is already mapped to {1}.", Enum.GetName(typeof(Language), language), id));
                    }
                }

                if (m_IdToLanguage.ContainsKey(id))
                {
                    if (m_IdToLanguage[id] != language)
                    {
                        throw new Exception(string.Format("Language id {0} is already mapped to {1}.", id, Enum.GetName(typeof(Language), language)));
                    }
                }
                
                // Both writes happen only after every check has passed, so a call that throws
                // leaves both maps unchanged.
                m_LanguageToId[language] = id;
                m_IdToLanguage[id] = language;
            }

            /// <summary>
            /// Throws when the id is not mapped, so callers that may meet unknown ids test IsMapped
            /// first; a null id makes the dictionary throw ArgumentNullException.
            /// </summary>
            public Language GetLanguage(string languageId)
            {
                if (m_IdToLanguage.ContainsKey(languageId))
                {
                    return m_IdToLanguage[languageId];
                }

                throw new Exception(string.Format("Language id {0} is not mapped.", languageId));
            }

            public string GetLanguageId(Language language)
            {
                if (m_LanguageToId.ContainsKey(language))
                {
                    return m_LanguageToId[language];
                }

                throw new Exception(string.Format("Language {0} is not mapped.", Enum.GetName(typeof(Language), language)));
            }

            public bool IsMapped(Language language)
            {
                return m_LanguageToId.ContainsKey(language);
            }

            public bool IsMapped(string languageId)
            {
                return m_IdToLanguage.ContainsKey(languageId);
            }

            public void Clear()
            {
                m_LanguageToId.Clear();
                m_IdToLanguage.Clear();
            }
        }

        /// <summary>
        /// Label for the home-page action, chosen by the LCID of the current thread's UI culture,
        /// with English for any culture not listed.
        /// </summary>
        private static string TranslateHomePage(string url)
        {
            string format;
            switch (Thread.CurrentThread.CurrentUICulture.LCID)
            {
                case 1060: // Slovenian
                    format = "Obišči domačo stran";
                    break;
                case 2074: // Serbian (Latin)
                    format = "Posjeti web stranicu";
                    break;
                case 3098: // Serbian (Cyrillic)
                    format = "Посјети wеб страницу";
                    break;
                default:
                    format = "Visit home page";
                    break;
            }

            return string.Format(format, url);
        }

        /// <summary>
        /// Donation label for what: "Foo" gives "Foo donation" in English, or the Slovenian form
        /// when the UI culture's LCID is 1060.
        /// </summary>
        private static string TranslateDonation(string what)
        {
            string format;
            switch (Thread.CurrentThread.CurrentUICulture.LCID)
            {
                case 1060: // Slovenian
                    format = "{0} donacija";
                    break;
                default:
                    format = "{0} donation";
                    break;
            }

            return string.Format(format, what);
        }

        /// <summary>
        /// The URL travels in Tag for the browser action to open; no icon is set, unlike
        /// GetVisitHomePage.
        /// </summary>
        protected static SubtitleAction GetDonation(string what, string url)
        {
            SubtitleAction donation = new SubtitleAction();
            donation.Id = "Donation";
            donation.Text = TranslateDonation(what); 
            donation.Tag = url;
            donation.Action = SubtitleAction.ActionType.OpenUrlInBrowser;
            return donation;
        }

        protected static SubtitleAction GetVisitHomePage(string url)
        {
            SubtitleAction visitHomePage = new SubtitleAction();
            visitHomePage.Id = "VisitHomePage";
            visitHomePage.Text = TranslateHomePage(url);
            visitHomePage.Tag = url;
            visitHomePage.Action = SubtitleAction.ActionType.OpenUrlInBrowser;
            visitHomePage.Icon = Daldelia.Plugins.SubtitleProvider.Resources.IconHomePage;
            return visitHomePage;
        }

        /// <summary>
        /// Filters of one kind are alternatives, and different kinds must all hold. A subtitle
        /// passes a kind if it equals any filter of that kind, and kinds absent from the array are
        /// not checked. With Language A, Language B and Year 2005, a subtitle in B from 2005 passes
        /// and one from 2006 fails. A null subtitle fails and a null array passes.
        /// </summary>
        public static bool DoesMatchFilter(SubtitleBasicInfo subtitle, SearchFilter[] filter)
        {
            if (subtitle == null)
            {
                return false;
            }

            if (filter == null)
            {
                return true;
            }

            // Year, season, episode and disc count are read only from SubtitleInfo; for a plain
            // SubtitleBasicInfo this is null, and any filter on those fields then fails.
            SubtitleInfo subtitleInfo = subtitle as SubtitleInfo;

            // language, year, discs, season, episode

            bool filterUsedLang = false;
            bool matchLang = false;
            foreach (SearchFilter f in filter)
            {
                SearchFilterLanguage langFilter = f as SearchFilterLanguage;
                if (langFilter != null)
                {
                    filterUsedLang = true;
                    if (langFilter.Language == subtitle.Language)
                    {
                        matchLang = true;
                        break;
                    }
                }
            }

            if (filterUsedLang && !matchLang)
            {
                return false;
            }

            bool filterUsedYear = false;
            bool matchYear = false;
            foreach (SearchFilter f in filter)
            {
                SearchFilterYear yearFilter = f as SearchFilterYear;
                if (yearFilter != null)
                {
                    filterUsedYear = true;
                    if (subtitleInfo != null && subtitleInfo.Year == yearFilter.Year)
                    {
                        matchYear = true;
                    }
                }
            }

            if (filterUsedYear && !matchYear)
            {
                return false;
            }

            bool filterUsedSeason = false;
            bool matchSeason = false;
            foreach (SearchFilter f in filter)
            {
                SearchFilterSeason seasonFilter = f as SearchFilterSeason;
                if (seasonFilter != null)
                {
                    filterUsedSeason = true;
                    if (subtitleInfo != null && subtitleInfo.Season == seasonFilter.Value)
                    {
                        matchSeason = true;
                    }
                }
            }

            if (filterUsedSeason && !matchSeason)
            {
                return false;
            }

            bool filterUsedEpisode = false;
            bool matchEpisode = false;
            foreach (SearchFilter f in filter)
            {
                SearchFilterEpisode episodeFilter = f as SearchFilterEpisode;
                if (episodeFilter != null)
                {
                    filterUsedEpisode = true;
                    if (subtitleInfo != null && subtitleInfo.Episode == episodeFilter.Value)
                    {
                        matchEpisode = true;
                    }
                }
            }

            if (filterUsedEpisode && !matchEpisode)
            {
                return false;
            }

            bool filterUsedDiscs = false;
            bool matchDiscs = false;
            foreach (SearchFilter f in filter)
            {
                SearchFilterDiscs discsFilter = f as SearchFilterDiscs;
                if (discsFilter != null)
                {
                    filterUsedDiscs = true;
                    if (subtitleInfo != null && subtitleInfo.MediaCount == discsFilter.Value)
                    {
                        matchDiscs = true;
                    }
                }
            }

            if (filterUsedDiscs && !matchDiscs)
            {
                return false;
            }

            return true;
        }

        private string m_UserAgent = null;

        /// <summary>
        /// Built once on first read from the provider's ISubtitleProvider short name and three-part
        /// version, with "NULL" in both places when the provider does not implement that interface;
        /// Version.ToString(3) throws ArgumentException if the version has fewer than three
        /// components.
        /// </summary>
        protected string UserAgent
        {
            get
            {
                if (m_UserAgent == null)
                {
                    ISubtitleProvider ip = this as ISubtitleProvider;
                    m_UserAgent = string.Format(
                        "Daldelia-Plugin/{0} ({1})", 
                        ip != null ? ip.ShortName : "NULL", 
                        ip != null ? ip.Version.ToString(3) : "NULL");
                }

                return m_UserAgent;
            }
        }
    }
}
