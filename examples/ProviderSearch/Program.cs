using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace ProviderSearch
{
    /// <summary>
    /// Example host of the subtitle-provider plug-ins, doing the desktop program's part on the
    /// command line: lists the plug-ins of a folder, searches the chosen ones and downloads a result.
    /// </summary>
    class Program
    {
        const string Usage = "usage: ProviderSearch <plug-in folder> [<providers> <title> <language> [year=N] [season=N] [episode=N] [imdb=ttN] [download=N] [out=file]]\n" +
                             "  <providers>: plug-in names in the saved order the settings page writes (\"Subom=1;Ondertitel=0;\") or one name";

        static int Main(string[] args)
        {
            if (args.Length != 1 && args.Length < 4)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // The plug-in manager resolves the folder against the running executable: hand it a full path.
            string dir = Path.GetFullPath(args[0]);
            Trace.Listeners.Add(new ConsoleTraceListener(true));

            if (args.Length == 1)
            {
                foreach (Type type in PluginManager.GetAllPlugins(dir))
                {
                    ISubtitleProvider plugin = PluginManager.CreateInstance(dir, type.Name);
                    Console.WriteLine("{0,-12} {1,-17} {2}", type.Name, plugin.ShortName, plugin.Info);
                }
                return 0;
            }

            var options = new Dictionary<string, string>();
            for (int i = 4; i < args.Length; i++)
            {
                string[] nameValue = args[i].Split(new[] { '=' }, 2);
                options[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : string.Empty;
            }

            var filter = new List<SearchFilter> { new SearchFilterLanguage((Language)Enum.Parse(typeof(Language), args[3], true)) };
            if (options.ContainsKey("year"))
                filter.Add(new SearchFilterYear(int.Parse(options["year"])));
            if (options.ContainsKey("season"))
                filter.Add(new SearchFilterSeason(short.Parse(options["season"])));
            if (options.ContainsKey("episode"))
                filter.Add(new SearchFilterEpisode(int.Parse(options["episode"])));
            if (options.ContainsKey("imdb"))
                filter.Add(new SearchFilterImdb(options["imdb"]));

            // Each result keeps the instance that found it: some providers download only what they found.
            var found = new List<KeyValuePair<ISubtitleProvider, SubtitleBasicInfo>>();
            foreach (Type type in PluginManager.GetPlugins(dir, args[1]) ?? new Type[0])
            {
                ISubtitleProvider provider = PluginManager.CreateInstance(dir, type.Name);
                string error;
                SubtitleBasicInfo[] subtitles;
                try
                {
                    subtitles = provider.Search(args[2], filter.ToArray(), out error);
                }
                catch (Exception ex)
                {
                    subtitles = new SubtitleBasicInfo[0];
                    error = ex.Message;
                }

                Console.WriteLine("{0}: {1} found{2}", provider.ShortName, subtitles.Length, error != null ? ", error: " + error : string.Empty);
                foreach (SubtitleBasicInfo subtitle in subtitles)
                {
                    found.Add(new KeyValuePair<ISubtitleProvider, SubtitleBasicInfo>(provider, subtitle));
                    Console.WriteLine("  {0}. {1}", found.Count, Describe(subtitle));
                }
            }

            if (!options.ContainsKey("download"))
                return 0;

            KeyValuePair<ISubtitleProvider, SubtitleBasicInfo> chosen = found[int.Parse(options["download"]) - 1];
            byte[] data = chosen.Key.DownloadById(chosen.Value.Id);
            if (data == null || data.Length == 0)
            {
                Console.WriteLine("{0}: nothing downloaded", chosen.Key.ShortName);
                return 1;
            }

            string file = options.ContainsKey("out") ? options["out"] : string.Format("{0}-{1}.zip", chosen.Key.Provider, chosen.Value.Id);
            File.WriteAllBytes(file, data);
            Console.WriteLine("{0}: {1} bytes written to {2}", chosen.Key.ShortName, data.Length, file);
            return 0;
        }

        static string Describe(SubtitleBasicInfo subtitle)
        {
            string text = string.Format("[{0}] {1} ({2})", subtitle.Id, subtitle.Title, subtitle.Language);
            SubtitleInfo info = subtitle as SubtitleInfo;
            if (info == null)
                return text;
            if (info.IsYearSet)
                text += " year " + info.Year;
            if (info.IsSeasonSet && info.IsEpisodeSet)
                text += string.Format(" S{0:00}E{1:00}", info.Season, info.Episode);
            if (info.IsMediaCountSet)
                text += " discs " + info.MediaCount;
            if (info.IsPublishDateSet)
                text += " published " + info.PublishDate.ToString("yyyy-MM-dd");
            if (info.Releases != null && info.Releases.Length > 0)
                text += " release " + string.Join(" | ", info.Releases);
            if (info.Downloads.HasValue)
                text += " downloads " + info.Downloads;
            if (info.Rating.HasValue)
                text += " rating " + info.Rating;
            return text + " by " + info.Publisher;
        }
    }
}
