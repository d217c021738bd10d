/*
 * Checks the static Globals state and the menu plug-in loader. OnInit sets the subtitle service
 * address, OnUserLogIn stores the roles that IsInRole reads, and ManagerMenuPlugin.Initialize
 * reports failures through its out string. Globals is shared state, so each test sets what it
 * reads before asserting.
 */
using System;
using System.Windows.Forms;
using Daldelia.Plugins.Core;
using Xunit;

namespace Daldelia.Tests.PluginsCore
{
    [Collection("WinForms")]
    public class GlobalsTests
    {
        [Fact]
        public void OnInit_TurnsHttpIntoHttpsExceptOnLocalhost()
        {
            // The scheme is matched regardless of case and replaced by lower-case https; the rest
            // of the address keeps its case.
            Globals.OnInit("HTTP://subtitles.example/Service.asmx");
            Assert.Equal("https://subtitles.example/Service.asmx", Globals.SubtitlesClientURL);

            // A localhost address keeps plain http.
            Globals.OnInit("http://localhost:8080/Service.asmx");
            Assert.Equal("http://localhost:8080/Service.asmx", Globals.SubtitlesClientURL);

            Globals.OnInit(null);
            Assert.Null(Globals.SubtitlesClientURL);
        }

        [Fact]
        public void IsInRole_IgnoresCaseAndFailsWithoutRoles()
        {
            // A null role list makes IsInRole false instead of failing.
            Globals.OnUserLogIn(Guid.NewGuid(), null);
            Assert.False(Globals.IsInRole(Role.Administrator));

            // Roles are stored upper-cased here, yet the lower- or mixed-case Role.Administrator
            // still matches.
            Globals.OnUserLogIn(Guid.NewGuid(), new[] { Role.Administrator.ToUpperInvariant() });
            Assert.True(Globals.IsInRole(Role.Administrator));
            Assert.False(Globals.IsInRole("Someone"));
        }

        [Fact]
        public void Initialize_ReportsMissingArgumentsAndAMissingDll()
        {
            string error;
            Assert.False(ManagerMenuPlugin.Initialize(null, "x.dll", null, null, out error));
            Assert.Equal("Missing arguments.", error);

            using (MenuStrip menu = new MenuStrip())
            {
                menu.Items.Add("old");
                // Even when the DLL cannot be loaded, the menu strip's earlier items are removed.
                Assert.False(ManagerMenuPlugin.Initialize(menu, "NotThere.dll", null, null, out error));
                Assert.False(string.IsNullOrEmpty(error));
                Assert.Empty(menu.Items);
            }
        }
    }
}
