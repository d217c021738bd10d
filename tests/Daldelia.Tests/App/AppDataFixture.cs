extern alias app;
using System;
using System.IO;
using app::Daldelia;
using app::Daldelia.MyUtility;
using Xunit;

namespace Daldelia.Tests.App
{
    /// <summary>Points the program's local data folder at a fresh temporary folder for the tests of 004.</summary>
    public class AppDataFixture : IDisposable
    {
        public AppDataFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "daldelia-app-" + Guid.NewGuid().ToString("N"));
            Globals.LocalDaldeliaData = Folder;
            SettingsProvider.Clear();
        }

        public string Folder { get; private set; }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppDataFixture>
    {
    }
}
