/*
 * Checks the language table both ways. Code lookups ignore letter case and map unknown or null
 * codes to Unknown. Name lookups are case-sensitive and give null on a miss. Asking for the code
 * of Unknown throws, and 46 codes are listed as supported.
 */
using System;
using Daldelia.Lib.SubtitlesAPI;
using Xunit;
using LanguageUtil = Daldelia.Lib.Language.Util;

namespace Daldelia.Tests.Lib
{
    public class LanguageTests
    {
        [Fact]
        public void Lookups_IgnoreCaseOfCodesAndFailOnUnknown()
        {
            Assert.Equal(SubtitleLanguage.SerbianLatin, LanguageUtil.GetLanguageByCode("SR-Latn-SP"));
            Assert.Equal(SubtitleLanguage.Unknown, LanguageUtil.GetLanguageByCode("xx"));
            Assert.Equal(SubtitleLanguage.Unknown, LanguageUtil.GetLanguageByCode(null));
            Assert.Equal("sl", LanguageUtil.GetCodeByLanguage("Slovenian"));
            Assert.Null(LanguageUtil.GetCodeByLanguage("slovenian"));
            Assert.Throws<Exception>(() => LanguageUtil.GetCodeByLanguage(SubtitleLanguage.Unknown));
            Assert.Equal(46, LanguageUtil.GetSupportedLanguageCodes().Length);
        }
    }
}
