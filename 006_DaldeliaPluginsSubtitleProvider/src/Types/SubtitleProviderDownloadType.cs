namespace Daldelia.Plugins.SubtitleProvider.Types
{
    /// <summary>
    /// Specifies whether the subtitle provider requires DirectDownload or IndirectDownload
    /// </summary>
    public enum SubtitleProviderDownloadType
    {
        /// <summary>
        /// As the zero member, Direct is this enum's default value.
        /// </summary>
        Direct,
        Indirect,
        // The names the built-in providers use; each of them downloads the file directly.
        File = Direct,
        Subtitle = Direct,
        DirectDownload = Direct
    }
}
