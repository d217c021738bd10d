extern alias app;
using app::Daldelia;
using app::Daldelia.MyUtility;
using Xunit;

namespace Daldelia.Tests.App
{
    // In the "App" collection so the password test never runs beside SettingsTests': on a machine where Mono has no
    // user key yet, two threads encrypting at once each make a key, and the one saved last can't read the other's text.
    [Collection("App")]
    public class GlobalsTests
    {
        [Fact]
        public void TryGetImdbId_FindsTheIdInAddressesIdsAndNumbers()
        {
            Assert.Equal("tt0133093", Globals.TryGetImdbId("http://www.imdb.com/title/tt0133093/?ref=x"));
            Assert.Equal("tt0133093", Globals.TryGetImdbId("133093"));
            Assert.Equal("tt10872600", Globals.TryGetImdbId("TT10872600"));
            Assert.Null(Globals.TryGetImdbId("The Matrix 1999"));
            Assert.Equal("http://www.imdb.com/title/tt0133093/", Globals.GetIMDbUrl("133093"));
        }

        [Fact]
        public void IsVideoFileSupported_ChecksTheExtensionOnly()
        {
            Assert.True(Globals.IsVideoFileSupported(@"C:\Movies\Film.CD1.MKV"));
            Assert.False(Globals.IsVideoFileSupported("/movies/film.srt"));
            Assert.False(Globals.IsVideoFileSupported("/movies/mkv"));
            Assert.Contains("*.m2ts", Globals.VideoExtensionsFilter);
        }

        [Fact]
        public void Encryption_RoundTripsThePasswordAndReportsUnreadableText()
        {
            var encrypted = Encryption.EncryptPassword("päss word");
            Assert.NotEqual("päss word", encrypted);
            bool error;
            Assert.Equal("päss word", Encryption.DecryptPassword(encrypted, out error));
            Assert.False(error);

            Assert.Null(Encryption.DecryptPassword("bm90IHByb3RlY3RlZA==", out error));
            Assert.True(error);
        }
    }
}
