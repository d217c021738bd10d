namespace Daldelia.Plugins.SubtitleProvider.Types
{
    /// <summary>
    /// Subtitle languages. Unknown is an unset language, Invalid one that a provider can't map. The
    /// other names are the host's subtitle language names, so the host converts by name.
    /// </summary>
    public enum Language
    {
        Unknown,
        Invalid,
        Slovenian, Croatian, SerbianLatin, English, Spanish, French, Greek, German, Russian, Chinese,
        Portuguese, Dutch, Italian, Romanian, Czech, Arabic, Polish, Turkish, Swedish, Finnish, Hungarian,
        Danish, Hebrew, Estonian, Slovak, PortugueseBrazil, SpanishArgentina, Indonesian, Persian, Bulgarian,
        Japanese, Albanian, Belarusian, BosnianLatin, Hindi, Irish, Icelandic, Catalan, Korean, Latvian,
        Lithuanian, Macedonian, Norwegian, Thai, Ukrainian, Vietnamese
    }
}
