/*
 * Checks that saving the config writes or removes Explorer context menu entries under the current
 * user's classes key. With the setting on, the verb holds one numbered subkey per bin, and its
 * command passes that bin's Id and the clicked path to --add-path. Turning the setting off and
 * saving again deletes the verb.
 */
using System.Linq;
using Microsoft.Win32;
using WinBins.Models;
using WinBins.Services;
using Xunit;

namespace WinBins.Tests
{
    public class ShellContextMenuServiceTests
    {
        [Fact]
        public void AddToBinKeysFollowTheSetting()
        {
            const string verb = @"Software\Classes\*\shell\WinBinsAdd";
            var service = new ConfigService(ConfigServiceTests.NewFolder());
            service.Load();
            service.Current.Bins.Add(new BinGroup { Id = "work", Name = "R&D" });
            service.Current.ExplorerContextMenuEnabled = true;
            service.Save();

            using (RegistryKey shell = Registry.CurrentUser.OpenSubKey(verb + @"\shell"))
            {
                // Subkey names join a two-digit position to the bin Id, so sorting them follows
                // the bin order.
                Assert.Equal(new[] { "00_essentials", "01_work" }, shell.GetSubKeyNames().OrderBy(n => n));
                using (RegistryKey work = shell.OpenSubKey("01_work"))
                using (RegistryKey command = work.OpenSubKey("command"))
                {
                    // The ampersand is doubled in the menu text so it shows as a literal character
                    // rather than an access key marker.
                    Assert.Equal("R&&D", work.GetValue("MUIVerb"));
                    Assert.Contains("--add-path \"work\" \"%1\"", (string)command.GetValue(string.Empty));
                }
            }
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\WinBinsAdd"));

            service.Current.ExplorerContextMenuEnabled = false;
            service.Save();
            Assert.Null(Registry.CurrentUser.OpenSubKey(verb));
        }
    }
}
