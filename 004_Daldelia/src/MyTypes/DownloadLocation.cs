using System.Linq;

namespace Daldelia.MyTypes
{
    /// <summary>
    /// AlwaysChosenByUser is 0, so a setting that was never assigned falls back to asking the user
    /// each time.
    /// </summary>
    public enum DownloadLocation
    {
        /// <summary>
        /// Show Save File Dialog each time user clicks on download from context menu
        /// </summary>
        AlwaysChosenByUser = 0,

        /// <summary>
        /// User should be asked where he wants to save the subtitle if there is no folder for current video
        /// </summary>
        VideoFolderOrAsk = 1,

        /// <summary>
        /// Download to custom folder always
        /// </summary>
        AlwaysCustomFolder = 2,

        /// <summary>
        /// Auto mode, download to video folder or custom folder if there is no video folder
        /// </summary>
        Auto = 3,
    }
}
