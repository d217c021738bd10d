using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.RegularExpressions;
using Daldelia.MyUtility;
using Daldelia.Types;

[assembly: AssemblyVersion("5.0.0.0")]
[assembly: InternalsVisibleTo("Daldelia.Tests")]

namespace Daldelia
{
    /// <summary>
    /// The program's shared state: the signed-in user, the main window, paths and the shared services.
    /// </summary>
    internal class Globals
    {
        private static readonly Lazy<Globals> _instance = new Lazy<Globals>(() => new Globals());

        // Kept as object: under Mono a class holding a field of a WPF type cannot be loaded, and the tests read Globals.
        private static object _mainForm;
        private static object _inlineWindowTemplate;
        private static string _localDaldeliaData;
        private static bool? _isPortable;
        private static readonly Lazy<TranslationManager> _translationManager = new Lazy<TranslationManager>(() => new TranslationManager());

        private Globals()
        {
            Events = new AppEvents();
        }

        internal static Globals Instance
        {
            get { return _instance.Value; }
        }

        internal TranslationManager TranslationManager
        {
            get { return _translationManager.Value; }
        }

        internal AppEvents Events { get; private set; }

        internal static readonly Logging Log = new Logging();

        internal static readonly DaldeliaServerProxy DaldeliaServerProxyInstance = new DaldeliaServerProxy();

        internal static WPF.Main MainForm
        {
            get { return _mainForm as WPF.Main; }
            set { _mainForm = value; }
        }

        internal static WPF.InlineWindowTemplate InlineWindowTemplate
        {
            get { return _inlineWindowTemplate as WPF.InlineWindowTemplate; }
            set { _inlineWindowTemplate = value; }
        }

        #region User

        internal static Guid Session { get; set; }

        internal static string Username { get; set; }

        internal static Guid UserId { get; set; }

        internal static SecureString Password { get; set; }

        /// <summary>Set from the server's licence answer only.</summary>
        internal static bool IsPremium { get; set; }

        /// <summary>Set from the server's licence answer only.</summary>
        internal static bool TrialExpired { get; set; }

        internal static bool BatchInProgress { get; set; }

        #endregion

        #region Connection

        /// <summary>The service's host, from the local setting ConnectionArgs; empty means the default host.</summary>
        internal static string ConnectionArgs
        {
            get { return SettingsProvider.Properties.ConnectionArgs; }
        }

        /// <summary>How the host was last reached (see ConnManager.TrySetStrategy).</summary>
        internal static string ConnectionStrategy { get; set; }

        #endregion

        #region Program

        internal static string Version
        {
            get { return typeof(Globals).Assembly.GetName().Version.ToString(); }
        }

        internal static bool IsDarkTheme
        {
            get { return ((int)SettingsProvider.Properties.AppTheme & (int)MyTypes.AppTheme.DarkBlue) != 0; }
        }

        internal static class FrameworkCapability
        {
            /// <summary>System.AppContext came with .NET 4.6.</summary>
            internal static readonly bool DotNet46OrNewer = typeof(object).Assembly.GetType("System.AppContext") != null;
        }

        /// <summary>The folder of the program's files.</summary>
        internal static string ApplicationPath
        {
            get { return Path.GetDirectoryName(typeof(Globals).Assembly.Location); }
        }

        /// <summary>%LOCALAPPDATA%\Daldelia, created when missing.</summary>
        internal static string LocalDaldeliaData
        {
            get
            {
                if (_localDaldeliaData == null)
                    _localDaldeliaData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daldelia");
                Directory.CreateDirectory(_localDaldeliaData);
                return _localDaldeliaData;
            }
            set { _localDaldeliaData = value; }
        }

        /// <summary>A folder inside the local data folder, created when missing.</summary>
        internal static string GetLocalDaldeliaDataAbsolutePath(string subFolder)
        {
            var path = Path.Combine(LocalDaldeliaData, subFolder);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>An installed program runs from the local data folder's App folder; any other place is portable.</summary>
        internal static bool IsPortable
        {
            get
            {
                if (_isPortable == null)
                {
                    var installed = Path.Combine(LocalDaldeliaData, "App").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    _isPortable = !(ApplicationPath + Path.DirectorySeparatorChar).StartsWith(installed, StringComparison.OrdinalIgnoreCase);
                }
                return _isPortable.Value;
            }
        }

        /// <summary>The launcher of an installed program: Daldelia.exe beside its App folder, null when there is none.</summary>
        internal static string LauncherPath
        {
            get
            {
                if (IsPortable)
                    return null;
                var launcher = Path.Combine(Path.GetDirectoryName(ApplicationPath), "Daldelia.exe");
                return File.Exists(launcher) ? launcher : null;
            }
        }

        #endregion

        #region Videos, IMDb, web

        /// <summary>Extensions of the video files the program handles, without dots (Daldelia.Lib's list).</summary>
        internal static readonly string[] VideoExtensions = { "avi", "mkv", "wmv", "mp4", "divx", "xvid", "mov", "mpg", "mpeg", "flv", "m2ts" };

        /// <summary>The search patterns of the video files, ';'-separated: "*.avi;*.mkv;…".</summary>
        internal static string VideoExtensionsFilter
        {
            get { return string.Join(";", VideoExtensions.Select(e => "*." + e)); }
        }

        /// <summary>The filter of the open-file dialogs.</summary>
        internal static string DialogVideoExtensionFilter
        {
            get { return string.Format("Video files|{0}|All files|*.*", VideoExtensionsFilter); }
        }

        internal static bool IsVideoFileSupported(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            var ext = Path.GetExtension(path).TrimStart('.');
            return VideoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The IMDb id ("tt" and at least 7 digits) in an id, a number or an IMDb address; null when there is none.
        /// </summary>
        internal static string TryGetImdbId(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            var match = Regex.Match(s, @"tt(\d{7,})", RegexOptions.IgnoreCase);
            if (match.Success)
                return "tt" + match.Groups[1].Value;
            s = s.Trim();
            long number;
            return s.All(char.IsDigit) && long.TryParse(s, out number) && number > 0 ? "tt" + number.ToString("0000000") : null;
        }

        /// <summary>The IMDb page of an id; an address is returned as it is; null when neither.</summary>
        internal static string GetIMDbUrl(string imdbOrUrl)
        {
            if (!string.IsNullOrWhiteSpace(imdbOrUrl) && Uri.IsWellFormedUriString(imdbOrUrl.Trim(), UriKind.Absolute))
                return imdbOrUrl.Trim();
            var id = TryGetImdbId(imdbOrUrl);
            return id == null ? null : string.Format("http://www.imdb.com/title/{0}/", id);
        }

        /// <summary>An address on the Daldelia web site.</summary>
        internal static string GetDaldeliaRelativeUrl(string relativeUrl)
        {
            return "https://www.subtitles.example/" + (relativeUrl ?? string.Empty).TrimStart('/');
        }

        #endregion

        /// <summary>Writes to the debug log and the debugger window.</summary>
        internal static void DebugWriteLine(string format, params object[] args)
        {
            Log.WriteDebug(args.Length == 0 ? format.Replace("{", "{{").Replace("}", "}}") : format, args);
            Instance.Events.OnDebugMessage(format, args);
        }

        internal static class LangUtil
        {
            /// <summary>The language's code ("en", "pt-br", …), null for one without a code.</summary>
            internal static string GetCodeByLanguage(SubtitleLanguage language)
            {
                return Lib.Language.Util.GetCodeByLanguage(language.ToString());
            }
        }
    }
}
