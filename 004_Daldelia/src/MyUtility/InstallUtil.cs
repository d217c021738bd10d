using System;
using System.Linq;
using Microsoft.Win32;

namespace Daldelia.MyUtility.Explorer
{
    /// <summary>
    /// The Explorer context-menu verbs of a file extension, under the current user's classes.
    /// </summary>
    internal static class ContextMenu
    {
        private static string VerbKey(string extension, string verb)
        {
            return string.Format(@"Software\Classes\SystemFileAssociations\{0}\shell\{1}", extension, verb);
        }

        internal static bool IsRegistered(string extension, string verb)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(VerbKey(extension, verb) + @"\command"))
                return key != null;
        }

        /// <summary>Adds the verb: its menu text and the command line, "%1" standing for the file.</summary>
        internal static void Register(string extension, string verb, string text, string command)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(VerbKey(extension, verb)))
            {
                key.SetValue(null, text);
                using (var commandKey = key.CreateSubKey("command"))
                    commandKey.SetValue(null, command);
            }
        }

        internal static void Unregister(string extension, string verb)
        {
            Registry.CurrentUser.DeleteSubKeyTree(VerbKey(extension, verb), false);
        }
    }
}

namespace Daldelia.MyUtility
{
    using Daldelia.MyUtility.Explorer;

    /// <summary>
    /// The installer's commands. "register-explorer" takes the application path, the launcher path, then Key=Value
    /// arguments: ShellKeyName, ExeLocation, RegisterExtensions and UnregisterExtensions (".ext;" lists), the menu texts
    /// DaldeliaFind and DaldeliaFeelLucky.
    /// </summary>
    internal static class InstallUtil
    {
        /// <summary>
        /// Runs the command for the current user, whose registry needs no elevation, so it is done in this process
        /// (wait, elevated and hidden describe the separate installer process this replaces). 0 on success, 1 on failure.
        /// </summary>
        internal static int Run(string command, bool wait, string[] args, bool elevated, bool hidden)
        {
            if (command != "register-explorer")
                return 1;
            try
            {
                var values = args.Skip(2).Where(a => a.Contains("="))
                    .ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
                Func<string, string[]> extensions = name => values.ContainsKey(name)
                    ? values[name].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                var verb = values["ShellKeyName"];
                var exe = values["ExeLocation"];
                foreach (var ext in extensions("RegisterExtensions"))
                {
                    ContextMenu.Register(ext, verb, values["DaldeliaFind"], string.Format("\"{0}\" \"{1}%1\"", exe, SharedGlobals.CMD_ARG_FILE));
                    ContextMenu.Register(ext, verb + "Play", values["DaldeliaFeelLucky"], string.Format("\"{0}\" \"{1}%1\"", exe, SharedGlobals.CMD_ARG_FILE_PLAY));
                }
                foreach (var ext in extensions("UnregisterExtensions"))
                {
                    ContextMenu.Unregister(ext, verb);
                    ContextMenu.Unregister(ext, verb + "Play");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Globals.Log.WriteException("InstallUtil.Run", ex);
                return 1;
            }
        }
    }
}
