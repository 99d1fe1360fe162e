/*
 * Checks the private ParseArgsToPayload, reached by reflection. It turns command-line arguments
 * into one pipe-separated command string plus background and quit flags. Every call passes a
 * cursor at 812, 440, which the bin-opening command appends to its payload.
 */
using System.Reflection;
using WinBins.Interop;
using Xunit;

namespace WinBins.Tests
{
    public class ProgramTests
    {
        private static string Parse(out bool background, out bool quit, params string[] args)
        {
            MethodInfo parse = typeof(Program).GetMethod("ParseArgsToPayload", BindingFlags.NonPublic | BindingFlags.Static);
            var cursor = new Win32Interop.POINT { X = 812, Y = 440 };
            // Slot 1 carries the cursor in; slots 2 and 3 are the out flags that Invoke fills
            // after the call.
            object[] call = { args, cursor, null, null };
            var payload = (string)parse.Invoke(null, call);
            background = (bool)call[2];
            quit = (bool)call[3];
            return payload;
        }

        private static string Parse(params string[] args)
        {
            return Parse(out _, out _, args);
        }

        [Fact]
        public void EachSwitchGivesItsCommand()
        {
            // --bin and --open-bin give the same payload. --NEW-BIN below shows that switches
            // match regardless of case, and the quoted path keeps its space.
            Assert.Equal("OPEN_BIN|work|812|440", Parse("--bin", "work"));
            Assert.Equal("OPEN_BIN|work|812|440", Parse("--open-bin", "work"));
            Assert.Equal("LAUNCH_ITEM|work|a1", Parse("--launch-item", "work", "a1"));
            Assert.Equal("OPEN_ALL|work", Parse("--open-all", "work"));
            Assert.Equal("ADD_ITEM|work", Parse("--add-item", "work"));
            Assert.Equal(@"ADD_PATH|work|C:\a b\x.txt", Parse("--add-path", "work", @"C:\a b\x.txt"));
            Assert.Equal("SWITCH_PROFILE|all", Parse("--profile", "all"));
            Assert.Equal("FLYOUT_OPTIONS|work", Parse("--flyout-options", "work"));
            Assert.Equal("CUSTOMIZE_BIN|work", Parse("--customize", "work"));
            Assert.Equal("NEW_BIN", Parse("--NEW-BIN"));
            Assert.Equal("OPEN_SEARCH", Parse("--search"));
            Assert.Equal("SHOW_SETTINGS", Parse("--settings"));
        }

        [Fact]
        public void FlagsAndMissingValues()
        {
            Assert.Equal("SHOW_MANAGER", Parse());

            // --background alone yields an empty payload with the background flag set and quit
            // left false.
            Assert.Equal(string.Empty, Parse(out bool background, out bool quit, "--background"));
            Assert.True(background);
            Assert.False(quit);

            // A command after --background still counts, and the flag stays set.
            Assert.Equal("OPEN_ALL|work", Parse(out background, out _, "--background", "--open-all", "work"));
            Assert.True(background);

            Parse(out _, out quit, "--quit");
            Assert.True(quit);

            // A switch missing its value is skipped.
            Assert.Equal("SHOW_MANAGER", Parse("--launch-item", "work"));
        }
    }
}
