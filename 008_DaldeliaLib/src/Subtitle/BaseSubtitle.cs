/*
 * Builds a fresh reader for a subtitle type: Srt maps to the SubRip reader, Sub to the MicroDVD
 * reader, and SubViewer2 to its own reader.
 */
namespace Daldelia.Lib.Subtitle
{
    public abstract class BaseSubtitle
    {
        #region Public Method

        public static ISubtitleReader Create(Types.SubtitleType type)
        {
            if (type == Types.SubtitleType.Srt) return new FormatSubRip();
            if (type == Types.SubtitleType.Sub) return new FormatMicroDVD();
            if (type == Types.SubtitleType.SubViewer2) return new FormatSubViewer2();

            // Ass, Undefined and any other value fall through to null, so a caller must check the
            // result before calling Read.
            return null;
        }

        #endregion

    }
}
