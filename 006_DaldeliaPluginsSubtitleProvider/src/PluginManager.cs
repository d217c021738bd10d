/*
 * Finds subtitle provider plug-ins in a folder beside the host executable, orders them, and keeps
 * the builtin plug-in DLL updated in the background. LoadAllPlugins scans the folder's DLLs for
 * types implementing ISubtitleProvider, swapping in a newer per-user copy of the builtin DLL. It
 * sorts them by a public static Popularity field and caches the array per folder under a lock. The
 * other lookups go through GetAllPlugins, then filter or reorder by a saved setting string, or
 * pick one type by name to instantiate. AutoUpdate downloads newer builtin DLLs on a separate
 * thread into the per-user folder that the scan checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Daldelia.Plugins.SubtitleProvider
{
    public class PluginManager
    {
        /// <summary>
        /// Replaces in place the first entry named Daldelia.Plugins.SubtitleProvider.BuiltIn.dll
        /// with the copy under local application data when that copy's assembly version is higher.
        /// Only the first match is considered, and errors leave the array unchanged.
        /// </summary>
        private static void SetDefaultPluginLocation(ref string[] plugins)
        {
            if (plugins != null)
            {
                Version dummyVersion = new Version(0, 0, 0, 0);

                try
                {
                    for (int i = 0; i < plugins.Length; i++)
                    {
                        string fp = plugins[i];
                        string fn = Path.GetFileName(fp);
                        if (string.Compare(fn, "Daldelia.Plugins.SubtitleProvider.BuiltIn.dll", true) == 0)
                        {
                            string userFp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daldelia", "Plugins", fn);
                            if (File.Exists(userFp))
                            {
                                Version fpV;
                                try
                                {
                                    Assembly asmFp = Assembly.LoadFrom(fp);
                                    fpV = asmFp != null ? asmFp.GetName().Version : dummyVersion;
                                }
                                catch
                                {
                                    fpV = dummyVersion;
                                }

                                try
                                {
                                    Assembly asmUFp = Assembly.LoadFrom(userFp);
                                    
                                    if (asmUFp == null)
                                    {
                                        return;
                                    }

                                    if (asmUFp.GetName().Version > fpV)
                                    {
                                        plugins[i] = userFp;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            return;
                        }
                    }

                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns at once, and the check and download run on a new foreground thread, which can
        /// keep the process alive until it finishes. The array order matches how AutoUpdateThread
        /// unpacks its arguments.
        /// </summary>
        public static void AutoUpdate(string baseUrl, string defaultPluginDir, string userAgent)
        {
            Thread t = new Thread(new ParameterizedThreadStart(AutoUpdateThread));
            t.Start(new object[] { defaultPluginDir, userAgent, baseUrl });
        }

        /// <summary>
        /// Unpacks the three arguments, using a default update address and the user agent "N/A"
        /// when they are empty. Any exception, from the network or the file system, ends the thread
        /// silently.
        /// </summary>
        private static void AutoUpdateThread(object args)
        {
            object[] a = args as object[];
            if (a == null || a.Length != 3)
            {
                return;
            }

            Version vAvail = null;

            string defaultPluginDir = a[0] as string;
            string userAgent = a[1] as string;
            if (string.IsNullOrEmpty(userAgent))
            {
                userAgent = "N/A";
            }
            string baseUrl = a[2] as string;
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = "https://www.plugin-updates.example";
            }
            baseUrl = baseUrl.TrimEnd('/');

            // The same URL delivers the DLL. Appending &check=1 requests the version as text,
            // which new Version parses; a reply it cannot parse throws and ends the update.
            string downloadUrl = string.Format("{0}/FileHandler.aspx?get=plugin_update", baseUrl);

            using (WebClient wc = new WebClient())
            {
                try
                {
                    wc.Headers.Add("user-agent", userAgent);
                    wc.Headers.Add(HttpRequestHeader.KeepAlive, "false"); // Try to fix 'The underlying connection was closed: An unexpected error occurred on a receive' errors.

                    if (!string.IsNullOrEmpty(defaultPluginDir))
                    {
                        // defaultPluginDir is relative to the host executable's folder and becomes
                        // the full path of the shipped builtin DLL.
                        string currentDir = new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Directory.FullName;
                        defaultPluginDir = Path.Combine(currentDir, defaultPluginDir);
                        defaultPluginDir = Path.Combine(defaultPluginDir, "Daldelia.Plugins.SubtitleProvider.BuiltIn.dll");

                        // install in current dir: don't delete anything
                        if (File.Exists(defaultPluginDir))
                        {
                            string result = wc.DownloadString(string.Format("{0}&check=1", downloadUrl));

                            if (string.IsNullOrEmpty(result) || result.Trim().Length == 0)
                            {
                                return;
                            }

                            // vAvail is kept so that the per-user check below does not ask the
                            // server a second time.
                            vAvail = new Version(result);

                            // If the shipped DLL is at least as new as the server's version, the
                            // per-user folder is left alone. A load failure falls through to the
                            // per-user path.
                            try
                            {
                                Assembly asm = Assembly.LoadFrom(defaultPluginDir);
                                if (asm != null)
                                {
                                    if (asm.GetName().Version >= vAvail)
                                    {
                                        // Everything is OK, no newer version; just return
                                        return;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // eventually check for updates
                    string updatedPluginDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daldelia", "Plugins");
                    if (!Directory.Exists(updatedPluginDir))
                    {
                        Directory.CreateDirectory(updatedPluginDir);
                    }

                    string updatedPluginFile = Path.Combine(updatedPluginDir, "Daldelia.Plugins.SubtitleProvider.BuiltIn.dll");

                    // With no per-user copy yet, the DLL is downloaded without any version check.
                    if (!File.Exists(updatedPluginFile))
                    {
                        wc.DownloadFile(downloadUrl, updatedPluginFile);
                        return;
                    }

                    Assembly asmUpdPlug = null;
                    try {
                        // A per-user copy that cannot be loaded is deleted and the thread ends, so
                        // the next run downloads it afresh.
                        asmUpdPlug = Assembly.LoadFrom(updatedPluginFile);
                        if (asmUpdPlug == null)
                        {
                            File.Delete(updatedPluginFile);
                        }
                    }
                    catch {
                        File.Delete(updatedPluginFile);
                        asmUpdPlug = null;
                    }

                    if (asmUpdPlug == null)
                    {
                        return;
                    }

                    // Fetch the available version if it is not known yet
                    if (vAvail == null)
                    {
                        string result = wc.DownloadString(string.Format("{0}&check=1", downloadUrl));

                        if (string.IsNullOrEmpty(result) || result.Trim().Length == 0)
                        {
                            return;
                        }

                        vAvail = new Version(result);
                    }

                    Version vInst = asmUpdPlug.GetName().Version;

                    if (vAvail > vInst)
                    {
                        File.Move(updatedPluginFile, string.Format("{0}.{1}.tmp", updatedPluginFile, DateTime.UtcNow.ToString("yyMMddhhmmss")));
                        wc.DownloadFile(downloadUrl, updatedPluginFile);
                    }

                    // eventually cleanup
                    string[] files = Directory.GetFiles(updatedPluginDir, "*.tmp");
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            File.Delete(file);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes a plug-in's log line to the trace listeners the host sets up.
        /// </summary>
        public static void OnLogEvent(Types.LogLevel level, string message)
        {
            // The trace category is the namespace string, so listeners can filter these lines
            // apart from the host's own.
            Trace.WriteLine(string.Format("{0}: {1}", level, message), "Daldelia.Plugins.SubtitleProvider");
        }

        public static void OnLogExceptionEvent(Type source, string context, Exception ex)
        {
            // The exception is formatted through its ToString, so the line carries the message and
            // stack trace, prefixed by Type.context.
            OnLogEvent(Types.LogLevel.Exception, string.Format("{0}.{1}: {2}", source.Name, context, ex));
        }

        /// <summary>
        /// Per-folder cache keyed by the dir string exactly as passed, not the resolved path.
        /// Entries are never removed, and the lock in GetAllPlugins guards every access.
        /// </summary>
        static Dictionary<string, Type[]> _dictDirTypes = new Dictionary<string, Type[]>();
        
        /// <summary>
        /// One caller at a time: the search page, the batch and the settings page ask from several threads, and the
        /// folders' plug-ins are cached in a shared dictionary.
        /// </summary>
        public static Type[] GetAllPlugins(string dir)
        {
            lock (_dictDirTypes)
            {
                return LoadAllPlugins(dir);
            }
        }

        /// <summary>
        /// Must run under the lock on _dictDirTypes. A known dir returns its cached array.
        /// Otherwise the folder is scanned, sorted and cached, so a builtin DLL updated later is
        /// not seen for a folder that is already cached.
        /// </summary>
        private static Type[] LoadAllPlugins(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            if (_dictDirTypes.ContainsKey(dir))
            {
                return _dictDirTypes[dir];
            }

            List<Type> result = new List<Type>();
            List<string> doNotUsePkg = new List<string>();

            // dir is resolved against the host executable's folder instead of the working
            // directory; a rooted dir is used as it is, because Path.Combine keeps a rooted second
            // path.
            string currentDir = new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Directory.FullName;

            string pluginDir = Path.Combine(currentDir, dir);
            string[] files;

            try
            {
                files = Directory.GetFiles(pluginDir, "*.dll");
                SetDefaultPluginLocation(ref files);
            }
            catch (Exception)
            {
                // A missing folder yields no files, and the empty result is still cached below.
                files = null;
            }

            if (files != null)
            {
                foreach (string f in files)
                {
                    try
                    {
                        // A DLL that fails to load, or whose GetTypes throws, contributes nothing,
                        // and the other DLLs still load.
                        Assembly a = Assembly.LoadFrom(f);
                        Type[] types = a.GetTypes();
                        if (types != null)
                        {
                            foreach (Type t in types)
                            {
                                Type[] ifaces = t.GetInterfaces();
                                if (ifaces != null)
                                {
                                    foreach (Type iface in ifaces)
                                    {
                                        // Only an exact ISubtitleProvider match counts, and the
                                        // break stops after the first hit so each type is added
                                        // once.
                                        if (iface == typeof(ISubtitleProvider))
                                        {
                                            if (doNotUsePkg.Contains(t.Name))
                                            {
                                                break;
                                            }

                                            result.Add(t);

                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            Dictionary<Type, int> dictPopularity = new Dictionary<Type, int>();

            foreach (Type t in result)
            {
                // Popularity is read from a public static field with exactly that name; a missing
                // or non-int field leaves the type at 0 when sorting.
                FieldInfo[] fi = t.GetFields(BindingFlags.Public | BindingFlags.Static);

                if (fi != null)
                {
                    foreach (FieldInfo f in fi)
                    {
                        if (f.Name == "Popularity")
                        {
                            object popularity = f.GetValue(null);
                            if (!(popularity is int))
                            {
                                break;
                            }

                            if (dictPopularity.ContainsKey(t))
                            {
                                dictPopularity[t] = (int)popularity;
                            }
                            else
                            {
                                dictPopularity.Add(t, (int)popularity);
                            }
                            break;
                        }
                    }
                }
            }

            // Higher popularity comes first, and ties go by type name with the default string
            // comparer. For example, popularity 5 sorts before 3, and two types at 0 sort as Alpha
            // before Beta.
            result.Sort(delegate(Type t1, Type t2)
            {
                int p1 = dictPopularity.ContainsKey(t1) ? dictPopularity[t1] : 0;
                int p2 = dictPopularity.ContainsKey(t2) ? dictPopularity[t2] : 0;
                if (p1 > p2)
                {
                    return -1;
                }
                else if (p1 < p2)
                {
                    return 1;
                }
                else
                {
                    return Comparer<string>.Default.Compare(t1.Name, t2.Name);
                }
            });

            {
                // The same array instance is handed to every later caller for this dir, so callers
                // must not modify it.
                Type[] res = result.ToArray();

                if (_dictDirTypes.ContainsKey(dir))
                {
                    _dictDirTypes[dir] = res;
                }
                else
                {
                    _dictDirTypes.Add(dir, res);
                }

                return res;
            }
        }

        /// <summary>
        /// All plug-ins of the folder: those the saved order names ("Name=1;Name=0;") first, in that
        /// order, the others after them by popularity.
        /// </summary>
        public static Type[] GetAllPlugins(string dir, string order)
        {
            Type[] types = GetAllPlugins(dir);
            if (types == null)
            {
                return null;
            }

            // For example, order "B=1;A=0;" gives names [B, A], so types A, B and C get keys 1, 0
            // and 2 and come out B, A, C. OrderBy is stable, so unnamed types keep their
            // popularity order, and disabled ones are still returned.
            List<string> names = (order ?? string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('=')[0].Trim()).ToList();
            return types.OrderBy(t => names.Contains(t.Name) ? names.IndexOf(t.Name) : names.Count).ToArray();
        }

        /// <summary>
        /// Returns only the plug-ins the setting names and does not mark "=0", in the setting's
        /// order. Names with no matching type are skipped, a name listed twice is added twice, and
        /// an empty setting yields null instead of an empty array.
        /// </summary>
        public static Type[] GetPlugins(string dir, string setting)
        {
            Type[] availTypes = GetAllPlugins(dir);
            if (availTypes == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(setting))
            {
                return null;
            }

            string[] strPlugins = setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < strPlugins.Length; i++)
            {
                strPlugins[i] = strPlugins[i].Trim();
            }

            List<Type> m = new List<Type>();

            foreach (string entry in strPlugins)
            {
                // The settings page saves "Name=1;" for an enabled plug-in and "Name=0;" for a
                // disabled one.
                string[] nameFlag = entry.Split('=');
                if (nameFlag.Length > 1 && nameFlag[1].Trim() == "0")
                {
                    continue;
                }

                string pkgName = nameFlag[0].Trim();
                foreach (Type type in availTypes)
                {
                    if (type.Name == pkgName)
                    {
                        m.Add(type);
                        break;
                    }
                }
            }

            return m.ToArray();
        }


        /// <summary>
        /// Builds a new instance through the parameterless constructor of the first type whose
        /// short Name matches. It returns null if no type matches or if creation throws.
        /// </summary>
        public static ISubtitleProvider CreateInstance(string dir, string name)
        {
            Type[] types = GetAllPlugins(dir);
            if (types == null)
            {
                return null;
            }

            foreach (Type type in types)
            {
                if (type.Name == name)
                {
                    try
                    {
                        return type.Assembly.CreateInstance(type.FullName) as ISubtitleProvider;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }
}
