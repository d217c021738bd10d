/*
 * Supplies the UI's translated strings and language names. A static table maps each
 * SubtitleLanguage to its English and native name, and each instance holds one key-to-text
 * dictionary that GetText and SetText read, falling back to the caller's default text.
 * Translations come either from a caller-given TransDetails array or from a languagePack.json
 * file. The JSON file is read as a stream and mirrored into a single languagePack.cache text file
 * whose header names the language code and application version. GetTranslation tries that cache
 * first and, on a miss, parses the JSON and rewrites the cache. The list of display languages is
 * scanned from the same JSON file once per process, and GetBestDisplayLanguage picks among them by
 * saved setting, current UI culture, that culture's neutral part and finally the default code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using Newtonsoft.Json;
using Daldelia.MyTypes;
using Daldelia.Types;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// Static members hold data shared by all instances: language names, file paths and the
    /// supported-language list. Each instance holds only its own loaded translation.
    /// </summary>
    public class TranslationManager
    {
        #region members

        /// <summary>
        /// Guards the one-time filling of _languageDetails, which every instance shares.
        /// </summary>
        private static readonly object _languageTranslationLocker = new object();
        /// <summary>
        /// Filled once by InitLanguageTranslations and then only read; each entry holds the English
        /// name and the native name.
        /// </summary>
        private static Dictionary<SubtitleLanguage, LanguageResources> _languageDetails;
        /// <summary>
        /// Formatting defaultText through "{0}" returns it unchanged, and a null defaultText
        /// becomes an empty string.
        /// </summary>
        private const string NO_TRANSLATION_FORMAT = "{0}";

        /// <summary>
        /// Current UI text by key, null until a load method runs, and while null GetText returns
        /// every default text. TrySmartLoadTranslation and TryLoadTranslation always leave it
        /// non-null; TryLoadDynamicTranslation leaves it null when given null.
        /// </summary>
        private Dictionary<string, UiTranslation> _translation = null;

        #endregion

        #region constructor

        /// <summary>
        /// Every instance triggers the static table fill; only the first call does the work, and
        /// later calls return at the null check.
        /// </summary>
        public TranslationManager()
        {
            InitLanguageTranslations();
        }
        #endregion

        #region language translations

        /// <summary>
        /// Returns the native name, e.g. "Deutsch" for German. Unknown, or a language absent from
        /// the table, yields the translated "Common_Language_Unknown" text, so the result depends
        /// on the loaded translation.
        /// </summary>
        public string GetText(SubtitleLanguage language)
        {
            if (language == SubtitleLanguage.Unknown || !_languageDetails.ContainsKey(language))
                return GetText("Common_Language_Unknown", "unknown");

            return _languageDetails[language].LocalLanguageName;
        }
        /// <summary>
        /// Same fallback as the native-name overload, but returns the English name stored at
        /// registration, e.g. "German".
        /// </summary>
        public string GetTextEnglish(SubtitleLanguage language)
        {
            if (language == SubtitleLanguage.Unknown || !_languageDetails.ContainsKey(language))
                return GetText("Common_Language_Unknown", "unknown");

            return _languageDetails[language].Language;
        }
        /// <summary>
        /// Display order for subtitle language choices, grouped in blocks. Every entry here is also
        /// registered in InitLanguageTranslations, though in a different order, so GetText finds a
        /// name for each of them.
        /// </summary>
        private static readonly SubtitleLanguage[] _defaultSortedLanguages = new[]
            {
                SubtitleLanguage.English,                
                SubtitleLanguage.Dutch,
                SubtitleLanguage.French,
                SubtitleLanguage.German,
                SubtitleLanguage.Portuguese,
                SubtitleLanguage.PortugueseBrazil,
                SubtitleLanguage.Spanish,
                SubtitleLanguage.SpanishArgentina,

                SubtitleLanguage.Greek,
                SubtitleLanguage.Polish,                
                SubtitleLanguage.Swedish,
                SubtitleLanguage.Finnish,
                SubtitleLanguage.Danish,

                SubtitleLanguage.Italian,
                SubtitleLanguage.Irish,
                SubtitleLanguage.Icelandic,
                SubtitleLanguage.Norwegian,
                SubtitleLanguage.Slovenian,
                SubtitleLanguage.Croatian,
                SubtitleLanguage.BosnianLatin,
                SubtitleLanguage.SerbianLatin,

                SubtitleLanguage.Arabic,
                SubtitleLanguage.Russian,
                SubtitleLanguage.Czech,
                SubtitleLanguage.Slovak,                
                SubtitleLanguage.Chinese,

                SubtitleLanguage.Romanian,
                SubtitleLanguage.Turkish,
                SubtitleLanguage.Hungarian,
                SubtitleLanguage.Hebrew,
                SubtitleLanguage.Estonian,

                SubtitleLanguage.Indonesian,
                SubtitleLanguage.Persian,
                SubtitleLanguage.Bulgarian,
                SubtitleLanguage.Japanese,

                SubtitleLanguage.Albanian,
                SubtitleLanguage.Belarusian,
                SubtitleLanguage.Hindi,                
                SubtitleLanguage.Catalan,
                SubtitleLanguage.Korean,
                
                SubtitleLanguage.Latvian,
                SubtitleLanguage.Lithuanian,
                SubtitleLanguage.Macedonian,
                SubtitleLanguage.Thai,
                SubtitleLanguage.Ukrainian,
                SubtitleLanguage.Vietnamese              
            };
        /// <summary>
        /// Returns the same static array on every call, not a copy.
        /// </summary>
        internal static SubtitleLanguage[] SupportedSubtitleLanguages
        {
            get { return _defaultSortedLanguages; }
        }

        /// <summary>
        /// The null check skips the lock once the table exists; the whole table is built inside the
        /// lock.
        /// </summary>
        private static void InitLanguageTranslations()
        {
            if (_languageDetails != null)
                return;

            lock (_languageTranslationLocker)
            {
                _languageDetails = new Dictionary<SubtitleLanguage, LanguageResources>();

                // Registration order does not affect lookups; display order comes from
                // _defaultSortedLanguages.
                AddLanguageDetails(SubtitleLanguage.English, "English", "English");
                AddLanguageDetails(SubtitleLanguage.Slovenian, "Slovenian", "slovenski");
                AddLanguageDetails(SubtitleLanguage.Dutch, "Dutch", "Nederlands");
                AddLanguageDetails(SubtitleLanguage.French, "French", "français");
                AddLanguageDetails(SubtitleLanguage.German, "German", "Deutsch");

                AddLanguageDetails(SubtitleLanguage.Portuguese, "Portuguese", "Português");
                AddLanguageDetails(SubtitleLanguage.PortugueseBrazil, "Portuguese (Brazil)", "Português (Brasil)");
                AddLanguageDetails(SubtitleLanguage.Spanish, "Spanish", "español");
                AddLanguageDetails(SubtitleLanguage.SpanishArgentina, "Spanish (Argentina)", "Español (Argentina)");

                AddLanguageDetails(SubtitleLanguage.Greek, "Greek", "Ελληνικά");
                AddLanguageDetails(SubtitleLanguage.Polish, "Polish", "polski");                
                AddLanguageDetails(SubtitleLanguage.Swedish, "Swedish", "svenska");
                AddLanguageDetails(SubtitleLanguage.Finnish, "Finnish", "suomi");
                AddLanguageDetails(SubtitleLanguage.Danish, "Danish", "dansk");

                AddLanguageDetails(SubtitleLanguage.Italian, "Italian", "italiano");
                AddLanguageDetails(SubtitleLanguage.Irish, "Irish", "Gaeilge");
                AddLanguageDetails(SubtitleLanguage.Icelandic, "Icelandic", "íslenska");
                AddLanguageDetails(SubtitleLanguage.Norwegian, "Norwegian", "norsk");

                AddLanguageDetails(SubtitleLanguage.Croatian, "Croatian", "hrvatski");                
                AddLanguageDetails(SubtitleLanguage.BosnianLatin, "Bosnian ", "bosanski");
                AddLanguageDetails(SubtitleLanguage.SerbianLatin, "Serbian", "srpski");

                AddLanguageDetails(SubtitleLanguage.Arabic, "Arabic", "العربية\u200F");
                AddLanguageDetails(SubtitleLanguage.Russian, "Russian", "русский");                
                AddLanguageDetails(SubtitleLanguage.Czech, "Czech", "čeština");
                AddLanguageDetails(SubtitleLanguage.Slovak, "Slovak", "slovenčina");
                AddLanguageDetails(SubtitleLanguage.Chinese, "Chinese", "中文");

                AddLanguageDetails(SubtitleLanguage.Romanian, "Romanian", "română");
                AddLanguageDetails(SubtitleLanguage.Turkish, "Turkish", "Türkçe");
                AddLanguageDetails(SubtitleLanguage.Hungarian, "Hungarian", "magyar");
                AddLanguageDetails(SubtitleLanguage.Hebrew, "Hebrew", "עברית\u200F");
                AddLanguageDetails(SubtitleLanguage.Estonian, "Estonian", "eesti");

                AddLanguageDetails(SubtitleLanguage.Indonesian, "Indonesian", "Bahasa Indonesia");
                AddLanguageDetails(SubtitleLanguage.Persian, "Persian", "فارسى\u200F");
                AddLanguageDetails(SubtitleLanguage.Bulgarian, "Bulgarian", "български");
                AddLanguageDetails(SubtitleLanguage.Japanese, "Japanese", "日本語");

                AddLanguageDetails(SubtitleLanguage.Albanian, "Albanian", "shqipe");
                AddLanguageDetails(SubtitleLanguage.Belarusian, "Belarusian", "Беларускі");
                AddLanguageDetails(SubtitleLanguage.Hindi, "Hindi", "हिंदी");                
                AddLanguageDetails(SubtitleLanguage.Catalan, "Catalan", "català");
                AddLanguageDetails(SubtitleLanguage.Korean, "Korean", "한국어");

                AddLanguageDetails(SubtitleLanguage.Latvian, "Latvian", "latviešu");
                AddLanguageDetails(SubtitleLanguage.Lithuanian, "Lithuanian", "lietuvių");
                AddLanguageDetails(SubtitleLanguage.Macedonian, "Macedonian", "македонски јазик");
                AddLanguageDetails(SubtitleLanguage.Thai, "Thai", "ไทย");
                AddLanguageDetails(SubtitleLanguage.Ukrainian, "Ukrainian", "українська");
                AddLanguageDetails(SubtitleLanguage.Vietnamese, "Vietnamese", "Tiếng Việt");
            }
        }
        /// <summary>
        /// Dictionary.Add throws on a repeated language, so each SubtitleLanguage can be registered
        /// only once.
        /// </summary>
        private static void AddLanguageDetails(SubtitleLanguage lang, string language, string languageNative)
        {
            _languageDetails.Add(lang, new LanguageResources
            {
                Language = language,
                LocalLanguageName = languageNative,
            });
        }
        #endregion

        #region lang

        /// <summary>
        /// Cuts a culture name at its first hyphen, e.g. "pt-BR" gives "pt". A code without a
        /// hyphen comes back unchanged, and null stays null.
        /// </summary>
        private static string GetGeneralLanguage(string languageCode)
        {
            if (languageCode == null)
                return null;

            var ci = languageCode.IndexOf('-');
            if (ci < 0)
                return languageCode;

            languageCode = languageCode.Substring(0, ci);

            return languageCode;
        }
        /// <summary>
        /// Finds the first entry whose Code matches case-insensitively, so "PT-br" finds "pt-BR". A
        /// null, empty or blank code returns null without scanning.
        /// </summary>
        private static LanguageDetails GetLanguageByCode(IEnumerable<LanguageDetails> availableLanguages, string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return null;

            return availableLanguages.FirstOrDefault(language => string.Compare(language.Code, languageCode, StringComparison.InvariantCultureIgnoreCase) == 0);
        }
        /// <summary>
        /// Routes by length. Two characters are loaded as a two-letter code and longer strings as a
        /// culture name, so "pt-BR" loads only that code with no "pt" fallback; blank or
        /// one-character codes load nothing.
        /// </summary>
        public void TrySmartLoadTranslation(string languageCode)
        {
            // Clearing first means a skipped or failed load never leaves the previous language's
            // text in place.
            _translation = null;

            if (!string.IsNullOrWhiteSpace(languageCode))
            {
                if (languageCode.Length == 2)
                    TryLoadTranslation(null, languageCode);
                else if (languageCode.Length > 2)
                    TryLoadTranslation(languageCode, null);
            }

            // Guarantees an empty, non-null dictionary after a blank or one-character code, so
            // GetText serves the default texts.
            if(_translation == null)
                _translation = new Dictionary<string, UiTranslation>();
        }

        /// <summary>
        /// Selects the item whose Code matches GetBestDisplayLanguage case-insensitively. If
        /// ItemsSource is not a LanguageDetails array, the default language is matched instead;
        /// with no match at all, the current selection is left as it was.
        /// </summary>
        public static void SelectDefaultLanguage(ComboBox combobox)
        {
            // Check if we have a perfect match for known user language or use the current culture language                
            var bestDisplayLanguage = GetBestDisplayLanguage(combobox.ItemsSource as LanguageDetails[]);
            for (int i = 0; i < combobox.Items.Count; i++)
            {
                var lang = combobox.Items[i] as LanguageDetails;

                if (lang != null && string.Compare(lang.Code, bestDisplayLanguage.Code, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    combobox.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Tries, in order, the saved AppLanguage, the current UI culture name, that culture's part
        /// before the hyphen, and DEFAULT_LANGUAGE_CODE. For example, with no saved language, UI
        /// culture "de-AT" and only "de" available, the second lookup fails and the third finds
        /// "de".
        /// </summary>
        internal static LanguageDetails GetBestDisplayLanguage(LanguageDetails[] availableLanguages)
        {
            var selectedLangCode = SettingsProvider.Properties.AppLanguage;
            // A null list short-circuits before any lookup, and the setting read above then goes
            // unused.
            if (availableLanguages == null)
                return LanguageDetails.CreateDefault();

            // Check if the user has previously specified a specific language
            var lang = GetLanguageByCode(availableLanguages, selectedLangCode);

            // Check if we have a perfect match for known user language or use the current culture language
            if (lang == null)
            {
                // Because of this reassignment, the neutral-language step below works from the UI
                // culture, not from the saved setting.
                selectedLangCode = Thread.CurrentThread.CurrentUICulture.Name;
                lang = GetLanguageByCode(availableLanguages, selectedLangCode);
            }
            if (lang == null)
            {
                var genLng = GetGeneralLanguage(selectedLangCode);
                lang = GetLanguageByCode(availableLanguages, genLng);
            }
            if (lang == null)
            {
                // If even the default code is missing from the list, a freshly created default
                // entry is returned, so the result is never null.
                lang = GetLanguageByCode(availableLanguages, LanguageDetails.DEFAULT_LANGUAGE_CODE);

                if (lang == null)
                    return LanguageDetails.CreateDefault();
            }

            return lang;
        }

        #endregion

        #region load/get translation

        /// <summary>
        /// Builds the dictionary from caller-supplied entries rather than files and leaves the
        /// cache alone. A blank Translation falls back to TranslationEn, and a repeated Key keeps
        /// the later entry.
        /// </summary>
        public void TryLoadDynamicTranslation(TransDetails[] translation)
        {
            _translation = null;
            // With null input _translation stays null, so GetText returns every default text.
            if (translation == null)
                return;

            _translation = new Dictionary<string, UiTranslation>();
            foreach (var trans in translation)
            {
                if (_translation.ContainsKey(trans.Key))
                    _translation[trans.Key] = new UiTranslation(trans.Key, string.IsNullOrWhiteSpace(trans.Translation) ? trans.TranslationEn : trans.Translation);
                else
                    _translation.Add(trans.Key, new UiTranslation(trans.Key, string.IsNullOrWhiteSpace(trans.Translation) ? trans.TranslationEn : trans.Translation));
            }
        }
        /// <summary>
        /// Primary texts come from cultureName and secondary texts from the two-letter code, and
        /// Merge keeps the primary text for keys found in both. Any exception leaves an empty
        /// dictionary, so lookups fall back to default texts instead of failing.
        /// </summary>
        public void TryLoadTranslation(string cultureName, string twoLetterISOLanguageName)
        {
            try
            {
                var transPrimary = GetTranslation(cultureName);
                var transSecondary = GetTranslation(twoLetterISOLanguageName);

                _translation = Merge(transPrimary, transSecondary);
            }
            catch
            {
                _translation = new Dictionary<string, UiTranslation>();
            }
        }
        /// <summary>
        /// Null inputs count as empty. Primary entries go in first, and secondary entries only fill
        /// missing keys: primary {A,B} and secondary {B,C} give A and B from primary plus C from
        /// secondary.
        /// </summary>
        private static Dictionary<string, UiTranslation> Merge(Dictionary<string, UiTranslation> transPrimary, Dictionary<string, UiTranslation> transSecondary)
        {
            if (transPrimary == null)
                transPrimary = new Dictionary<string, UiTranslation>();

            if (transSecondary == null)
                transSecondary = new Dictionary<string, UiTranslation>();

            var result = new Dictionary<string, UiTranslation>();
            foreach (var trans in transPrimary)
                if (!result.ContainsKey(trans.Key))
                    result.Add(trans.Key, trans.Value);

            foreach (var trans in transSecondary)
                if (!result.ContainsKey(trans.Key))
                    result.Add(trans.Key, trans.Value);

            return result;
        }
        /// <summary>
        /// First line of the cache file. GetTranslationFromCache requires an exact match with the
        /// requested code and the current Globals.Version, so a version change or a different
        /// language invalidates the cache.
        /// </summary>
        private const string CACHE_HEADER_TEMPLATE = "#Code={0};Version={1}";
        /// <summary>
        /// Starts every entry line and is followed by "key:text". Lines without it continue the
        /// previous entry's text, which is how multi-line texts survive the line-based format.
        /// </summary>
        private const string CACHE_NEW_ENTRY_SEPARATOR = "###ENTRY###, ";
        private static string _languagePackPath;
        private static string _languagePackCachePath;

        /// <summary>
        /// Resolved lazily once per process: the application folder when portable, otherwise the
        /// local data "App" folder, followed by Translations\languagePack.json.
        /// </summary>
        private static string LanguagePackPath
        {
            get
            {
                if (_languagePackPath == null)
                {
                    var path = Globals.IsPortable ? Globals.ApplicationPath : Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    path = Path.Combine(path, "Translations", "languagePack.json");

                    _languagePackPath = path;
                }

                return _languagePackPath;
            }
        }
        /// <summary>
        /// Always under the local data "App" folder, even in portable mode. All languages share
        /// this one file, so only one language is cached at a time.
        /// </summary>
        private static string LanguagePackCachePath
        {
            get
            {
                if (_languagePackCachePath == null)                
                    _languagePackCachePath = Path.Combine(Globals.GetLocalDaldeliaDataAbsolutePath("App"), "Translations", "languagePack.cache");

                return _languagePackCachePath;
            }
        }

        #region supported languages

        /// <summary>
        /// Built on first access and reused afterwards, so later changes to the language pack are
        /// not picked up by SupportedLanguages.
        /// </summary>
        private static LanguageDetails[] _supportedLanguages;
        /// <summary>
        /// Keeps only codes whose LanguageDetails reports IsSupported, adds the default entry when
        /// no supported "en" was found, and sorts by English name ignoring case. Any exception
        /// leaves a single English entry.
        /// </summary>
        public static LanguageDetails[] SupportedLanguages
        {
            get
            {
                if (_supportedLanguages == null)
                {
                    try
                    {
                        var allLanguages = GetLocalLanguageCodes();
                        var supportedLanguages = new List<LanguageDetails>();
                        bool foundEnglish = false;

                        foreach (var detail in allLanguages)
                        {
                            var newDetail = new LanguageDetails(detail.Code, detail.NativeName, detail.EnglishName);

                            if (newDetail.IsSupported)
                            {
                                // Ordinal match on exactly "en", so "EN" or "en-US" does not count
                                // and the default entry is still added.
                                if (string.CompareOrdinal(detail.Code, "en") == 0)
                                    foundEnglish = true;

                                supportedLanguages.Add(newDetail);
                            }
                        }

                        if (!foundEnglish)                        
                            supportedLanguages.Add(LanguageDetails.CreateDefault());                        

                        // The sort uses current-culture comparison, so the resulting order can
                        // vary with the UI culture.
                        supportedLanguages.Sort((lang1, lang2) => string.Compare(lang1.EnglishName, lang2.EnglishName, StringComparison.CurrentCultureIgnoreCase));

                        _supportedLanguages = supportedLanguages.ToArray();
                    }
                    catch
                    {
                        _supportedLanguages = new[] { new LanguageDetails("en", "English", "English") };
                    }
                }

                return _supportedLanguages;
            }
        }
        /// <summary>
        /// Tries the line scan first and parses the full JSON only when the scan finds nothing. A
        /// missing file or a parse failure yields an empty array, which SupportedLanguages turns
        /// into English only.
        /// </summary>
        private static LanguageDetails[] GetLocalLanguageCodes()
        {
            if (File.Exists(LanguagePackPath) == false)
                return new LanguageDetails[0];

            var input = TryGetLocalLanguageCodesFast(LanguagePackPath);
            if (input != null && input.Length > 0)
                return input;

            try
            {
                return GetLocalLanguageCodesFromJson(LanguagePackPath);
            }
            catch
            {
                return new LanguageDetails[0];
            }
        }
        /// <summary>
        /// Looks for the "LanguagesHeader" property and reads each {"Details":[...]} triple after
        /// it on that same line, without running the full parser. Fields are taken as code, English
        /// name, native name, so ["de","German","Deutsch"] gives Code "de", EnglishName "German",
        /// NativeName "Deutsch". Entries without exactly three parts are skipped, and a missing
        /// closing bracket makes Substring throw, which returns an empty array.
        /// </summary>
        private static LanguageDetails[] TryGetLocalLanguageCodesFast(string path)
        {
            try
            {
                var supportedLanguages = new List<LanguageDetails>();
                using (var sr = new StreamReader(path, Encoding.UTF8))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (line == null)
                            break;

                        var pos = line.IndexOf("\"LanguagesHeader\":", StringComparison.Ordinal);
                        if (pos >= 0)
                        {
                            line = line.Substring(pos + "\"LanguagesHeader\":".Length);

                            pos = 0;
                            while (true)
                            {
                                pos = line.IndexOf("{\"Details\":[\"", pos, StringComparison.Ordinal);
                                if (pos < 0)
                                    break;

                                pos += "{\"Details\":[\"".Length;
                                var end = line.IndexOf("\"]}", pos, StringComparison.Ordinal);

                                var parts = line.Substring(pos, end - pos).Split(new[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);
                                if (parts != null && parts.Length == 3)
                                    supportedLanguages.Add(new LanguageDetails(parts[0], parts[2], parts[1]));

                                // The next search resumes after this entry's closing bracket.
                                pos = end;
                            }
                        }
                    }
                }

                return supportedLanguages.ToArray();
            }
            catch
            {
                return new LanguageDetails[0];
            }
        }
        /// <summary>
        /// Walks every token while remembering the last property name. Code and EnglishName values
        /// are held until a NativeName arrives, which emits an entry if all three are non-blank and
        /// then clears them. So NativeName must follow Code and EnglishName in each object, and any
        /// "Code" property anywhere in the file overwrites the held code.
        /// </summary>
        private static LanguageDetails[] GetLocalLanguageCodesFromJson(string path)
        {
            var supportedLanguages = new List<LanguageDetails>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            using (var jr = new JsonTextReader(sr))
            {
                string lastPropertyName = null;
                string languageCode = null;
                string englishName = null;
                string nativeName = null;

                while (jr.Read())
                {
                    var value = jr.Value;
                    // Object boundaries and valueless tokens such as array starts carry no data
                    // for this scan.
                    if (jr.TokenType == JsonToken.StartObject ||
                        jr.TokenType == JsonToken.EndObject ||
                        value == null)
                        continue;
                    if (jr.TokenType == JsonToken.PropertyName)
                        lastPropertyName = value as string;
                    else if (lastPropertyName == "Code")
                        languageCode = value as string;
                    else if (lastPropertyName == "EnglishName")
                        englishName = value as string;
                    else if (lastPropertyName == "NativeName")
                    {
                        nativeName = value as string;

                        if (!string.IsNullOrWhiteSpace(languageCode) &&
                            !string.IsNullOrWhiteSpace(nativeName) &&
                            !string.IsNullOrWhiteSpace(englishName))
                        {
                            supportedLanguages.Add(new LanguageDetails(languageCode, nativeName, englishName));
                        }

                        languageCode = null;
                        nativeName = null;
                        englishName = null;
                    }
                }
            }

            return supportedLanguages.ToArray();
        }
        #endregion        

        /// <summary>
        /// Returns null for a blank code, a missing or empty file, a header naming another code or
        /// version, or fewer than 30 parsed entries, and each null sends GetTranslation to the
        /// JSON. An entry's key runs from the separator to the first ':', and its text is the rest
        /// of that line plus any continuation lines joined with Environment.NewLine.
        /// </summary>
        private static Dictionary<string, UiTranslation> GetTranslationFromCache(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode) || File.Exists(LanguagePackCachePath) == false)
                return null;

            using (var sr = new StreamReader(LanguagePackCachePath, Encoding.UTF8))
            {
                var line = sr.ReadLine();
                if (line == null)
                    return null;

                var expectedHeader = string.Format(CACHE_HEADER_TEMPLATE, languageCode, Globals.Version);
                if (line != expectedHeader)
                    return null;

                var result = new Dictionary<string, UiTranslation>();
                string lastKey = null;
                var lastTextAppend = new StringBuilder();

                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();
                    if (line == null)
                        break;

                    // Text before the first entry line is gathered here too, but it is cleared
                    // when the first separator line arrives.
                    if (!line.StartsWith(CACHE_NEW_ENTRY_SEPARATOR))
                    {
                        lastTextAppend.AppendLine();
                        lastTextAppend.Append(line);
                        continue;
                    }

                    // Flushes the previous entry; an entry with empty text or a blank key is
                    // dropped.
                    if (!string.IsNullOrWhiteSpace(lastKey) && lastTextAppend.Length > 0)
                    {
                        if (result.ContainsKey(lastKey))
                            result[lastKey].Text = lastTextAppend.ToString();
                        else
                            result.Add(lastKey, new UiTranslation(lastKey, lastTextAppend.ToString()));
                    }
                    lastTextAppend.Clear();

                    // Searching from just after the separator finds the colon that ends the key,
                    // so keys cannot contain ':' while texts can. A line with no colon gives -1,
                    // and Substring then throws, which GetTranslation treats as a cache miss.
                    var pos = line.IndexOf(':', CACHE_NEW_ENTRY_SEPARATOR.Length);

                    lastKey = line.Substring(CACHE_NEW_ENTRY_SEPARATOR.Length, pos - CACHE_NEW_ENTRY_SEPARATOR.Length).Trim();
                    // A blank key stays in lastKey, so its text and continuation lines are
                    // discarded at the next flush.
                    if (string.IsNullOrWhiteSpace(lastKey))
                        continue;

                    var data = line.Substring(pos + 1);
                    lastTextAppend.Append(data);
                }

                // The last entry has no separator line after it, so it is flushed here.
                if (!string.IsNullOrWhiteSpace(lastKey) && lastTextAppend.Length > 0)
                {
                    if (result.ContainsKey(lastKey))
                        result[lastKey].Text = lastTextAppend.ToString();
                    else
                        result.Add(lastKey, new UiTranslation(lastKey, lastTextAppend.ToString()));
                }

                // Fewer than 30 entries counts as unusable and falls back to the JSON. A small or
                // empty translation set is therefore re-read from the JSON on every load.
                if (result.Count < 30)
                    return null;

                return result;
            }
        }
        /// <summary>
        /// Overwrites the single cache file with the header and one "separator key:text" line per
        /// entry, skipping null values. A multi-line text spills onto extra lines, which the reader
        /// rejoins. A blank code writes nothing.
        /// </summary>
        private static void CreateTranslationCache(string languageCode, Dictionary<string, UiTranslation> trans)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return;

            using (var sw = new StreamWriter(LanguagePackCachePath, false, Encoding.UTF8))
            {
                sw.WriteLine(CACHE_HEADER_TEMPLATE, languageCode, Globals.Version);
                if (trans != null)
                    foreach (var kvp in trans)
                    {
                        if (kvp.Value == null)
                            continue;

                        sw.WriteLine("{0}{1}:{2}", CACHE_NEW_ENTRY_SEPARATOR, kvp.Key, kvp.Value.Text);
                    }
            }
        }

        /// <summary>
        /// Streams languagePack.json, using the property name before each object start as the
        /// current key. A "Code" value, compared case-insensitively, decides whether the following
        /// entries belong to the requested language until the next "Code". Each "text" value inside
        /// a keyed object is stored under that key, and a repeated key keeps the last text. Returns
        /// an empty dictionary, not null, for a blank code or a missing file.
        /// </summary>
        private static Dictionary<string, UiTranslation> GetTranslationFromJson(string languageCode)
        {
            var dic = new Dictionary<string, UiTranslation>();
            if (string.IsNullOrWhiteSpace(languageCode) || File.Exists(LanguagePackPath) == false) 
                return dic;

            using (var fs = new FileStream(LanguagePackPath, FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            using (var jr = new JsonTextReader(sr))
            {
                string lastPropertyName = null;
                string key = null;
                bool isLanguageCultureBlock = false;

                while (jr.Read())
                {
                    var value = jr.Value;

                    // A nested object replaces the key and closing any object clears it, so a
                    // "text" must sit directly inside the object opened after its key.
                    if (jr.TokenType == JsonToken.StartObject)
                        key = lastPropertyName;
                    else if (jr.TokenType == JsonToken.EndObject)
                        key = null;
                    else if (value != null)
                    {
                        if (jr.TokenType == JsonToken.PropertyName)
                            lastPropertyName = value as string;
                        else if (lastPropertyName == "Code")
                            isLanguageCultureBlock = string.Compare(value as string, languageCode, StringComparison.InvariantCultureIgnoreCase) == 0;
                        else if (isLanguageCultureBlock && !string.IsNullOrWhiteSpace(key) && lastPropertyName == "text")
                        {
                            var text = value as string;
                            if (text != null)
                                text = Regex.Replace(text, @"(?<!\r)\n", Environment.NewLine, RegexOptions.Singleline);

                            if (dic.ContainsKey(key))
                                dic[key].Text = text;
                            else
                            {
                                var uitrans = new UiTranslation(key, text);
                                dic.Add(key, uitrans);
                            }

                            // Clearing the property name means only the first value after a "text"
                            // property is recorded for this key.
                            lastPropertyName = null;
                        }
                    }
                }
            }

            return dic;
        }
        /// <summary>
        /// A cache hit with entries is returned as is, without rewriting. Otherwise the JSON is
        /// parsed, with an exception giving an empty dictionary, and the finally block rewrites the
        /// cache with that result while ignoring write errors. The method never returns null.
        /// </summary>
        private static Dictionary<string, UiTranslation> GetTranslation(string languageCode)
        {
            Dictionary<string, UiTranslation> res;
            try
            {
                res = GetTranslationFromCache(languageCode);
            }
            catch
            {
                res = null;
            }

            if (res != null && res.Count > 0)
                return res;

            try
            {
                res = GetTranslationFromJson(languageCode);
            }
            catch
            {
                res = new Dictionary<string, UiTranslation>();
            }
            finally
            {
                // rewrite the cache file for this language
                try
                {
                    CreateTranslationCache(languageCode, res);
                }
                catch
                {
                }
            }

            return res;
        }
        #endregion                
        #region get text

        /// <summary>
        /// Returns the loaded text for the key, otherwise defaultText passed through
        /// NO_TRANSLATION_FORMAT. A key loaded with null text returns null rather than the default.
        /// </summary>
        public string GetText(string key, string defaultText)
        {
            if (_translation == null)
                return string.Format(NO_TRANSLATION_FORMAT, defaultText);

            if (_translation.ContainsKey(key))
                return _translation[key].Text;

            return string.Format(NO_TRANSLATION_FORMAT, defaultText);
        }
        /// <summary>
        /// Sorts with the default culture-aware string comparison, unlike the ordinal order in
        /// GetAllTranslations, so the two orders can differ. Returns an empty array when nothing is
        /// loaded.
        /// </summary>
        public string[] GetAllSortedKeys()
        {
            var res = new List<string>();
            if (_translation != null)
            {
                res.AddRange(_translation.Select(kvp => kvp.Key));
                
                res.Sort();
            }

            return res.ToArray();
        }
        /// <summary>
        /// Returns the stored UiTranslation objects in ordinal key order, or an empty list when
        /// nothing is loaded.
        /// </summary>
        public List<UiTranslation> GetAllTranslations()
        {
            var res = new List<UiTranslation>();
            if (_translation != null)
            {
                res.AddRange(_translation.Select(kvp => kvp.Value));

                res.Sort((trans1, trans2) => string.CompareOrdinal(trans1.Key, trans2.Key));
            }

            return res;
        }
        /// <summary>
        /// Uses the search-results key, so it returns whatever text that key has in the loaded
        /// language.
        /// </summary>
        public string GetTextNoReleaseInfo()
        {
            return GetText("TabSearch_SearchResults_SubtitleFlag_NoReleaseInfo", "(no release info)");
        }
        /// <summary>
        /// The element's Name is the translation key, so renaming an element in markup changes
        /// which text it gets.
        /// </summary>
        public void SetText(TextBlock el, string defaultText)
        {
            el.Text = GetText(el.Name, defaultText);
        }
        /// <summary>
        /// Works like the TextBlock overload, but sets Content.
        /// </summary>
        public void SetText(Label el, string defaultText)
        {
            el.Content = GetText(el.Name, defaultText);
        }
        #endregion
    }
}
