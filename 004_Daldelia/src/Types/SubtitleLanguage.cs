namespace Daldelia.Types
{
    /// <summary>
    /// The subtitle languages of the service, in the order of Daldelia.Lib's; sent as the number, parsed by name or
    /// number.
    /// </summary>
    [DataContract]
    public enum SubtitleLanguage
    {
        Unknown = 0,
        Slovenian,
        Croatian,
        SerbianLatin,
        English,
        Spanish,
        French,
        Greek,
        German,
        Russian,
        Chinese,
        Portuguese,
        Dutch,
        Italian,
        Romanian,
        Czech,
        Arabic,
        Polish,
        Turkish,
        Swedish,
        Finnish,
        Hungarian,
        Danish,
        Hebrew,
        Estonian,
        Slovak,
        PortugueseBrazil,
        SpanishArgentina,
        Indonesian,
        Persian,
        Bulgarian,
        Japanese,
        Albanian,
        Belarusian,
        BosnianLatin,
        Hindi,
        Irish,
        Icelandic,
        Catalan,
        Korean,
        Latvian,
        Lithuanian,
        Macedonian,
        Norwegian,
        Thai,
        Ukrainian,
        Vietnamese
    }
}
