/*
 * Maps language codes to SubtitleLanguage values through one static dictionary filled in the
 * static constructor. Lookup by code lowercases its input and falls back to
 * SubtitleLanguage.Unknown. The reverse lookups scan the dictionary for the first code with the
 * wanted value; when none exists, the enum overload throws and the string overload returns null.
 * GetSupportedLanguageCodes exposes the keys as a sorted array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Daldelia.Lib.SubtitlesAPI;

namespace Daldelia.Lib.Language
{
    public class Util
    {
        /// <summary>
        /// Keys must be lowercase because GetLanguageByCode lowercases its input before looking up;
        /// a key with capitals could never be found. If two keys shared a value, the reverse search
        /// would return whichever the dictionary enumerates first.
        /// </summary>
        private static readonly Dictionary<string, SubtitleLanguage> m_mapper;

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so a duplicate entry here would make the type's
        /// initialisation fail and every member unusable.
        /// </summary>
        static Util()
        {
            m_mapper = new Dictionary<string, SubtitleLanguage>();
            m_mapper.Add("sl", SubtitleLanguage.Slovenian);
            m_mapper.Add("hr", SubtitleLanguage.Croatian);
            m_mapper.Add("sr-latn-sp", SubtitleLanguage.SerbianLatin);
            m_mapper.Add("en", SubtitleLanguage.English);
            m_mapper.Add("es", SubtitleLanguage.Spanish);
            m_mapper.Add("fr", SubtitleLanguage.French);
            m_mapper.Add("el", SubtitleLanguage.Greek);
            m_mapper.Add("de", SubtitleLanguage.German);
            m_mapper.Add("ru", SubtitleLanguage.Russian);
            m_mapper.Add("zh-cn", SubtitleLanguage.Chinese);
            m_mapper.Add("pt", SubtitleLanguage.Portuguese);
            m_mapper.Add("nl", SubtitleLanguage.Dutch);
            m_mapper.Add("it", SubtitleLanguage.Italian);
            m_mapper.Add("ro", SubtitleLanguage.Romanian);
            m_mapper.Add("cs", SubtitleLanguage.Czech);
            m_mapper.Add("ar", SubtitleLanguage.Arabic);
            m_mapper.Add("pl", SubtitleLanguage.Polish);
            m_mapper.Add("tr", SubtitleLanguage.Turkish);
            m_mapper.Add("sv", SubtitleLanguage.Swedish);
            m_mapper.Add("fi", SubtitleLanguage.Finnish);
            m_mapper.Add("hu", SubtitleLanguage.Hungarian);
            m_mapper.Add("da", SubtitleLanguage.Danish);
            m_mapper.Add("he", SubtitleLanguage.Hebrew);
            m_mapper.Add("et", SubtitleLanguage.Estonian);
            m_mapper.Add("sk", SubtitleLanguage.Slovak);
            m_mapper.Add("pt-br", SubtitleLanguage.PortugueseBrazil);
            m_mapper.Add("es-ar", SubtitleLanguage.SpanishArgentina);
            m_mapper.Add("id", SubtitleLanguage.Indonesian);
            m_mapper.Add("fa", SubtitleLanguage.Persian);
            m_mapper.Add("bg", SubtitleLanguage.Bulgarian);
            m_mapper.Add("ja", SubtitleLanguage.Japanese);
            m_mapper.Add("sq", SubtitleLanguage.Albanian);
            m_mapper.Add("be", SubtitleLanguage.Belarusian);
            m_mapper.Add("bs-latn-ba", SubtitleLanguage.BosnianLatin);
            m_mapper.Add("hi", SubtitleLanguage.Hindi);
            m_mapper.Add("ga-ie", SubtitleLanguage.Irish);
            m_mapper.Add("is", SubtitleLanguage.Icelandic);
            m_mapper.Add("ca", SubtitleLanguage.Catalan);
            m_mapper.Add("ko", SubtitleLanguage.Korean);
            m_mapper.Add("lv", SubtitleLanguage.Latvian);
            m_mapper.Add("lt", SubtitleLanguage.Lithuanian);
            m_mapper.Add("mk", SubtitleLanguage.Macedonian);
            m_mapper.Add("no", SubtitleLanguage.Norwegian);
            m_mapper.Add("th", SubtitleLanguage.Thai);
            m_mapper.Add("uk", SubtitleLanguage.Ukrainian);
            m_mapper.Add("vi", SubtitleLanguage.Vietnamese);
        }

        public static string[] GetSupportedLanguageCodes()
        {
            List<string> codes = new List<string>();

            foreach (string code in m_mapper.Keys)
            {
                codes.Add(code);
            }

            // Sorted with the default string comparer, so the order does not depend on the
            // insertion order above; "sq" comes before "sr-latn-sp", for example.
            codes.Sort();

            return codes.ToArray();
        }

        public static SubtitleLanguage GetLanguageByCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return SubtitleLanguage.Unknown;
            }

            // Matching ignores case only through lowercasing, so "PT-BR" finds PortugueseBrazil;
            // an unlisted code such as "pt-pt" gives Unknown rather than an exception.
            if (!m_mapper.ContainsKey(code.ToLower()))
            {
                return SubtitleLanguage.Unknown;
            }

            return m_mapper[code.ToLower()];
        }

        /// <summary>
        /// Parses the enum name with Enum.Parse's default case-sensitive matching and delegates; a
        /// null or unparsable name and a language with no code all end in the catch and give null.
        /// </summary>
        public static string GetCodeByLanguage(string language)
        {
            try
            {
                return GetCodeByLanguage((SubtitleLanguage)Enum.Parse(typeof(SubtitleLanguage), language));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Linear scan over all entries; Unknown, and any other value absent from the map, raise an
        /// exception naming the language.
        /// </summary>
        public static string GetCodeByLanguage(SubtitleLanguage language)
        {
            string lang = null;
            foreach (string code in m_mapper.Keys)
            {
                if (m_mapper[code] == language)
                {
                    lang = code;
                    break;
                }
            }

            if (lang == null)
            {
                throw new Exception(string.Format("Language {0} is not supported.", Enum.GetName(typeof(SubtitleLanguage), language)));
            }
            else
            {
                return lang;
            }
        }
    }
}
