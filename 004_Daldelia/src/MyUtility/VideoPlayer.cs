using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// The video players the program can start with a subtitle. Parameters: {0} the video, {1} the subtitle,
    /// {2} the subtitle's encoding.
    /// </summary>
    internal static class VideoPlayer
    {
        private class Player
        {
            public string Key;
            public string Name;
            public string[] Paths;
            public string Parameters;
        }

        private static readonly Player[] Players =
        {
            new Player { Key = "VLC", Name = "VLC media player", Paths = new[] { @"VideoLAN\VLC\vlc.exe" }, Parameters = "-vvv \"{0}\" :sub-file=\"{1}\" --subsdec-encoding=\"{2}\"" },
            new Player { Key = "MPC-HC", Name = "Media Player Classic - Home Cinema", Paths = new[] { @"MPC-HC\mpc-hc64.exe", @"MPC-HC\mpc-hc.exe" }, Parameters = "\"{0}\" /sub \"{1}\"" },
            new Player { Key = "WMP", Name = "Windows Media Player", Paths = new[] { @"Windows Media Player\wmplayer.exe" }, Parameters = "\"{0}\"" },
        };

        /// <summary>The keys of the players installed on this computer.</summary>
        internal static string[] GetDetectedApps()
        {
            return Players.Where(p => GetPath(p.Key) != null).Select(p => p.Key).ToArray();
        }

        internal static string GetName(string app)
        {
            var player = Find(app);
            return player == null ? app : player.Name;
        }

        /// <summary>The player's default parameters; empty for an unknown (custom) player.</summary>
        internal static string GetParameters(string app)
        {
            var player = Find(app);
            return player == null ? string.Empty : player.Parameters;
        }

        /// <summary>The player's executable under the program folders; null when it is not installed.</summary>
        internal static string GetPath(string app)
        {
            var player = Find(app);
            if (player == null)
                return null;
            var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath).Where(r => !string.IsNullOrEmpty(r)).Distinct();
            return roots.SelectMany(r => player.Paths.Select(p => Path.Combine(r, p))).FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Starts the chosen player (the VideoApp settings) with the video and its subtitle; false with the reason when
        /// no player is chosen or it cannot be started.
        /// </summary>
        internal static bool TryPlay(string videoPath, string subtitlePath, out string error)
        {
            var app = SettingsProvider.Properties.VideoApp;
            var exe = app == "Custom" ? SettingsProvider.Properties.VideoAppPath : GetPath(app);
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                error = "video player is not set";
                return false;
            }
            try
            {
                var arguments = string.Format(SettingsProvider.Properties.VideoAppParams ?? GetParameters(app), videoPath, subtitlePath, GetSubtitleEncoding().WebName);
                Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false });
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>The encoding subtitles are saved in (the SubtitleEncoding settings).</summary>
        private static Encoding GetSubtitleEncoding()
        {
            int codePage = DaldeliaServerProxy.EncodingToCodePage();
            return codePage == -1 ? Encoding.Default : Encoding.GetEncoding(codePage);
        }

        private static Player Find(string app)
        {
            return Players.FirstOrDefault(p => p.Key == app);
        }
    }
}
