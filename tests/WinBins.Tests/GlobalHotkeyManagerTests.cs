/*
 * Checks that hotkey text from FormatHotkey reads back through the private TryParseHotkey to the
 * same modifiers and key. The parser is reached by reflection. Round trips cover letter, digit,
 * function, OEM and numpad keys, and separate cases pin which presses format to empty text and
 * which strings the parser rejects.
 */
using System.Reflection;
using System.Windows.Input;
using WinBins.Services;
using Xunit;

namespace WinBins.Tests
{
    public class GlobalHotkeyManagerTests
    {
        // SyncHotkeys registers what this internal parser reads from the stored text.
        private static bool Parse(string text, out ModifierKeys modifiers, out Key key)
        {
            // Invoke writes the out parameters back into this array, so slots 1 and 2 start null
            // and are read only after the call.
            object[] args = { text, null, null };
            bool ok = (bool)typeof(GlobalHotkeyManager)
                .GetMethod("TryParseHotkey", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, args);
            modifiers = (ModifierKeys)args[1];
            key = (Key)args[2];
            return ok;
        }

        [Fact]
        public void RecordedHotkeyTextReadsBack()
        {
            Assert.Equal("Ctrl+Alt+Space", GlobalHotkeyManager.FormatHotkey(ModifierKeys.Alt | ModifierKeys.Control, Key.Space));
            Assert.Equal("Alt+1", GlobalHotkeyManager.FormatHotkey(ModifierKeys.Alt, Key.D1));
            // A lone modifier, or a key without Ctrl, Alt or Win, is no combination; recording goes on.
            Assert.Equal("", GlobalHotkeyManager.FormatHotkey(ModifierKeys.Control, Key.LeftCtrl));
            Assert.Equal("", GlobalHotkeyManager.FormatHotkey(ModifierKeys.None, Key.B));
            Assert.Equal("", GlobalHotkeyManager.FormatHotkey(ModifierKeys.Shift, Key.B));

            var pressed = new[]
            {
                (ModifierKeys.Control | ModifierKeys.Shift, Key.B),
                (ModifierKeys.Alt, Key.D1),
                (ModifierKeys.Windows | ModifierKeys.Control, Key.F5),
                (ModifierKeys.Control | ModifierKeys.Alt, Key.OemPlus),
                (ModifierKeys.Alt | ModifierKeys.Shift, Key.NumPad7)
            };
            foreach (var (modifiers, key) in pressed)
            {
                Assert.True(Parse(GlobalHotkeyManager.FormatHotkey(modifiers, key), out ModifierKeys m, out Key k));
                Assert.Equal((modifiers, key), (m, k));
            }

            // Lower case and spaces around each part still parse, so stored text need not match
            // FormatHotkey's exact spelling.
            Assert.True(Parse(" ctrl + shift + b ", out ModifierKeys lower, out Key b));
            Assert.Equal((ModifierKeys.Control | ModifierKeys.Shift, Key.B), (lower, b));
            // Each rejected string tests one rule: empty text, a plus with no key, an unknown
            // modifier, a number instead of a key name, a key with no modifier, and a modifier key
            // used as the key. The string itself is the failure message.
            foreach (string bad in new[] { "", "Ctrl+", "Hyper+B", "Ctrl+65", "B", "Ctrl+LeftShift" })
                Assert.False(Parse(bad, out _, out _), bad);
        }
    }
}
