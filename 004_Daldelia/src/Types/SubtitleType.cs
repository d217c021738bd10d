/*
 * Subtitle format codes, with Unknown at 0 as the default value.
 */
namespace Daldelia.Types
{
    [DataContract]
    public enum SubtitleType
    {
        Unknown = 0,

        Sub = 1,

        Srt = 2,

        SubViewer2 = 3,

        SAMI = 4,
    }
}
