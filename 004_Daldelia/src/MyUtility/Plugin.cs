using System;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;
using Daldelia.WPF;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// Downloads through a subtitle-provider plug-in.
    /// </summary>
    internal static class Plugin
    {
        internal enum DownloadResult { Success, EmptyDownloadId }

        /// <summary>Thrown when the user stops a plug-in's action.</summary>
        internal class ActionCanceledByUser : Exception
        {
        }

        /// <summary>The file the provider holds under the subtitle's external id; EmptyDownloadId and null without an id.</summary>
        internal static byte[] DownloadSubtitleById(SubtitleDownloaderBase.Action action, ISubtitleProvider provider, Subtitle subtitle, out DownloadResult result)
        {
            if (subtitle == null || string.IsNullOrWhiteSpace(subtitle.ExternalId))
            {
                result = DownloadResult.EmptyDownloadId;
                return null;
            }
            result = DownloadResult.Success;
            return provider.DownloadById(subtitle.ExternalId);
        }

        /// <summary>Tells the user that the provider needs an account that is missing or refused.</summary>
        internal static void HandleInvalidOrNoCredentials(ISubtitleProvider provider, SubtitleDownloaderBase.Action action)
        {
            DialogMessage.ShowError(provider.ShortName,
                Globals.Instance.TranslationManager.GetText("Plugin_MsgBox_CredentialsRequired", "{0} refused the {1}: it needs a valid account."),
                provider.ShortName, action == SubtitleDownloaderBase.Action.Play ? "play" : "download");
        }
    }
}
