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
        Indirect
    }
}
