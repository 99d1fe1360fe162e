using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using WinBins.Interop;
using WinBins.Models;

namespace WinBins.Services
{
    /// <summary>
    /// Registers each bin's shortcut key and the global search key system-wide with
    /// RegisterHotKey on a message-only window, and raises an event when one is pressed. The
    /// stored text is what FormatHotkey writes, e.g. "Ctrl+Alt+Space" or "Alt+1". Blank,
    /// unreadable or already taken combinations are skipped without an error.
    /// </summary>
    public sealed class GlobalHotkeyManager : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        private readonly HotkeyWindow? _window;
        /// <summary>
        /// Registered ids and the bins they open, from the latest SyncHotkeys; the config objects
        /// are replaced on reload, so the bins are taken from each call.
        /// </summary>
        private readonly Dictionary<int, BinGroup> _binHotkeys = new Dictionary<int, BinGroup>();
        // Zero while no search hotkey is registered.
        private int _searchHotkeyId;
        private bool _disposed;

        public event Action<BinGroup>? BinHotkeyPressed;
        public event Action? GlobalSearchHotkeyPressed;

        public GlobalHotkeyManager()
        {
            // Without a window no hotkey can be registered, and SyncHotkeys then does nothing.
            try { _window = new HotkeyWindow(this); }
            catch { }
        }

        /// <summary>
        /// Drops every registration, then registers each bin's Hotkey and the search hotkey.
        /// </summary>
        public void SyncHotkeys(IEnumerable<BinGroup>? bins, string? globalSearchHotkey)
        {
            if (_disposed || _window == null) return;
            try
            {
                UnregisterAll();
                int id = 1;
                foreach (BinGroup bin in bins ?? Enumerable.Empty<BinGroup>())
                {
                    if (bin != null && TryRegister(id, bin.Hotkey))
                        _binHotkeys[id] = bin;
                    id++;
                }
                if (TryRegister(id, globalSearchHotkey))
                    _searchHotkeyId = id;
            }
            catch { }
        }

        /// <summary>
        /// The text of a recorded key press: modifiers in the order Ctrl, Alt, Shift, Win, then
        /// the key, joined by "+"; digit keys are written as the digit and other keys by their
        /// Key name ("Space", "F5", "B"). Empty when neither Ctrl, Alt nor Win is held (Shift alone
        /// would take a typed character from every app) or the key is itself a modifier, so
        /// recording goes on.
        /// </summary>
        public static string FormatHotkey(ModifierKeys modifiers, Key key)
        {
            if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0 || IsModifierOrNoKey(key)) return string.Empty;

            var parts = new List<string>();
            if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
            if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
            if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
            if ((modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");
            parts.Add(key >= Key.D0 && key <= Key.D9 ? (key - Key.D0).ToString() : key.ToString());
            return string.Join("+", parts);
        }

        /// <summary>
        /// Reads back what FormatHotkey writes; tokens are matched without regard to case.
        /// </summary>
        internal static bool TryParseHotkey(string? text, out ModifierKeys modifiers, out Key key)
        {
            modifiers = ModifierKeys.None;
            key = Key.None;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string[] tokens = text!.Split('+').Select(t => t.Trim()).ToArray();
            for (int i = 0; i < tokens.Length - 1; i++)
            {
                switch (tokens[i].ToLowerInvariant())
                {
                    case "ctrl": modifiers |= ModifierKeys.Control; break;
                    case "alt": modifiers |= ModifierKeys.Alt; break;
                    case "shift": modifiers |= ModifierKeys.Shift; break;
                    case "win": modifiers |= ModifierKeys.Windows; break;
                    default: return false;
                }
            }

            string last = tokens[tokens.Length - 1];
            if (last.Length == 1 && last[0] >= '0' && last[0] <= '9')
                key = Key.D0 + (last[0] - '0');
            // Key names start with a letter; this also keeps Enum.TryParse from taking numbers.
            else if (last.Length == 0 || !char.IsLetter(last[0]) || !Enum.TryParse(last, true, out key))
                return false;

            return FormatHotkey(modifiers, key).Length > 0;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                UnregisterAll();
                _window?.DestroyHandle();
            }
            catch { }
        }

        private static bool IsModifierOrNoKey(Key key)
        {
            switch (key)
            {
                case Key.None:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LWin:
                case Key.RWin:
                case Key.System:
                case Key.ImeProcessed:
                case Key.DeadCharProcessed:
                    return true;
                default:
                    return false;
            }
        }

        private bool TryRegister(int id, string? text)
        {
            if (!TryParseHotkey(text, out ModifierKeys modifiers, out Key key)) return false;
            int vk = KeyInterop.VirtualKeyFromKey(key);
            // ModifierKeys uses the same bits as RegisterHotKey's MOD_ALT, MOD_CONTROL, MOD_SHIFT
            // and MOD_WIN.
            return vk != 0 && Win32Interop.RegisterHotKey(_window!.Handle, id, (uint)modifiers | Win32Interop.MOD_NOREPEAT, (uint)vk);
        }

        private void UnregisterAll()
        {
            foreach (int id in _binHotkeys.Keys.Concat(_searchHotkeyId != 0 ? new[] { _searchHotkeyId } : new int[0]))
                Win32Interop.UnregisterHotKey(_window!.Handle, id);
            _binHotkeys.Clear();
            _searchHotkeyId = 0;
        }

        private void OnHotkeyPressed(int id)
        {
            if (id == _searchHotkeyId)
                GlobalSearchHotkeyPressed?.Invoke();
            else if (_binHotkeys.TryGetValue(id, out BinGroup bin))
                BinHotkeyPressed?.Invoke(bin);
        }

        /// <summary>
        /// A message-only window: it receives WM_HOTKEY on the thread that made it (the UI
        /// thread) and is never shown or enumerated.
        /// </summary>
        private sealed class HotkeyWindow : System.Windows.Forms.NativeWindow
        {
            private readonly GlobalHotkeyManager _owner;

            public HotkeyWindow(GlobalHotkeyManager owner)
            {
                _owner = owner;
                CreateHandle(new System.Windows.Forms.CreateParams { Parent = HWND_MESSAGE });
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                if (m.Msg == WM_HOTKEY)
                    _owner.OnHotkeyPressed(m.WParam.ToInt32());
                base.WndProc(ref m);
            }
        }
    }
}
