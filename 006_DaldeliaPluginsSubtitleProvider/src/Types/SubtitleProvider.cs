/*
 * Identifies subtitle services by a one-byte code; Unknown is zero, so it is the default value of
 * any unassigned field of this type.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    /// All SubtitleProvider service providers
    public enum SubtitleProvider : byte
    {
        /// <summary>
        /// Codes run consecutively from 0x00 to 0x0E; casting another byte yields a value with no
        /// name here.
        /// </summary>
        Unknown = 0x00,
        Daldelia = 0x01,
        PodnapisiNet = 0x02,
        Subscene = 0x03,
        SubDivx = 0x04,
        Addic7ed = 0x05,
        OpenSubtitles = 0x06,
        Shooter = 0x07,
        Ondertitel = 0x08,
        Titlovi = 0x09,
        Undertexter = 0x0A,
        Subom = 0x0B,
        SubsComRu = 0x0C,
        SubSynchro = 0x0D,
        TVsubtitles = 0x0E
    }
}
