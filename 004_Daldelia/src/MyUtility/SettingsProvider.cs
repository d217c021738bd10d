/*
 * Gives the rest of the program typed access to settings kept in two key-value stores reached
 * through ISettingsProvider: a shared store, which LoadCloudSafe fills from a passed payload, and
 * a local store. Properties turns keys into typed values such as enums, language arrays, dates,
 * window data and folder lists, and caches a few of them in static fields. The static constructor
 * calls Clear, which creates both stores and drops the Properties caches. Loading goes through
 * LoadCloudSafe and TryEnsureLocalSettingsLoadedAsync, and saving through the Save methods, most
 * of which run on the thread pool and swallow exceptions. Several values are written to both
 * stores, read from the local store first and copied there from the shared store on first read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Daldelia.MyUtility
{
    internal class SettingsProvider
    {
        /// <summary>
        /// Guards Clear and the start of a local load so the two cannot interleave; Get and Set do
        /// not take this lock.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// The shared store, replaced on every Clear; every Get and Set whose name lacks "Local"
        /// reads or writes here.
        /// </summary>
        private static SettingsCloud _provider;
        /// <summary>
        /// The local store, used by the *Local methods, by the encrypted pair and by SaveLocalSafe.
        /// </summary>
        private static SettingsLocal _providerLocal;
        /// <summary>The load of the local settings in progress, or the last one; see TryEnsureLocalSettingsLoadedAsync.</summary>
        private static System.Threading.Tasks.Task _localLoading;

        // Warning CA1810:InitializeReferenceTypeStaticFieldsInline
        static SettingsProvider()
        {
            // Calling Clear here creates both stores before any static member reads them; without
            // it _provider and _providerLocal would be null and the first Get or Set would throw.
            Clear();
        }

        /// <summary>
        /// The caller picks the store, so one key name can hold separate values in the shared and
        /// local stores, as AppLanguage shows.
        /// </summary>
        private static void Set(ISettingsProvider provider, string key, string value)
        {
            provider.Set(key, value);
        }

        public static void Set(string key, string value)
        {
            Set(_provider, key, value);
        }

        public static void Set(string key, bool value)
        {
            Set(_provider, key, value);
        }

        /// <summary>
        /// The int goes through the private int overload to ISettingsProvider.Set(string, long),
        /// the nearest interface overload, so it is kept as a long; e.g. Set("k", 5) stores 5L, and
        /// a later string or bool Get on "k" returns its default.
        /// </summary>
        public static void Set(string key, int value)
        {
            Set(_provider, key, value);
        }

        public static void SetLocal(string key, string value)
        {
            Set(_providerLocal, key, value);
        }

        /// <summary>
        /// Only the output of Encryption.EncryptPassword reaches the local store, so read the value
        /// back with GetLocalEncrypted, not GetLocal.
        /// </summary>
        public static void SetLocalEncrypted(string key, string value)
        {
            var val = Encryption.EncryptPassword(value);
            Set(_providerLocal, key, val);
        }

        /// <summary>
        /// Get("key") with no second argument binds to this string overload, because the bool
        /// overload has no default; a bool read must pass a bool default, as in
        /// Get("MessagesVisible", true).
        /// </summary>
        public static string Get(string key, string defaultValue = null)
        {
            return _provider.Get(key, defaultValue);
        }

        public static bool Get(string key, bool defaultValue)
        {
            return _provider.Get(key, defaultValue);
        }

        public static string GetLocal(string key, string defaultValue = null)
        {
            return _providerLocal.Get(key, defaultValue);
        }

        public static bool GetLocal(string key, bool defaultValue = false)
        {
            return _providerLocal.Get(key, defaultValue);
        }

        public static void SetLocal(string key, bool value)
        {
            _providerLocal.Set(key, value);
        }

        /// <summary>
        /// The default passes through DecryptPassword too, so the caller gets whatever
        /// DecryptPassword returns for it, and error is whatever DecryptPassword sets.
        /// </summary>
        public static string GetLocalEncrypted(string key, out bool error, string defaultValue = null)
        {
            var val = _providerLocal.Get(key, defaultValue);
            return Encryption.DecryptPassword(val, out error);
        }

        private static void Set(ISettingsProvider provider, string key, bool value)
        {
            provider.Set(key, value);
        }

        private static void Set(ISettingsProvider provider, string key, int value)
        {
            provider.Set(key, value);
        }

        private static string Get(ISettingsProvider provider, string key, string defaultValue = null)
        {
            return provider.Get(key, defaultValue);
        }

        private static long Get(ISettingsProvider provider, string key, long defaultValue = 0)
        {
            return provider.Get(key, defaultValue);
        }

        private static bool Get(ISettingsProvider provider, string key, bool defaultValue = false)
        {
            return provider.Get(key, defaultValue);
        }

        // this is used from external places, for example: 'App.ForceExitIfNoWindow()' at application exit
        public static void Clear()
        {
            lock (_locker)
            {
                // Only the three caches that ResetStatic clears are dropped; _appTheme, _localId
                // and _pluginDir keep their values across Clear.
                Properties.ResetStatic();

                // New store objects replace the old ones, so values set on the old objects are not
                // carried over.
                _provider = new SettingsCloud();
                _providerLocal = new SettingsLocal();
                // Forgets any load in progress, so the next TryEnsureLocalSettingsLoadedAsync
                // starts LoadAsync on the new local store instead of awaiting a task bound to the
                // old object.
                _localLoading = null;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the load ends; Wait wraps a failure in
        /// AggregateException, which the empty catch swallows, so a failed load is invisible to the
        /// caller.
        /// </summary>
        public static void LoadCloudSafe(object jsonSerializedSettings)
        {
            try
            {
                _provider.LoadAsync(jsonSerializedSettings).Wait();
            }
            catch { }
        }

        /// <summary>
        /// Start-up asks from several threads at once (App, the theme, the sign-in): they share the load in progress,
        /// so the file is read and the store written once. A call after it has ended starts LoadAsync again, which
        /// returns at once when the load succeeded and tries again when it failed.
        /// </summary>
        public static async System.Threading.Tasks.Task TryEnsureLocalSettingsLoadedAsync()
        {
            try
            {
                System.Threading.Tasks.Task loading;
                // The lock covers only picking or starting the task; the await comes after it
                // because C# does not allow await inside a lock statement.
                lock (_locker)
                {
                    if (_localLoading == null || _localLoading.IsCompleted)
                        _localLoading = _providerLocal.LoadAsync(null);
                    loading = _localLoading;
                }
                // A failure of the shared task reaches every caller awaiting it and is swallowed
                // by each caller's catch.
                await loading;
            }
            catch { }
        }

        /// <summary>
        /// Being async void, this cannot be awaited by callers and returns at its first await while
        /// both saves still run; each save has its own task and its own catch, so one failing does
        /// not stop the other.
        /// </summary>
        public static async void SaveSafe()
        {
            var task1 = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    _provider.Save(null);
                }
                catch { }
            });
            var task2 = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    _providerLocal.Save(null);
                }
                catch { }
            });
            await System.Threading.Tasks.Task.WhenAll(task1, task2).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns before the writes finish, because SaveSafe cannot be awaited.
        /// </summary>
        public static void Save()
        {
            SaveSafe();
        }

        /// <summary>
        /// Sets SaveReady, blocks on a LoadAsync with no payload, then saves; nothing is caught, so
        /// a failed load surfaces from Wait as an AggregateException and skips the save.
        /// </summary>
        internal static void ResetCloudSettings()
        {
            _provider.SaveReady = true;
            _provider.LoadAsync(null).Wait();
            _provider.Save(null);
        }

        // for uploading settings
        public static void SaveCloudAsync(object context)
        {
            // Starts an unkept task on the default scheduler, so nothing awaits it; context is
            // handed on to Save, and SaveCloudSafe swallows its errors.
            new System.Threading.Tasks.Task(SaveCloudSafe, context).Start();
        }

        //for uploading settings
        public static void SaveCloudSafe(object context)
        {
            try
            {
                _provider.Save(context);
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget like SaveCloudAsync, but for the local store with no context.
        /// </summary>
        public static void SaveLocalAsync()
        {
            new System.Threading.Tasks.Task(SaveLocalSafe).Start();
        }

        public static void SaveLocalSafe()
        {
            try
            {
                _providerLocal.Save(null);
            }
            catch { }
        }

        /// <summary>
        /// The contract both stores meet: three typed Set/Get pairs keyed by string, a blocking
        /// Save and an awaitable LoadAsync, each taking an untyped context that is null everywhere
        /// in this class except LoadCloudSafe and SaveCloudSafe.
        /// </summary>
        internal interface ISettingsProvider
        {
            void Set(string key, string value);

            void Set(string key, bool value);

            void Set(string key, long value);

            string Get(string key, string defaultValue = null);

            long Get(string key, long defaultValue = 0);

            bool Get(string key, bool defaultValue = false);

            void Save(object context);

            System.Threading.Tasks.Task LoadAsync(object context);
        }

        //NOTE: Keep this inside SettingsProvider class so that the private methods can access private members of the outer class
        // ReSharper disable once InconsistentNaming
        public abstract class Properties
        {
            #region Properties which are cached and not pulled from cloud

            /// <summary>
            /// Key in the shared store; the value is kept there as decimal text.
            /// </summary>
            const string PLUGIN_TIMEOUT_KEY = "PluginTimeout-v2";
            /// <summary>
            /// Cache for PluginTimeout; null means the next get reads the store again.
            /// </summary>
            private static int? _pluginTimeout;

            #endregion Properties which are cached and not pulled from cloud

            /// <summary>
            /// Called from Clear under _locker; all three caches hold values built from the shared
            /// store, so they must be rebuilt from the new store objects.
            /// </summary>
            internal static void ResetStatic()
            {
                _pluginTimeout = null;
                _userSubtitleLanguages = null;
                _cachedLanguagePriority = null;
            }

            public static string AppLanguage
            {
                get
                {
                    // A local value wins even when it is an empty string; only a missing or null
                    // local entry falls back to the shared store.
                    var vs = GetLocal("AppLanguage", null);
                    if (vs != null)
                    {
                        return vs;
                    }

                    // The shared value, with blank turned into empty, is copied to the local
                    // store, so later reads stop there; e.g. local missing and shared " " returns
                    // "" and stores "" locally.
                    var v = Get("AppLanguage");
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        v = string.Empty;
                    }
                    SetLocal("AppLanguage", v);
                    return v;
                }
                set
                {
                    SetLocal("AppLanguage", value);
                    Set("AppLanguage", value);
                }
            }

            /// <summary>
            /// This getter has a side effect: when the values differ, the shared value is
            /// overwritten with the local one, so a second read returns false. E.g. local "de" and
            /// shared null compare as "de" against "" and give true, and the shared value becomes
            /// "de". The comparison is ordinal and case-sensitive, so "DE" and "de" differ.
            /// </summary>
            public static bool IsLocalCloudAppLanguageDifferent
            {
                get
                {
                    // do not use AppLanguage property here
                    var valLocal = GetLocal("AppLanguage", null);
                    if (string.IsNullOrWhiteSpace(valLocal))
                    {
                        valLocal = string.Empty;
                    }

                    var valCloud = Get("AppLanguage");
                    if (string.IsNullOrWhiteSpace(valCloud))
                    {
                        valCloud = string.Empty;
                    }

                    var result = !string.Equals(valLocal, valCloud);
                    if (result)
                    {
                        // update cloud settings to local to avoid uploading local settings again
                        Set("AppLanguage", valLocal);
                    }
                    return result;
                }
            }

            /// <summary>
            /// Like the other bool properties in this class, the getter passes its literal default
            /// (true here) to the store's bool Get, and the setter writes a bool, not text.
            /// </summary>
            public static bool MessagesVisible
            {
                get { return Get("MessagesVisible", true); }
                set { Set("MessagesVisible", value); }
            }

            public static string BatchIgnoreFilenames
            {
                get { return Get("BatchIgnoreFilenames"); }
                set { Set("BatchIgnoreFilenames", value); }
            }

            /// <summary>
            /// Stored as the enum's number in text. Enum.TryParse accepts both names and numbers,
            /// and any numeric text that fits the underlying type parses even when no member has
            /// that value, so Default comes back only for text that is neither a number nor a
            /// member name.
            /// </summary>
            public static MyTypes.Preference HearingImpairedPreference
            {
                get
                {
                    MyTypes.Preference val;
                    if (Enum.TryParse(Get("HearingImpairedPreference", "0"), out val))
                    {
                        return val;
                    }

                    return MyTypes.Preference.Default;
                }
                set { Set("HearingImpairedPreference", Convert.ToInt32(value).ToString()); }
            }

            /// <summary>
            /// Three checks each fall back to None: blank text, text that int.TryParse rejects, and
            /// a number that Enum.TryParse rejects. Because the number is formatted again before
            /// Enum.TryParse, a stored member name such as "None" is refused at the int step.
            /// </summary>
            public static MyTypes.PosterDownloadSetting PosterDownload
            {
                get
                {
                    var val = Get("PosterDownload");
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        return MyTypes.PosterDownloadSetting.None;
                    }
                    int intVal;
                    if (!int.TryParse(val, out intVal))
                    {
                        return MyTypes.PosterDownloadSetting.None;
                    }

                    MyTypes.PosterDownloadSetting setting;
                    if (!Enum.TryParse(intVal.ToString(CultureInfo.InvariantCulture), out setting))
                    {
                        return MyTypes.PosterDownloadSetting.None;
                    }
                    return setting;
                }
                set { Set("PosterDownload", Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture)); }
            }

            public static bool GeneralMinimizeToNotificationArea
            {
                get { return Get("GeneralMinimizeToNotificationArea", false); }
                set { Set("GeneralMinimizeToNotificationArea", value); }
            }

            public static bool TrialExpiredMessageShown
            {
                get { return Get("TrialExpiredMessageShown", false); }
                set { Set("TrialExpiredMessageShown", value); }
            }

            public static bool CollapsedAppBar
            {
                get { return Get("CollapsedAppBar", false); }
                set { Set("CollapsedAppBar", value); }
            }

            public static bool UseThirdPartyDatabases
            {
                get { return Get("UseThirdPartyDatabases", true); }
                set { Set("UseThirdPartyDatabases", value); }
            }

            /// <summary>
            /// Plugin task timeout in miliseconds.
            /// </summary>
            public static int PluginTimeout
            {
                get
                {
                    // Parsed once and cached; unparsable, zero or negative text becomes 5000, e.g.
                    // "-1" or "abc" give 5000 and "8000" gives 8000.
                    if (!_pluginTimeout.HasValue)
                    {
                        int val;
                        if (int.TryParse(Get(PLUGIN_TIMEOUT_KEY, 5000.ToString(CultureInfo.InvariantCulture)), out val) && val > 0)
                        {
                            _pluginTimeout = val;
                        }
                        else
                        {
                            _pluginTimeout = 5000;
                        }
                    }
                    return _pluginTimeout.Value;
                }
                set
                {
                    // The setter clears the cache instead of filling it, so the next get reads the
                    // store and checks the value again; setting 0 reads back as 5000.
                    _pluginTimeout = null;
                    Set(PLUGIN_TIMEOUT_KEY, value.ToString(CultureInfo.InvariantCulture));
                }
            }

            public static bool GeneralBlinkStatusBar
            {
                get { return Get("GeneralBlinkStatusBar", true); }
                set { Set("GeneralBlinkStatusBar", value); }
            }

            public static bool GeneralAutoAddSeen
            {
                get { return Get("GeneralAutoAddSeen", false); }
                set { Set("GeneralAutoAddSeen", value); }
            }

            public static bool GeneralBlinkShareButton
            {
                get { return Get("GeneralBlinkShareButton", true); }
                set { Set("GeneralBlinkShareButton", value); }
            }

            public static Types.MySubtitleEncoding SubtitleEncoding
            {
                get
                {
                    Types.MySubtitleEncoding val;
                    // Stored by member name. This Enum.TryParse overload is case-sensitive, so
                    // "ansi" fails to parse and falls to the Ansi fallback below; numeric text
                    // parses.
                    if (Enum.TryParse(Get("SubtitleEncoding", "Ansi"), out val))
                    {
                        return val;
                    }
                    return Types.MySubtitleEncoding.Ansi;
                }
                set
                {
                    // Enum.GetName returns null for a value that is no member, so null is passed
                    // to Set, and the getter, finding nothing it can parse, returns Ansi.
                    var sVal = Enum.GetName(typeof(Types.MySubtitleEncoding), value);
                    Set("SubtitleEncoding", sVal);
                }
            }

            public static string BatchLogLevel
            {
                get { return Get("BatchLogLevel", "Debug"); }
                set { Set("BatchLogLevel", value); }
            }

            public static bool BatchScanRecursive
            {
                get { return Get("BatchScanRecursive", true); }
                set { Set("BatchScanRecursive", value); }
            }

            /// <summary>
            /// Seconds.
            /// </summary>
            public static string BatchPeriodicMonitoredFoldersFrequency
            {
                // Nothing is parsed here; callers get the raw text, "60" when the key was never
                // written.
                get { return Get("BatchPeriodicMonitoredFoldersFrequency", "60"); }
                set { Set("BatchPeriodicMonitoredFoldersFrequency", value); }
            }

            public static bool BatchSmartDownload
            {
                get { return Get("BatchSmartDownload", true); }
                set { Set("BatchSmartDownload", value); }
            }

            public static bool BatchSkipRecentlySearched
            {
                get { return Get("BatchSkipRecentlySearched", true); }
                set { Set("BatchSkipRecentlySearched", value); }
            }

            public static bool SubtitleNamingAppendLanguageName
            {
                get { return Get("SubtitleNamingAppendLanguageName", false); }
                set { Set("SubtitleNamingAppendLanguageName", value); }
            }

            public static bool RemoveSubtitleFormatting
            {
                get { return Get("RemoveSubtitleFormatting", false); }
                set { Set("RemoveSubtitleFormatting", value); }
            }

            public static string SubtitleEncodingCustomCodePage
            {
                get { return Get("SubtitleEncodingCustomCodePage"); }
                set { Set("SubtitleEncodingCustomCodePage", value); }
            }

            /// <summary>
            /// Moves a value from a shared-store key to a local-store key on first read. A local
            /// entry, even an empty one, is returned as is; otherwise the shared value is returned
            /// and, if not blank, copied locally, so the next read stops at the local key. E.g.
            /// VideoAppL missing and VideoApp "abc" returns "abc" and sets VideoAppL to "abc". A
            /// blank shared value is returned but not copied, so the fallback runs on every read.
            /// </summary>
            private static string GetVideoAppValue(string newKey, string legacyKey)
            {
                var val = GetLocal(newKey, null);
                if (val == null)
                {
                    val = Get(legacyKey);
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        SetLocal(newKey, val);
                    }
                }
                return val;
            }

            public static string VideoApp
            {
                get
                {
                    return GetVideoAppValue("VideoAppL", "VideoApp");
                }
                set
                {
                    // Both the local key and the older shared key receive the new value.
                    SetLocal("VideoAppL", value);
                    Set("VideoApp", value);
                }
            }

            public static string VideoAppPath
            {
                get
                {
                    return GetVideoAppValue("VideoAppPathL", "VideoAppPath");
                }
                set
                {
                    SetLocal("VideoAppPathL", value);
                    Set("VideoAppPath", value);
                }
            }

            public static string VideoAppParams
            {
                get
                {
                    var result = GetVideoAppValue("VideoAppParamsL", "VideoAppParams");
                    // An exact, ordinal match of the old two-placeholder template is replaced on
                    // read by the same template with a third placeholder {2} appended; the stored
                    // text is not rewritten, and any other text, including null, passes through
                    // unchanged.
                    if (string.CompareOrdinal(result, "-vvv \"{0}\" :sub-file=\"{1}\"") == 0)
                    {
                        result = "-vvv \"{0}\" :sub-file=\"{1}\" --subsdec-encoding=\"{2}\"";
                    }
                    return result;
                }
                set
                {
                    SetLocal("VideoAppParamsL", value);
                    Set("VideoAppParams", value);
                }
            }


            /// <summary>
            /// The three legacy properties read and write only the shared keys, with no local copy;
            /// VideoAppParamsLegacy applies the same template change as VideoAppParams.
            /// </summary>
            private static string VideoAppLegacy //for cloud migration
            {
                get { return Get("VideoApp"); }
                set { Set("VideoApp", value); }
            }

            private static string VideoAppPathLegacy //for cloud migration
            {
                get { return Get("VideoAppPath"); }
                set { Set("VideoAppPath", value); }
            }

            private static string VideoAppParamsLegacy //for cloud migration
            {
                get
                {
                    var result = Get("VideoAppParams");
                    if (string.CompareOrdinal(result, "-vvv \"{0}\" :sub-file=\"{1}\"") == 0)
                    {
                        result = "-vvv \"{0}\" :sub-file=\"{1}\" --subsdec-encoding=\"{2}\"";
                    }
                    return result;
                }
                set { Set("VideoAppParams", value); }
            }

            public static bool VideoAppAutoClose
            {
                get { return Get("VideoAppAutoClose", true); }
                set { Set("VideoAppAutoClose", value); }
            }

            public static bool ShowDaldelia4Intro
            {
                get { return Get("ShowDaldelia4Intro", true); }
                set { Set("ShowDaldelia4Intro", value); }
            }

            public static bool AutoSubtitleLanguagePriority
            {
                get { return Get("AutoSubtitleLanguagePriority", true); }
                set { Set("AutoSubtitleLanguagePriority", value); }
            }

            public static bool LinkedSubtitlesBeforeLanguagePriority
            {
                get { return Get("LinkedSubtitlesBeforeLanguagePriority", true); }
                set { Set("LinkedSubtitlesBeforeLanguagePriority", value); }
            }

            public static string Plugins_SubtitleProviderOrder
            {
                get { return Get("Plugins_SubtitleProviderOrder", string.Empty); }
                set { Set("Plugins_SubtitleProviderOrder", value); }
            }

            /// <summary>
            /// Splits on ';', skips empty pieces and names that are no member, ignores case and
            /// keeps only the first of any repeat, in stored order; given members A and B,
            /// "a;B;A;zz;" gives [A, B].
            /// </summary>
            public static Types.SubtitleLanguage[] BatchTryEnsureLanguages2
            {
                get
                {
                    var val = Get("BatchTryEnsureLanguages2", string.Empty);

                    var result = new List<Types.SubtitleLanguage>();
                    var values = val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var t in values)
                    {
                        Types.SubtitleLanguage subtitleLanguage;
                        if (Enum.TryParse(t, true, out subtitleLanguage) && !result.Contains(subtitleLanguage))
                        {
                            result.Add(subtitleLanguage);
                        }
                    }

                    return result.ToArray();
                }
                set
                {
                    var sb = new StringBuilder();

                    if (value != null)
                    {
                        foreach (var subtitleLanguage in value)
                        {
                            // Written in the given order with ';' after each name, e.g. [B, A]
                            // becomes "B;A;". A value with no member has a null name, which
                            // AppendFormat writes as nothing, leaving ";;" that the getter's
                            // RemoveEmptyEntries drops.
                            sb.AppendFormat("{0};", Enum.GetName(typeof(Types.SubtitleLanguage), subtitleLanguage));
                        }
                    }

                    Set("BatchTryEnsureLanguages2", sb.ToString());
                }
            }

            /// <summary>
            /// Cache for UserSubtitleLanguages, cleared by its setter and by ResetStatic.
            /// </summary>
            private static Types.SubtitleLanguage[] _userSubtitleLanguages;

            public static Types.SubtitleLanguage[] UserSubtitleLanguages
            {
                get
                {
                    if (_userSubtitleLanguages == null)
                    {
                        var value = Get("UserSubtitleLanguages", string.Empty);
                        // A blank value returns a new empty array without filling the cache, so
                        // every read goes back to the store until languages are set.
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            return new Types.SubtitleLanguage[0];
                        }

                        var vals = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        var l = new List<Types.SubtitleLanguage>();
                        foreach (var val in vals)
                        {
                            try
                            {
                                // Enum.Parse here is case-sensitive, unlike the parse in
                                // BatchTryEnsureLanguages2; an unknown name throws and is skipped
                                // by the catch, and repeats are kept.
                                var l2 = (Types.SubtitleLanguage)Enum.Parse(typeof(Types.SubtitleLanguage), val);
                                l.Add(l2);
                            }
                            catch { }
                        }

                        _userSubtitleLanguages = l.ToArray();
                    }

                    return _userSubtitleLanguages;
                }
                set
                {
                    _userSubtitleLanguages = null;
                    // LanguagePriority is built from this list, so its cache must be dropped too.
                    _cachedLanguagePriority = null;

                    var sb = new StringBuilder();

                    if (value != null)
                    {
                        // This is necessary because old versions expected Languages to be unique (which is sorted).
                        // Also, it makes settings data size smaller.
                        var l = new List<string>();
                        foreach (var v in value)
                        {
                            l.Add(Enum.GetName(typeof(Types.SubtitleLanguage), v));
                        }
                        // string.Compare orders the names by the current culture; e.g. [B, A] is
                        // stored as "A;B;".
                        l.Sort(string.Compare);

                        foreach (var subtitleLanguage in l)
                        {
                            sb.AppendFormat("{0};", subtitleLanguage);
                        }
                    }

                    Set("UserSubtitleLanguages", sb.ToString());
                }
            }

            /// <summary>
            /// Cache for LanguagePriority, cleared by its own setter, by the UserSubtitleLanguages
            /// setter and by ResetStatic.
            /// </summary>
            private static Types.SubtitleLanguage[] _cachedLanguagePriority;

            public static Types.SubtitleLanguage[] LanguagePriority
            {
                get
                {
                    if (_cachedLanguagePriority != null)
                    {
                        return _cachedLanguagePriority;
                    }

                    // make sure we don't return anything that is not selected by user
                    var userSelectedLangs = UserSubtitleLanguages;
                    if (userSelectedLangs == null)
                    {
                        _cachedLanguagePriority = new Types.SubtitleLanguage[0];
                        return _cachedLanguagePriority;
                    }

                    // Before, it was unique, but it's getting too limiting and complex
                    var value = Get("LanguagePriority", string.Empty);
                    // The result is built in two passes: first the stored priority names that are
                    // among the user's languages, in stored order, then any user language not yet
                    // present, in the user list's order. E.g. user list [A, B, C] and stored
                    // "C;X;A;C;" give C, A, C from the first pass (repeats are kept, X is dropped)
                    // and B from the second, so the result is [C, A, C, B].
                    var values = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    var langs = new List<Types.SubtitleLanguage>();
                    foreach (var v in values)
                    {
                        try
                        {
                            // Case-sensitive; a name that is no member throws and is skipped by
                            // the catch.
                            var language = (Types.SubtitleLanguage)Enum.Parse(typeof(Types.SubtitleLanguage), v);
                            if (userSelectedLangs.Where(i => i == language).Any())
                            {
                                langs.Add(language);
                            }
                        }
                        catch { }
                    }

                    // final fallback: add all user defined languages
                    foreach (var subtitleLanguage in userSelectedLangs)
                    {
                        if (!langs.Where(i => i == subtitleLanguage).Any())
                        {
                            langs.Add(subtitleLanguage);
                        }
                    }

                    _cachedLanguagePriority = langs.ToArray();
                    return _cachedLanguagePriority;
                }
                set
                {
                    // Only this cache is dropped; the stored order may name languages outside the
                    // user list, and the getter filters them out.
                    _cachedLanguagePriority = null;

                    var sb = new StringBuilder();
                    if (value != null)
                    {
                        var l = new List<string>();
                        foreach (var v in value)
                        {
                            l.Add(Enum.GetName(typeof(Types.SubtitleLanguage), v));
                        }

                        // no sorting (language priorities are defined in sequence)
                        foreach (var subtitleLanguage in l)
                        {
                            sb.AppendFormat("{0};", subtitleLanguage);
                        }
                    }

                    Set("LanguagePriority", sb.ToString());
                }
            }

            public static string NgenAttempt
            {
                get
                {
                    return GetLocal("NgenAttempt", null);
                }
                set
                {
                    // null is turned into an empty string, so a cleared value is stored as text
                    // and the getter returns null only while the key is absent or null.
                    SetLocal("NgenAttempt", value ?? string.Empty);
                }
            }

            /// <summary>
            /// Cache for AppTheme, filled by the first get and by the setter; ResetStatic does not
            /// clear it.
            /// </summary>
            private static MyTypes.AppTheme? _appTheme = null;

            public static MyTypes.AppTheme AppTheme
            {
                get
                {
                    if (_appTheme != null)
                    {
                        return _appTheme.Value;
                    }

                    int val;
                    // The stored value is the enum's number as text; text that is not an int is
                    // read as 0.
                    if (!int.TryParse(GetLocal("AppTheme", "268435457"), out val))
                    {
                        val = 0;
                    }

                    MyTypes.AppTheme theme;
                    // DarkBlue is read as DarkGray, as is any number Enum.TryParse refuses; the
                    // stored number stays until the setter writes another.
                    if (!Enum.TryParse(val.ToString(CultureInfo.InvariantCulture), out theme))
                    {
                        theme = MyTypes.AppTheme.DarkGray;
                    }
                    else if (theme == MyTypes.AppTheme.DarkBlue)
                    {
                        theme = MyTypes.AppTheme.DarkGray;
                    }
                    _appTheme = theme;
                    return _appTheme.Value;
                }
                set
                {
                    // The cache is updated directly, so the next get returns value without
                    // parsing.
                    SetLocal("AppTheme", Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture));
                    _appTheme = value;
                }
            }

            public static int[] MinWindowWidthHeight
            {
                get
                {

                    var val = GetLocal("MinWindowWidthHeight", null);
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        return null;
                    }

                    try
                    {
                        // The setter writes JSON such as "[800,600]"; the getter trims brackets
                        // and spaces from the ends, splits on commas and parses both parts, so
                        // "[800,600]" gives {800, 600}, while "[800]", "[1,2,3]" or "[a,600]" give
                        // null.
                        val = val.Trim(new char[] { '[', ']', ' ' });

                        var parts = val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts == null || parts.Length != 2)
                        {
                            return null;
                        }

                        int x;
                        if (!int.TryParse(parts[0], out x))
                        {
                            return null;
                        }

                        int y;
                        if (!int.TryParse(parts[1], out y))
                        {
                            return null;
                        }

                        return new int[] { x, y };
                    }
                    catch { return null; }
                }
                set
                {
                    // null is passed to SetLocal rather than serialized, so the getter's blank
                    // check returns null for it.
                    if (value == null)
                    {
                        SetLocal("MinWindowWidthHeight", null);
                        return;
                    }

                    var val = JsonConvert.SerializeObject(value);
                    SetLocal("MinWindowWidthHeight", val);
                }
            }

            public static WindowManager.WINDOWPLACEMENT? WindowPlacement
            {
                get
                {
                    var val = GetLocal("WindowPlacement", null);
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        return null;
                    }

                    try
                    {
                        using (var sr = new StringReader(val))
                        using (var reader = new JsonTextReader(sr))
                        {
                            // The reader walks tokens instead of deserializing: propertyName holds
                            // the name just read, and parentPropertyName holds the name that
                            // opened the innermost object seen so far.
                            string propertyName = null;
                            string parentPropertyName = null;

                            var wp = default(WindowManager.WINDOWPLACEMENT);

                            while (reader.Read())
                            {
                                var v = reader.Value;

                                // At StartObject the pending name becomes the parent; for
                                // {"minPosition":{"X":-1}} the outer brace sets the parent to null
                                // and the inner one sets it to "minPosition" before "X" is read.
                                if (reader.TokenType == JsonToken.StartObject)
                                {
                                    parentPropertyName = propertyName;
                                    continue;
                                }

                                if (reader.TokenType == JsonToken.PropertyName)
                                {
                                    propertyName = reader.Value as string;
                                    continue;
                                }

                                // Tokens with no Value, such as EndObject or a JSON null, are
                                // skipped here.
                                if (v == null)
                                {
                                    continue;
                                }

                                if (string.IsNullOrWhiteSpace(propertyName))
                                {
                                    continue;
                                }

                                // Only integer tokens are applied; a string, float or bool value
                                // is ignored and its name cleared below. The top-level names
                                // length, flags and showCmd match under any parent, while nested
                                // names must match the last object opened, and since the parent
                                // changes only at StartObject it still names a nested object after
                                // that object has closed.
                                if (reader.TokenType == JsonToken.Integer)
                                {
                                    if (propertyName == "length")
                                    {
                                        wp.length = Convert.ToInt32(v);
                                    }
                                    else if (propertyName == "flags")
                                    {
                                        wp.flags = Convert.ToInt32(v);
                                    }
                                    else if (propertyName == "showCmd")
                                    {
                                        wp.showCmd = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "minPosition" && propertyName == "X")
                                    {
                                        wp.minPosition.X = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "minPosition" && propertyName == "Y")
                                    {
                                        wp.minPosition.Y = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "maxPosition" && propertyName == "X")
                                    {
                                        wp.maxPosition.X = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "maxPosition" && propertyName == "Y")
                                    {
                                        wp.maxPosition.Y = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "normalPosition" && propertyName == "Left")
                                    {
                                        wp.normalPosition.Left = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "normalPosition" && propertyName == "Top")
                                    {
                                        wp.normalPosition.Top = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "normalPosition" && propertyName == "Right")
                                    {
                                        wp.normalPosition.Right = Convert.ToInt32(v);
                                    }
                                    else if (parentPropertyName == "normalPosition" && propertyName == "Bottom")
                                    {
                                        wp.normalPosition.Bottom = Convert.ToInt32(v);
                                    }
                                }

                                // Clearing the name after each value keeps a later token from
                                // being applied to the previous property.
                                propertyName = null;
                            }

                            // Fields never matched keep their default of 0.
                            return wp;
                        }
                    }
                    catch
                    {
                        // Malformed JSON or an int overflow in Convert.ToInt32 ends here with
                        // null.
                        return null;
                    }
                }
                set
                {
                    if (!value.HasValue)
                    {
                        SetLocal("WindowPlacement", null);
                        return;
                    }

                    // JsonConvert writes the struct's public members under their own names, and
                    // the getter finds them by those names.
                    var val = JsonConvert.SerializeObject(value);
                    SetLocal("WindowPlacement", val);
                }
            }

            /// <summary>
            /// Keeps a bool as the presence of an empty "&lt;setting&gt;.setting" file in the App
            /// folder under Globals.LocalDaldeliaData, read straight from disk without the local
            /// store, so it does not depend on the local settings having loaded. defaultVal comes
            /// back only if building the path throws, since File.Exists returns false instead of
            /// throwing on a bad or inaccessible path.
            /// </summary>
            private static bool GetLocalFast(string setting, bool defaultVal)
            {
                try
                {
                    var isman = Path.Combine(Globals.LocalDaldeliaData, "App", string.Format("{0}.setting", setting));
                    return File.Exists(isman);
                }
                catch { return defaultVal; }
            }
            /// <summary>
            /// true creates the file if missing and false deletes it if present; returns false when
            /// the write or delete throws, e.g. when the App folder does not exist, since
            /// File.WriteAllText does not create folders.
            /// </summary>
            private static bool SetLocalFast(string setting, bool val)
            {
                try
                {
                    var filePath = Path.Combine(Globals.LocalDaldeliaData, "App", string.Format("{0}.setting", setting));
                    if (val)
                    {
                        if (!File.Exists(filePath))
                        {
                            File.WriteAllText(filePath, string.Empty);
                        }
                    }
                    else
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    return true;
                }
                catch { return false; }
            }

            public static bool IsSingleInstanceApp
            {
                // Inverted: the "mia" file being present means false. If the path cannot be built,
                // GetLocalFast returns its default true, so the property reads false; the setter
                // ignores SetLocalFast's result, so a failed write goes unnoticed.
                get { return !GetLocalFast("mia", true); }
                set { SetLocalFast("mia", !value); }
            }

            /// <summary>
            /// Project 2 dependency! Daldelia uses Video Player preffered video selection directory to launch it from here.
            /// </summary>
            public static string DefaulVideoSelectDir
            {
                get { return GetLocal("DefaulVideoSelectDir", string.Empty); }
                set { SetLocal("DefaulVideoSelectDir", value); }
            }

            /// <summary>
            /// For external program use (ie. Video Player)
            /// </summary>
            public static string DefaultDownloadDir
            {
                // Returns null, not an empty string, when never set, unlike DefaulVideoSelectDir.
                get { return GetLocal("DefaultDownloadDir", null); }
                set { SetLocal("DefaultDownloadDir", value); }
            }

            public static bool RememberMeOnThisComputer
            {
                // True when the key was never written.
                get { return GetLocal("RememberMeOnThisComputer", true); }
                set { SetLocal("RememberMeOnThisComputer", value); }
            }

            public static string Username
            {
                get { return GetLocal("Username", string.Empty); }
                set { SetLocal("Username", value); }
            }

            public static string ThirdPartySessionId
            {
                get { return GetLocal("ThirdPartySessionId", string.Empty); }
                set { SetLocal("ThirdPartySessionId", value); }
            }

            /// <summary>
            /// The Daldelia service's host (host[:port]); empty means the default host.
            /// </summary>
            public static string ConnectionArgs
            {
                get { return GetLocal("ConnectionArgs", string.Empty); }
                set { SetLocal("ConnectionArgs", value); }
            }

            /// <summary>
            /// Cache for LocalId; ResetStatic does not clear it.
            /// </summary>
            private static Guid? _localId;
            /// <summary>
            /// This is unique local identity, as opposed to app environment ID (ie. local user os identity)
            /// </summary>
            public static Guid LocalId
            {
                get
                {
                    // A missing or unparsable value caches Guid.Empty, so the store is not read
                    // again until the setter runs; the setter writes the "N" format, 32 hex digits
                    // with no hyphens, which Guid.TryParse accepts.
                    if (_localId == null)
                    {
                        var val = GetLocal("LocalId", string.Empty);
                        Guid res;
                        if (!string.IsNullOrWhiteSpace(val) && Guid.TryParse(val, out res))
                        {
                            _localId = res;
                            return res;
                        }
                        _localId = Guid.Empty;
                    }
                    return _localId.Value;
                }
                set
                {
                    _localId = value;
                    SetLocal("LocalId", _localId.Value.ToString("N"));
                }
            }

            public static DateTime? NewestTitle
            {
                get
                {
                    var val = GetLocal("NewestTitle", null);
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        return null;
                    }
                    try
                    {
                        // Only the exact format the setter writes is accepted, seven fractional
                        // digits and no time zone, so the Kind of the written value is not kept;
                        // any other text gives null.
                        return DateTime.ParseExact(val, "yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return null;
                    }
                }
                set
                {
                    // null is written as an empty string, which the getter's blank check turns
                    // back into null.
                    SetLocal("NewestTitle", value == null ? string.Empty : value.Value.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
                }
            }

            public static string Password
            {
                get
                {
                    bool error;
                    // When DecryptPassword sets error, the text it returned is encrypted and
                    // stored again under the same key before being returned.
                    var val = GetLocalEncrypted("Password", out error, string.Empty);
                    if (error)
                    {
                        SetLocalEncrypted("Password", val);
                    }
                    return val;
                }
                set { SetLocalEncrypted("Password", value); }
            }

            /// <summary>
            /// Splits on '|' and drops empty pieces, so the trailing '|' from SerializeBatchFolders
            /// leaves no empty entry; e.g. "C:\A|D:\B|" gives ["C:\A", "D:\B"], and blank text
            /// gives an empty array.
            /// </summary>
            private static string[] ParseBatchFolders(string folders)
            {
                if (string.IsNullOrWhiteSpace(folders))
                {
                    return new string[0];
                }

                var res = folders.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (res == null)
                {
                    return new string[0];
                }

                return res;
            }

            /// <summary>
            /// Sorts a copy, so the caller's array keeps its order; the sort is culture-aware and
            /// ignores case, and each path ends with '|', e.g. ["d:\x", "C:\y"] gives "C:\y|d:\x|",
            /// while null gives "".
            /// </summary>
            private static string SerializeBatchFolders(string[] value)
            {
                var sb2 = new StringBuilder();
                if (value != null)
                {
                    var sorted = new List<string>(value);
                    sorted.Sort(StringComparer.CurrentCultureIgnoreCase);
                    foreach (var path in sorted)
                    {
                        sb2.AppendFormat("{0}|", path);
                    }
                }
                return sb2.ToString();
            }

            public static string[] BatchFolders
            {
                // Both folder lists live only in the local store and share this '|' format.
                get { return ParseBatchFolders(GetLocal("BatchFolders", null)); }
                set { SetLocal("BatchFolders", SerializeBatchFolders(value)); }
            }

            public static string[] BatchMonitoredFolders
            {
                get { return ParseBatchFolders(GetLocal("BatchMonitoredFolders", null)); }
                set { SetLocal("BatchMonitoredFolders", SerializeBatchFolders(value)); }
            }

            private static string _pluginDir;
            /// <summary>
            /// Computed once per process and not reset by Clear; portable builds use a Plugins
            /// folder under Globals.ApplicationPath, others App\Plugins under
            /// Globals.LocalDaldeliaData.
            /// </summary>
            public static string PluginDir
            {
                get
                {
                    if (_pluginDir == null)
                    {
                        if (Globals.IsPortable)
                        {
                            //WARNING: this code has very bad impact on startup, don't do bunch of checkings ... it adds up to 100ms
                            _pluginDir = System.IO.Path.Combine(Globals.ApplicationPath, "Plugins");
                        }
                        else
                        {
                            _pluginDir = System.IO.Path.Combine(Globals.LocalDaldeliaData, "App\\Plugins");
                        }
                    }

                    return _pluginDir;
                }
            }
        }

        /// <summary>
        /// A dictionary-backed key-value store with the three typed Set/Get pairs; SetInternal
        /// records in IsChanged whether a write altered anything, and SaveReady is a flag set
        /// through its internal setter.
        /// </summary>
        internal abstract class SettingsBase
        {
            /// <summary>
            /// Set to true by SetInternal on every recorded change; no code in this class sets it
            /// back.
            /// </summary>
            private bool _isChanged;
            private bool _saveReady;
            /// <summary>
            /// Values keep the type they were written with, string, bool or boxed long; writes lock
            /// on its SyncRoot.
            /// </summary>
            protected readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public void Set(string key, string value)
            {
                SetInternal(key, value);
            }

            public void Set(string key, bool value)
            {
                SetInternal(key, value);
            }

            public void Set(string key, long value)
            {
                SetInternal(key, value);
            }

            public string Get(string key, string defaultValue = null)
            {
                return GetInternal(key, defaultValue);
            }

            public long Get(string key, long defaultValue = 0)
            {
                return GetInternal(key, defaultValue);
            }

            public bool Get(string key, bool defaultValue = false)
            {
                return GetInternal(key, defaultValue);
            }

            /// <summary>
            /// Returns the default when the key is missing or the stored object cannot be cast to
            /// T; e.g. a key written as the text "true" read through the bool Get fails the cast
            /// and returns defaultValue, and a key holding null gives null for string but the
            /// default for bool or long.
            /// </summary>
            protected T GetInternal<T>(string key, T defaultValue)
            {
                if (!_values.ContainsKey(key))
                {
                    return defaultValue;
                }

                T val;
                try
                {
                    val = (T)_values[key];
                }
                catch
                {
                    val = defaultValue;
                }

                return val;
            }

            protected void SetInternal(string key, object value)
            {
                // Locking the dictionary's SyncRoot keeps two writers to the same store from
                // running the compare-and-replace below at once.
                lock (((ICollection)_values).SyncRoot)
                {
                    if (_values.ContainsKey(key))
                    {
                        var oldValue = _values[key];
                        // A change between null and non-null always replaces the entry and marks
                        // it changed; null over null changes nothing.
                        if (oldValue == null && value != null || oldValue != null && value == null)
                        {
                            _values[key] = value;
                            IsChanged = true;
                            return;
                        }

                        if (oldValue == null && value == null)
                        {
                            return;
                        }

                        // Equal strings or equal bools leave both the entry and IsChanged
                        // untouched; e.g. "x" over "x" does nothing, "x" over "y" replaces it.
                        if (value is string && oldValue is string)
                        {
                            var v = value as string;
                            var o = oldValue as string;
                            if (v != o)
                            {
                                _values[key] = value;
                                IsChanged = true;
                                return;
                            }
                        }
                        else if (value is bool && oldValue is bool)
                        {
                            var v = (bool)value;
                            var o = (bool)oldValue;
                            if (v != o)
                            {
                                _values[key] = value;
                                IsChanged = true;
                                return;
                            }
                        }
                        else
                        {
                            // Any other pairing, including two longs or a string over a bool, is
                            // replaced and marked changed without comparing, so writing 5L over 5L
                            // still sets IsChanged.
                            _values[key] = value;
                            IsChanged = true;
                            return;
                        }
                    }
                    else
                    {
                        // A null for a key not yet present is not added, so the key stays missing
                        // and reads keep returning their default.
                        if (value != null)
                        {
                            _values.Add(key, value);
                            IsChanged = true;
                        }
                    }
                }
            }

            public bool IsChanged
            {
                get { return _isChanged; }
                protected set { _isChanged = value; }
            }

            /// <summary>
            /// Nothing in this class reads the flag; ResetCloudSettings sets it on the shared store
            /// before reloading and saving it.
            /// </summary>
            public bool SaveReady
            {
                get { return _saveReady; }
                // ReSharper disable once UnusedMember.Global
                internal set { _saveReady = value; }
            }
        }
    }
}
