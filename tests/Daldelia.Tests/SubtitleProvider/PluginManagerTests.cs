/*
 * Loads the provider plug-ins from the Plugins folder beside the test assembly and checks how
 * PluginManager orders and filters them. The setting string holds Name=flag pairs separated by
 * semicolons. CreateInstance must build a working provider by name.
 */
using System;
using System.IO;
using System.Linq;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;
using Xunit;

namespace Daldelia.Tests.SubtitleProvider
{
    public class PluginManagerTests
    {
        // The build lays the built-in providers into this folder (007 Plugins.targets).
        internal static readonly string PluginDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

        static string[] Names(Type[] types)
        {
            return types.Select(t => t.Name).ToArray();
        }

        [Fact]
        public void GetAllPlugins_FindsTheSixProvidersByPopularity()
        {
            Assert.Equal(new[] { "Ondertitel", "Undertexter", "SubsComRu", "Subom", "SubSynchro", "TvSubtitles" },
                Names(PluginManager.GetAllPlugins(PluginDir)));
            // Names in the setting come first, in saved order, whatever their flag; unknown names
            // are skipped, and the rest follow in the default order.
            Assert.Equal(new[] { "Subom", "TvSubtitles", "Ondertitel", "Undertexter", "SubsComRu", "SubSynchro" },
                Names(PluginManager.GetAllPlugins(PluginDir, "Subom=0;Nothing=1;TvSubtitles=1;")));
        }

        [Fact]
        public void GetPlugins_KeepsTheSavedOrderOfTheEnabledOnes()
        {
            // Only enabled names are kept, in saved order. A flag of 0 and an unknown name drop
            // out, while a name with no flag, like Undertexter, counts as enabled.
            Assert.Equal(new[] { "TvSubtitles", "Subom", "Undertexter" },
                Names(PluginManager.GetPlugins(PluginDir, "TvSubtitles=1;Ondertitel=0;Nothing=1;Subom=1;SubsComRu=0;Undertexter")));
            // An empty setting gives null, not an empty array.
            Assert.Null(PluginManager.GetPlugins(PluginDir, string.Empty));
        }

        [Fact]
        public void CreateInstance_GivesAProviderWithItsHomePageAction()
        {
            ISubtitleProvider provider = PluginManager.CreateInstance(PluginDir, "Undertexter");
            Assert.Equal(Daldelia.Plugins.SubtitleProvider.Types.SubtitleProvider.Undertexter, provider.Provider);
            // Single requires exactly one action of that name, whose Tag holds the home-page
            // address.
            SubtitleAction home = provider.GetActions("VisitHomePage").Single();
            Assert.Equal("http://www.undertexter.se/", home.Tag);
            Assert.NotNull(home.Icon);
            // An unknown plug-in name gives null.
            Assert.Null(PluginManager.CreateInstance(PluginDir, "Nothing"));
        }
    }
}
