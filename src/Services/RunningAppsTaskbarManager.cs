using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using WinBins.Interop;
using WinBins.Models;

namespace WinBins.Services
{
    /// <summary>
    /// Hides visible top-level windows of processes owned by a hide-enabled Bin's items from
    /// the Windows taskbar via ITaskbarList (DeleteTab), and restores them when they are no longer
    /// targeted or when the manager shuts down (DeleteTab <-> AddTab).
    /// </summary>
    public sealed class RunningAppsTaskbarManager : IDisposable
    {
        /// <summary>
        /// With this flag, events from windows of this process are never delivered to the hooks.
        /// </summary>
        private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;

        private static readonly HashSet<string> GenericHostExeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "bins.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe", "wt.exe",
            "rundll32.exe", "regsvr32.exe", "wscript.exe", "cscript.exe", "mshta.exe",
            "msiexec.exe", "javaw.exe", "java.exe", "python.exe", "pythonw.exe", "node.exe",
            "applicationframehost.exe", "update.exe"
        };

        private static readonly HashSet<string> ExcludedWindowClasses = new(StringComparer.OrdinalIgnoreCase)
        {
            "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW", "TaskListThumbnailWnd",
            "XamlExplorerHostIslandWindow", "MultitaskingViewFrame", "MSTaskSwWClass", "Windows.UI.Core.CoreWindow"
        };

        private static readonly Regex LeadingParenBadgeRegex = new(
            @"^\s*[\(\[](\d{1,3})\+?[\)\]]\s+",
            RegexOptions.Compiled);

        private static readonly Regex TrailingParenBadgeRegex = new(
            @"\s+[\(\[](\d{1,3})\+?[\)\]]\s*$",
            RegexOptions.Compiled);

        private readonly ConfigService _configService;
        private readonly Dispatcher _dispatcher;
        private readonly uint _currentPid;
        private readonly Win32Interop.WinEventDelegate _winEventProc;
        private readonly Win32Interop.LowLevelKeyboardProc _keyboardProc;
        private readonly Dictionary<string, ResolvedTargetExe> _resolvedItemCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<nint> _hiddenHwnds = new();

        private nint _showHook = IntPtr.Zero;
        private nint _foregroundHook = IntPtr.Zero;
        private nint _minimizeEndHook = IntPtr.Zero;
        private nint _switchHook = IntPtr.Zero;
        private nint _keyboardHook = IntPtr.Zero;
        private Win32Interop.ITaskbarList? _taskbarList;
        private DispatcherTimer? _debounceTimer;
        private DispatcherTimer? _pollTimer;
        private DispatcherTimer? _switcherEndTimer;
        private bool _switcherRestoreActive;
        private int _switcherLastActivityTick;
        private bool _disposed;
        private nint _lastShellTrayHwnd = IntPtr.Zero;
        private nint _lastNotifiedFgHwnd = IntPtr.Zero;

        /// <summary>
        /// Fired after any change that could affect the running-apps summary view.
        /// Subscribers re-evaluate the per-bin running state when this fires.
        /// </summary>
        public event Action? RunningStateChanged;

        public RunningAppsTaskbarManager(ConfigService configService, Dispatcher dispatcher)
        {
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _currentPid = (uint)Process.GetCurrentProcess().Id;
            // Hook delegates are kept in fields so the garbage collector cannot collect them while
            // native hooks still call into them.
            _winEventProc = OnWinEvent;
            _keyboardProc = OnLowLevelKeyboard;

            _debounceTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(75)
            };
            _debounceTimer.Tick += (_, _) =>
            {
                // The debounce timer is one-shot: it stops itself before syncing, so events
                // coalesce into one sync 75 ms after the first.
                _debounceTimer.Stop();
                SyncRunningWindows(false);
            };

            // Short settle delay before re-running the sync that brings Bins' temporarily hidden
            // windows back to the taskbar. Alt-Tab fires events like OBJECT_HIDE/SHOW and
            // FOREGROUND churn during the switcher itself; a 95 ms trailing timer lets that dust
            // settle before we touch ITaskbarList again, while still feeling instant to humans.
            _switcherEndTimer = new DispatcherTimer(DispatcherPriority.Input, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(95)
            };
            _switcherEndTimer.Tick += OnSwitcherEndTimerTick;

            _pollTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(3000)
            };
            _pollTimer.Tick += (_, _) => SyncRunningWindows(false);
            _pollTimer.Start();

            InstallWinEventHooks();

            // The first sync is queued at Background priority so it runs after construction and
            // the launcher's startup work, not inside the constructor.
            _dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => SyncRunningWindows(false)));
        }

        /// <summary>
        /// Install the out-of-context WinEvent hooks we actually need:
        /// SHOW (brand-new windows), FOREGROUND (activation changes), MINIMIZEEND (restored from
        /// taskbar-minimize), and SWITCHSTART/SWITCHEND. The switch events bracket the task switcher
        /// so we can re-add hidden windows to it; they are not a reliable signal for
        /// Alt+Tab, which the low-level keyboard hook handles.
        /// </summary>
        private void InstallWinEventHooks()
        {
            try
            {
                // OBJECT_SHOW: window toggled visible (e.g., app finished initializing).
                _showHook = Win32Interop.SetWinEventHook(
                    Win32Interop.EVENT_OBJECT_SHOW,
                    Win32Interop.EVENT_OBJECT_SHOW,
                    IntPtr.Zero,
                    _winEventProc,
                    0,
                    0,
                    WINEVENT_SKIPOWNPROCESS);

                // SYSTEM_FOREGROUND: focus changed.
                _foregroundHook = Win32Interop.SetWinEventHook(
                    Win32Interop.EVENT_SYSTEM_FOREGROUND,
                    Win32Interop.EVENT_SYSTEM_FOREGROUND,
                    IntPtr.Zero,
                    _winEventProc,
                    0,
                    0,
                    WINEVENT_SKIPOWNPROCESS);

                // SYSTEM_MINIMIZEEND: window restored from minimize. Windows may re-create the taskbar
                // button when un-minimizing; the next sync hides any that came back.
                _minimizeEndHook = Win32Interop.SetWinEventHook(
                    Win32Interop.EVENT_SYSTEM_MINIMIZEEND,
                    Win32Interop.EVENT_SYSTEM_MINIMIZEEND,
                    IntPtr.Zero,
                    _winEventProc,
                    0,
                    0,
                    WINEVENT_SKIPOWNPROCESS);

                // One hook spans SWITCHSTART through SWITCHEND; OnWinEvent filters to those two
                // values.
                _switchHook = Win32Interop.SetWinEventHook(
                    Win32Interop.EVENT_SYSTEM_SWITCHSTART,
                    Win32Interop.EVENT_SYSTEM_SWITCHEND,
                    IntPtr.Zero,
                    _winEventProc,
                    0,
                    0,
                    WINEVENT_SKIPOWNPROCESS);
            }
            catch
            {
                // WinEvent hooks are best-effort; polling fallback still works at 3s.
            }
        }

        /// <summary>
        /// The low-level keyboard hook exists only while some hide-enabled bin has targets, so no
        /// global keyboard hook runs when the feature is unused. After Dispose it is never
        /// reinstalled.
        /// </summary>
        private void EnsureKeyboardHookState(bool shouldBeInstalled)
        {
            if (_disposed)
                return;

            if (shouldBeInstalled)
            {
                if (_keyboardHook != IntPtr.Zero)
                    return;

                try
                {
                    // hMod is the module of the process that owns the hook proc.
                    nint hMod = IntPtr.Zero;
                    try
                    {
                        // MainModule may be null or throw; IntPtr.Zero then goes straight to the
                        // null-module install below.
                        hMod = Process.GetCurrentProcess().MainModule?.BaseAddress ?? IntPtr.Zero;
                    }
                    catch
                    {
                        // MainModule can throw under some host process configs; retry with null below.
                    }

                    _keyboardHook = Win32Interop.SetWindowsHookExW(
                        Win32Interop.WH_KEYBOARD_LL,
                        _keyboardProc,
                        hMod,
                        0);

                    // If the module-based install fails, retry with a null module handle.
                    if (_keyboardHook == IntPtr.Zero && hMod != IntPtr.Zero)
                    {
                        _keyboardHook = Win32Interop.SetWindowsHookExW(
                            Win32Interop.WH_KEYBOARD_LL,
                            _keyboardProc,
                            IntPtr.Zero,
                            0);
                    }
                }
                catch
                {
                    // LL hook is best-effort. Alt-Tab restore falls back to switch-event timers and
                    // the existing foreground polling paths.
                }
            }
            else if (_keyboardHook != IntPtr.Zero)
            {
                try
                {
                    Win32Interop.UnhookWindowsHookEx(_keyboardHook);
                }
                catch
                {
                    // Ignore — hook is being discarded anyway.
                }
                _keyboardHook = IntPtr.Zero;
            }
        }

        private static bool IsKeyDown(int vk)
        {
            // GetAsyncKeyState sign bit: pressed now.
            return (Win32Interop.GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        /// <summary>
        /// Return whether any Alt or Win half is held per GetAsyncKeyState.
        /// Checks the generic VK_MENU as well as VK_LMENU / VK_RMENU.
        /// </summary>
        private static bool IsAltOrWinKeyDown()
        {
            return IsKeyDown(0x12)
                || IsKeyDown(0xA4)
                || IsKeyDown(0xA5)
                || IsKeyDown(Win32Interop.VK_LWIN)
                || IsKeyDown(Win32Interop.VK_RWIN);
        }

        private static bool IsTaskSwitcherWindow(nint hwnd)
        {
            if (hwnd == IntPtr.Zero || !Win32Interop.IsWindow(hwnd) || !Win32Interop.IsWindowVisible(hwnd))
                return false;

            string cls = Win32Interop.GetWindowClassNameSafe(hwnd);
            if (string.IsNullOrEmpty(cls))
                return false;

            if (string.Equals(cls, "MultitaskingViewFrame", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls, "MSTaskSwWClass", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Alt+Tab host: titled XamlExplorerHostIslandWindow.
            if (string.Equals(cls, "XamlExplorerHostIslandWindow", StringComparison.OrdinalIgnoreCase)
                && Win32Interop.GetWindowTextLengthW(hwnd) > 0)
            {
                return true;
            }

            return false;
        }

        private nint OnLowLevelKeyboard(int nCode, IntPtr wParam, nint lParam)
        {
            // Negative nCode must be passed straight to CallNextHookEx without processing.
            if (nCode >= 0 && !_disposed && lParam != IntPtr.Zero)
            {
                try
                {
                    int msg = wParam.ToInt32();
                    var kbd = Marshal.PtrToStructure<Win32Interop.KBDLLHOOKSTRUCT>(lParam);
                    uint vk = kbd.vkCode;

                    if (msg is Win32Interop.WM_KEYDOWN or Win32Interop.WM_SYSKEYDOWN)
                    {
                        // Alt+Tab or Win+Tab opens the task switcher; re-add hidden windows so they
                        // show up in it.
                        if (vk == 9 && _hiddenHwnds.Count > 0)
                        {
                            // 0x20 is LLKHF_ALTDOWN; GetAsyncKeyState is also checked because the
                            // flag alone does not cover every Alt state.
                            bool altDown = (kbd.flags & 0x20) != 0 // LLKHF_ALTDOWN
                                || IsKeyDown(0x12) || IsKeyDown(0xA4) || IsKeyDown(0xA5);
                            bool winDown = IsKeyDown(Win32Interop.VK_LWIN) || IsKeyDown(Win32Interop.VK_RWIN);
                            if (altDown || winDown)
                                RestoreHiddenWindowsForSwitcher();
                        }
                    }
                    else if (msg is Win32Interop.WM_KEYUP or Win32Interop.WM_SYSKEYUP)
                    {
                        // Key-ups only matter while restored windows are showing in the switcher;
                        // any Alt, Win, Escape or Enter release starts the settle timer, which
                        // decides whether the switcher really closed.
                        if (_switcherRestoreActive)
                        {
                            switch (vk)
                            {
                                case 0x12: // VK_MENU
                                case 0xA4: // VK_LMENU
                                case 0xA5: // VK_RMENU
                                case Win32Interop.VK_LWIN:
                                case Win32Interop.VK_RWIN:
                                case 27:   // VK_ESCAPE — dismiss switcher
                                case 13:   // VK_RETURN — commit selection
                                    ScheduleSwitcherEndCheck();
                                    break;
                            }
                        }
                    }
                }
                catch
                {
                    // Never throw across the hook or Windows may unhook us.
                }
            }

            // The event is always passed on; this hook only observes keys and never swallows them.
            return Win32Interop.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Bring every Bins DeleteTab window back to the taskbar while the task switcher is up.
        ///
        /// Z-order note: the hidden subset's relative stacking is rebuilt from GetTopWindow +
        /// GetWindow(GW_HWNDNEXT) so the re-added tabs keep their window order.
        /// </summary>
        private void RestoreHiddenWindowsForSwitcher()
        {
            _switcherEndTimer?.Stop();
            _switcherLastActivityTick = Environment.TickCount;

            // Repeated triggers while the switcher is already up only refresh the activity tick
            // and restart nothing else, so windows are re-added once per switcher session.
            if (_switcherRestoreActive || _hiddenHwnds.Count == 0)
                return;

            if (_taskbarList == null && !EnsureTaskbarListReady(out _))
                return;

            _switcherRestoreActive = true;
            nint foregroundBefore = Win32Interop.GetForegroundWindow();

            // Enumerate top-level windows in topmost->bottom order and re-add in reverse so the
            // topmost window is added last.
            List<nint> snapshot = new(_hiddenHwnds.Count);
            nint zwalk = Win32Interop.GetTopWindow(IntPtr.Zero);
            int walkGuard = 0;
            // 16384 caps the z-order walk so a changing window list cannot loop forever.
            while (zwalk != IntPtr.Zero && walkGuard++ < 16384)
            {
                if (_hiddenHwnds.Contains(zwalk))
                {
                    snapshot.Add(zwalk);
                    if (snapshot.Count == _hiddenHwnds.Count)
                        break;
                }

                zwalk = Win32Interop.GetWindow(zwalk, Win32Interop.GW_HWNDNEXT);
            }

            // Hidden windows not reached by the z-walk are appended in set order so every hidden
            // window is still re-added.
            if (snapshot.Count < _hiddenHwnds.Count)
            {
                foreach (nint h in _hiddenHwnds)
                {
                    if (!snapshot.Contains(h))
                        snapshot.Add(h);
                }
            }

            // Re-adding bottom-first puts the topmost window's tab in last, keeping the switcher
            // order close to the real stacking.
            for (int i = snapshot.Count - 1; i >= 0; i--)
            {
                nint h = snapshot[i];
                // Windows that have closed, hidden or cloaked are skipped but stay in the set; the
                // next sync removes or re-hides them.
                if (!Win32Interop.IsWindow(h) || !Win32Interop.IsWindowVisible(h) || Win32Interop.IsWindowCloaked(h))
                    continue;

                try
                {
                    _taskbarList.AddTab(h);
                }
                catch
                {
                }
            }

            // AddTab can disturb which tab is active, so the window that had focus before is
            // re-activated, unless it was the switcher itself.
            if (foregroundBefore != IntPtr.Zero && Win32Interop.IsWindow(foregroundBefore) && !IsTaskSwitcherWindow(foregroundBefore))
            {
                try
                {
                    _taskbarList.ActivateTab(foregroundBefore);
                }
                catch
                {
                }
            }

            // The end timer starts here so the guard is cleared even if no key-up or SWITCHEND
            // event ever arrives.
            _switcherEndTimer?.Start();
        }

        private void ScheduleSwitcherEndCheck()
        {
            _switcherEndTimer?.Stop();
            _switcherEndTimer?.Start();
        }

        private void OnSwitcherEndTimerTick(object? sender, EventArgs e)
        {
            _switcherEndTimer?.Stop();

            if (_disposed || !_switcherRestoreActive)
                return;

            nint fg = Win32Interop.GetForegroundWindow();
            // While Alt/Win is still held or a switcher window has focus, the switcher is assumed
            // open and the check re-arms every 95 ms.
            if (IsAltOrWinKeyDown() || IsTaskSwitcherWindow(fg))
            {
                _switcherEndTimer?.Start();
                return;
            }

            _switcherRestoreActive = false;
            // forceReassert is true so DeleteTab is issued again for every target, including those
            // still recorded as hidden whose tabs were re-added for the switcher.
            SyncRunningWindows(true);
        }

        private void OnWinEvent(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (_disposed || hwnd == IntPtr.Zero)
                return;

            // SWITCHSTART/SWITCHEND return early in all cases and never reach the debounce path.
            if (eventType == Win32Interop.EVENT_SYSTEM_SWITCHSTART)
            {
                if (_hiddenHwnds.Count > 0)
                    RestoreHiddenWindowsForSwitcher();
                return;
            }

            if (eventType == Win32Interop.EVENT_SYSTEM_SWITCHEND)
            {
                if (_switcherRestoreActive)
                    ScheduleSwitcherEndCheck();
                return;
            }

            // Non-window-object events with non-zero idObject are sub-object events (e.g. child
            // controls of a window). They never represent a new top-level window we need to
            // filter, and they occur at very high rates during UI automation -- we skip them
            // outright rather than debouncing, keeping the hook thin.
            if (eventType == Win32Interop.EVENT_OBJECT_SHOW && idObject != Win32Interop.OBJID_WINDOW)
            {
                return;
            }

            // A switcher window appearing or taking focus while windows are hidden triggers the
            // restore even if the key hook missed Alt+Tab.
            if (eventType == Win32Interop.EVENT_SYSTEM_FOREGROUND || eventType == Win32Interop.EVENT_OBJECT_SHOW)
            {
                if (_hiddenHwnds.Count > 0 && IsTaskSwitcherWindow(hwnd))
                {
                    RestoreHiddenWindowsForSwitcher();
                    return;
                }

                // While the switcher restore is active, foreground changes only reschedule the end
                // check and never start a normal sync, which would delete the restored tabs
                // mid-switch.
                if (_switcherRestoreActive && eventType == Win32Interop.EVENT_SYSTEM_FOREGROUND)
                {
                    ScheduleSwitcherEndCheck();
                    return;
                }
            }

            // Events arriving while the timer runs do not restart it, so a steady stream still
            // syncs at most every 75 ms.
            if (!_debounceTimer!.IsEnabled)
                _debounceTimer.Start();
        }

        /// <summary>
        /// Enumerate current top-level windows, compare process exe against the union of hide-enabled
        /// bins' item target paths, and DeleteTab / AddTab as appropriate.
        /// Also removes hidden windows that have vanished from the system and restores hidden
        /// windows that are no longer targeted.
        /// </summary>
        public void SyncRunningWindows(bool forceReassert = false)
        {
            if (_disposed) return;

            try
            {
                // Build a snapshot of hide-enabled bins' target path set.
                var enabledBins = new List<BinGroup>();
                // A bin takes part only when hiding is on, it is on or pinned to the taskbar, and
                // it has items; all others contribute no targets.
                foreach (BinGroup bin in _configService.Current?.Bins ?? Enumerable.Empty<BinGroup>())
                {
                    if (bin == null) continue;
                    if (!bin.HideRunningAppsOnTaskbar) continue;
                    if (!bin.IsEnabledOnTaskbar && !ShortcutService.IsBinPinnedOnTaskbar(bin)) continue;
                    if (bin.Items == null || bin.Items.Count == 0) continue;
                    enabledBins.Add(bin);
                }

                var targetFullPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var targetFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var targetPackagePrefixes = new List<string>();
                bool hideExplorerWindows = false;

                foreach (var bin in enabledBins)
                {
                    foreach (var item in bin.Items)
                    {
                        var resolved = ResolveItemExecutableTarget(item);
                        if (resolved == null)
                            continue;

                        if (resolved.IsExplorerExe)
                        {
                            hideExplorerWindows = true;
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(resolved.FullExePath))
                            targetFullPaths.Add(resolved.FullExePath!);

                        // Generic host exe names are left out of name matching because they run
                        // unrelated apps; such items can still match by full path.
                        if (!string.IsNullOrWhiteSpace(resolved.ExeFileName) && !GenericHostExeNames.Contains(resolved.ExeFileName!))
                            targetFileNames.Add(resolved.ExeFileName!);

                        if (!string.IsNullOrWhiteSpace(resolved.PackagePrefix)
                            && !targetPackagePrefixes.Contains(resolved.PackagePrefix!, StringComparer.OrdinalIgnoreCase))
                        {
                            targetPackagePrefixes.Add(resolved.PackagePrefix!);
                        }
                    }
                }

                bool hasTargets = targetFullPaths.Count > 0
                                  || targetFileNames.Count > 0
                                  || targetPackagePrefixes.Count > 0
                                  || hideExplorerWindows;
                EnsureKeyboardHookState(hasTargets);

                nint fgPeek = Win32Interop.GetForegroundWindow();
                bool fgChangedForPeek = fgPeek != _lastNotifiedFgHwnd;

                // With no targets and nothing hidden, no taskbar work is needed; the event still
                // fires on a foreground change so running views can refresh their foreground
                // state.
                if (!hasTargets && _hiddenHwnds.Count == 0)
                {
                    if (fgChangedForPeek || forceReassert)
                    {
                        _lastNotifiedFgHwnd = fgPeek;
                        RunningStateChanged?.Invoke();
                    }
                    return;
                }

                // Check switcher guard. If a hide-enabled bin went away (candidates empty) while the
                // switcher restore is active, collapse the guard back off before re-asserting, else
                // the guard stays stuck until Alt-Up and our re-sync gets shortcutted.
                if (_switcherRestoreActive)
                {
                    if (!hasTargets)
                    {
                        _switcherRestoreActive = false;
                        _switcherEndTimer?.Stop();
                    }
                    else if (IsAltOrWinKeyDown()
                             || IsTaskSwitcherWindow(fgPeek)
                             || Math.Abs(Environment.TickCount - _switcherLastActivityTick) < 260)
                    {
                        return;
                    }
                    else
                    {
                        // Fail-safe: keyboard hook can miss Alt-up; leave guard without trailing debounce.
                        _switcherRestoreActive = false;
                        // Once the guard is dropped without the end timer, tabs re-added for the
                        // switcher must be deleted again, so every target is re-asserted.
                        forceReassert = true;
                    }
                }

                if (!EnsureTaskbarListReady(out bool explorerRestarted))
                {
                    return;
                }

                bool hiddenSetChanged = false;

                // If Explorer restarted, the old tabs are gone, and anything we thought we had
                // hidden is already back. Forget those hwnds so we rebuild from current windows.
                if (explorerRestarted)
                {
                    if (_hiddenHwnds.Count > 0)
                        hiddenSetChanged = true;

                    // The new shell's taskbar already shows these windows, so clearing the set
                    // lets enumeration below DeleteTab them again.
                    _hiddenHwnds.Clear();
                }

                // Cache per-tick pid→exe resolution so the same pid is resolved only once
                // across many windows in a single tick.
                var pidExeCache = new Dictionary<uint, string>();

                // Validate previously hidden windows and give back the ones that are no longer targeted.
                if (_hiddenHwnds.Count > 0)
                {
                    foreach (nint hidden in _hiddenHwnds.ToList())
                    {
                        // Closed or hidden windows are just forgotten; no AddTab is sent for them.
                        if (!Win32Interop.IsWindow(hidden) || !Win32Interop.IsWindowVisible(hidden))
                        {
                            _hiddenHwnds.Remove(hidden);
                            hiddenSetChanged = true;
                            continue;
                        }

                        bool stillEligibleTarget = false;
                        if (hasTargets
                            && IsTaskbarEligibleAppWindow(hidden, _currentPid, out uint pidHidden, out string clsHidden)
                            && TryGetWindowProcessExe(hidden, pidHidden, pidExeCache, out string exeHiddenWindow))
                        {
                            stillEligibleTarget = DoesProcessMatchTargets(
                                exeHiddenWindow,
                                clsHidden,
                                targetFullPaths,
                                targetFileNames,
                                targetPackagePrefixes,
                                hideExplorerWindows);
                        }

                        if (!stillEligibleTarget)
                        {
                            // A cloaked window (another virtual desktop, for one) cannot be
                            // judged as a target, so it stays in the set until it uncloaks and is
                            // checked again; the taskbar does not re-add a deleted tab by itself.
                            if (Win32Interop.IsWindowCloaked(hidden))
                            {
                                continue;
                            }

                            try { _taskbarList!.AddTab(hidden); } catch { }

                            _hiddenHwnds.Remove(hidden);
                            hiddenSetChanged = true;
                            continue;
                        }

                    }
                }

                // With targets gone, every hidden window that is not cloaked was given back above,
                // so enumeration is skipped.
                if (!hasTargets)
                {
                    if (fgChangedForPeek || hiddenSetChanged || forceReassert)
                    {
                        _lastNotifiedFgHwnd = fgPeek;
                        RunningStateChanged?.Invoke();
                    }
                    return;
                }

                Win32Interop.EnumWindows((hwnd, _) =>
                {
                    if (!IsTaskbarEligibleAppWindow(hwnd, _currentPid, out uint pid, out string cls))
                        return true;

                    if (!TryGetWindowProcessExe(hwnd, pid, pidExeCache, out string exe))
                        return true;

                    if (DoesProcessMatchTargets(exe, cls, targetFullPaths, targetFileNames, targetPackagePrefixes, hideExplorerWindows))
                    {
                        // Re-assert DeleteTab when forced, because an external taskbar write can
                        // race with our hide and put the hwnd back in its list.
                        if (forceReassert || !_hiddenHwnds.Contains(hwnd))
                        {
                            try
                            {
                                int hr = _taskbarList!.DeleteTab(hwnd);
                                // A window is recorded as hidden only when DeleteTab returns S_OK,
                                // so a failed call is retried on the next sync.
                                if (hr == 0 && _hiddenHwnds.Add(hwnd))
                                {
                                    hiddenSetChanged = true;
                                }
                            }
                            catch
                            {
                                // DeleteTab can fail for exotic windows (tooltips, system overlays);
                                // we keep going rather than aborting the enumeration.
                            }
                        }
                    }

                    return true; // continue enumeration
                }, IntPtr.Zero);

                // RunningStateChanged fires only when the foreground changed, the hidden set
                // changed or a re-assert was forced, to keep idle polls from refreshing the UI
                // every 3 s.
                if (fgChangedForPeek || hiddenSetChanged || forceReassert)
                {
                    _lastNotifiedFgHwnd = fgPeek;
                    RunningStateChanged?.Invoke();
                }
            }
            catch
            {
                // Enumeration can throw during system shutdown / session teardown.
                // Swallow so the next poll can retry cleanly.
            }
        }

        /// <summary>
        /// Count likely unread/activity markers represented by a taskbar window title.
        /// Supports common browser/mail conventions such as "(5) Inbox" and "Inbox (5)".
        /// </summary>
        public static int ExtractUnreadCountFromTitle(string? title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return 0;

            // The leading "(n)" form is tried first; a trailing count is used only when no
            // positive leading one exists. Example: "(5) Inbox (2)" gives 5. A trailing "+" is
            // accepted, so "(99+) Mail" gives 99.
            Match leadingMatch = LeadingParenBadgeRegex.Match(title);
            // A zero badge such as "(0) Inbox" counts as no marker and falls through to the
            // trailing check.
            if (leadingMatch.Success && int.TryParse(leadingMatch.Groups[1].Value, out int leadingCount) && leadingCount > 0)
                return leadingCount;

            Match trailingMatch = TrailingParenBadgeRegex.Match(title);
            if (trailingMatch.Success && int.TryParse(trailingMatch.Groups[1].Value, out int trailingCount) && trailingCount > 0)
                return trailingCount;

            return 0;
        }

        /// <summary>
        /// Count visible/running window titles that carry an unread/activity marker.
        /// </summary>
        public static int GetUnreadCountForWindows(IEnumerable<RunningWindowEntry>? windows)
        {
            if (windows == null)
                return 0;

            int total = 0;
            foreach (RunningWindowEntry window in windows)
            {
                if (window == null || string.IsNullOrWhiteSpace(window.Title))
                    continue;

                // Counts are summed over windows, so two windows titled "(3) Inbox" and "Chat (2)"
                // give 5.
                total += ExtractUnreadCountFromTitle(window.Title);
            }

            return total;
        }

        /// <summary>
        /// For a given bin config, return every bin item that currently has at least one matching
        /// top-level window, along with all matching window hwnds. Empty list means "not running".
        /// </summary>
        public List<BinRunningAppSummary> GetRunningAppsForBin(BinGroup? bin)
        {
            List<BinRunningAppSummary> summaries = new();

            if (_disposed || bin?.Items == null || bin.Items.Count == 0)
                return summaries;

            var itemCandidates = new List<(BinItem Item, HashSet<string> Paths, HashSet<string> Names, List<string> Prefixes, bool ExplorerCabinet, List<RunningWindowEntry> Windows)>();
            foreach (var item in bin.Items)
            {
                if (item == null)
                    continue;

                var resolved = ResolveItemExecutableTarget(item);
                if (resolved == null)
                    continue;

                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var prefixes = new List<string>();

                if (!resolved.IsExplorerExe)
                {
                    if (!string.IsNullOrWhiteSpace(resolved.FullExePath))
                        paths.Add(resolved.FullExePath!);

                    if (!string.IsNullOrWhiteSpace(resolved.ExeFileName) && !GenericHostExeNames.Contains(resolved.ExeFileName!))
                        names.Add(resolved.ExeFileName!);

                    if (!string.IsNullOrWhiteSpace(resolved.PackagePrefix))
                        prefixes.Add(resolved.PackagePrefix!);
                }

                // Items whose only name is a generic host exe and that have no path or package are
                // dropped, since they cannot be matched.
                if (!resolved.IsExplorerExe && paths.Count == 0 && names.Count == 0 && prefixes.Count == 0)
                    continue;

                itemCandidates.Add((item, paths, names, prefixes, resolved.IsExplorerExe, new List<RunningWindowEntry>()));
            }

            if (itemCandidates.Count == 0)
                return summaries;

            nint fgHwnd = Win32Interop.GetForegroundWindow();
            var pidExeCache = new Dictionary<uint, string>();
            try
            {
                Win32Interop.EnumWindows((hwnd, _) =>
                {
                    if (!IsTaskbarEligibleAppWindow(hwnd, _currentPid, out uint pid, out string cls))
                        return true;

                    if (!TryGetWindowProcessExe(hwnd, pid, pidExeCache, out string exe))
                        return true;

                    string? titleCache = null;
                    bool minimized = false;
                    bool metaCached = false;

                    // One window can match several items; it is added to each, and its title and
                    // minimized state are read only once.
                    for (int i = 0; i < itemCandidates.Count; i++)
                    {
                        var cand = itemCandidates[i];
                        if (!DoesProcessMatchTargets(exe, cls, cand.Paths, cand.Names, cand.Prefixes, cand.ExplorerCabinet))
                            continue;

                        if (!metaCached)
                        {
                            titleCache = Win32Interop.GetWindowTextSafe(hwnd);
                            minimized = Win32Interop.IsIconic(hwnd);
                            metaCached = true;
                        }

                        // Untitled windows show the item name, so entries never have a blank
                        // title.
                        string displayTitle = string.IsNullOrWhiteSpace(titleCache) ? cand.Item.Name : titleCache!;
                        cand.Windows.Add(new RunningWindowEntry
                        {
                            Hwnd = hwnd,
                            Title = displayTitle,
                            IsForeground = hwnd == fgHwnd,
                            IsMinimized = minimized
                        });
                    }

                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }

            foreach (var candidate in itemCandidates)
            {
                if (candidate.Windows.Count == 0)
                    continue;

                summaries.Add(new BinRunningAppSummary
                {
                    Item = candidate.Item,
                    Windows = candidate.Windows,
                    IsForeground = candidate.Windows.Any(w => w.IsForeground && !w.IsMinimized)
                });
            }

            return summaries;
        }

        /// <summary>
        /// Multi-bin equivalent of GetRunningAppsForBin: returns ALL running bin items across every
        /// bin (keyed by bin id) in a single EnumWindows pass. Use this for once-per-tick UI refresh
        /// instead of calling GetRunningAppsForBin N times, each of which costs its own EnumWindows.
        /// </summary>
        public Dictionary<string, List<BinRunningAppSummary>> GetRunningAppsForBins(IList<BinGroup>? bins)
        {
            var result = new Dictionary<string, List<BinRunningAppSummary>>(StringComparer.OrdinalIgnoreCase);
            if (_disposed || bins == null || bins.Count == 0)
                return result;

            var candidates = new List<(string BinId, BinItem Item, HashSet<string> Paths, HashSet<string> Names, List<string> Prefixes, bool ExplorerCabinet, List<RunningWindowEntry> Windows)>();
            for (int i = 0; i < bins.Count; i++)
            {
                var bin = bins[i];
                // Bins without an id are skipped because the id is the result key; ids compare
                // case-insensitively.
                if (bin == null || string.IsNullOrWhiteSpace(bin.Id))
                    continue;
                if (bin.Items == null || bin.Items.Count == 0)
                    continue;

                for (int j = 0; j < bin.Items.Count; j++)
                {
                    var item = bin.Items[j];
                    if (item == null)
                        continue;

                    var resolved = ResolveItemExecutableTarget(item);
                    if (resolved == null)
                        continue;

                    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var prefixes = new List<string>();

                    if (!resolved.IsExplorerExe)
                    {
                        if (!string.IsNullOrWhiteSpace(resolved.FullExePath))
                            paths.Add(resolved.FullExePath!);

                        if (!string.IsNullOrWhiteSpace(resolved.ExeFileName) && !GenericHostExeNames.Contains(resolved.ExeFileName!))
                            names.Add(resolved.ExeFileName!);

                        if (!string.IsNullOrWhiteSpace(resolved.PackagePrefix))
                            prefixes.Add(resolved.PackagePrefix!);
                    }

                    if (!resolved.IsExplorerExe && paths.Count == 0 && names.Count == 0 && prefixes.Count == 0)
                        continue;

                    candidates.Add((bin.Id, item, paths, names, prefixes, resolved.IsExplorerExe, new List<RunningWindowEntry>()));
                }
            }

            if (candidates.Count == 0)
                return result;

            nint fgHwnd = Win32Interop.GetForegroundWindow();
            var pidExeCache = new Dictionary<uint, string>();
            try
            {
                Win32Interop.EnumWindows((hwnd, _) =>
                {
                    if (!IsTaskbarEligibleAppWindow(hwnd, _currentPid, out uint pid, out string cls))
                        return true;

                    if (!TryGetWindowProcessExe(hwnd, pid, pidExeCache, out string exe))
                        return true;

                    string? titleCache = null;
                    bool minimized = false;
                    bool metaCached = false;

                    for (int i = 0; i < candidates.Count; i++)
                    {
                        var cand = candidates[i];
                        if (!DoesProcessMatchTargets(exe, cls, cand.Paths, cand.Names, cand.Prefixes, cand.ExplorerCabinet))
                            continue;

                        if (!metaCached)
                        {
                            titleCache = Win32Interop.GetWindowTextSafe(hwnd);
                            minimized = Win32Interop.IsIconic(hwnd);
                            metaCached = true;
                        }

                        string displayTitle = string.IsNullOrWhiteSpace(titleCache) ? cand.Item.Name : titleCache!;
                        cand.Windows.Add(new RunningWindowEntry
                        {
                            Hwnd = hwnd,
                            Title = displayTitle,
                            IsForeground = hwnd == fgHwnd,
                            IsMinimized = minimized
                        });
                    }

                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (candidate.Windows.Count == 0)
                    continue;

                if (!result.TryGetValue(candidate.BinId, out var binSummaries))
                {
                    binSummaries = new List<BinRunningAppSummary>();
                    result[candidate.BinId] = binSummaries;
                }

                binSummaries.Add(new BinRunningAppSummary
                {
                    Item = candidate.Item,
                    Windows = candidate.Windows,
                    IsForeground = candidate.Windows.Any(w => w.IsForeground && !w.IsMinimized)
                });
            }

            return result;
        }

        /// <summary>
        /// Return all top-level windows (from any process) whose process exe matches the given
        /// bin item's target exe — regardless of whether those windows are currently hidden from
        /// the taskbar.
        /// </summary>
        public List<RunningWindowEntry> GetRunningWindowsForItem(BinItem? item)
        {
            var results = new List<RunningWindowEntry>();
            if (_disposed || item == null)
                return results;

            var resolved = ResolveItemExecutableTarget(item);
            if (resolved == null)
                return results;

            var singlePaths    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var singleNames    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var singlePackages = new List<string>();

            if (!resolved.IsExplorerExe)
            {
                if (!string.IsNullOrWhiteSpace(resolved.FullExePath))
                    singlePaths.Add(resolved.FullExePath!);

                if (!string.IsNullOrWhiteSpace(resolved.ExeFileName) && !GenericHostExeNames.Contains(resolved.ExeFileName!))
                    singleNames.Add(resolved.ExeFileName!);

                if (!string.IsNullOrWhiteSpace(resolved.PackagePrefix))
                    singlePackages.Add(resolved.PackagePrefix!);
            }

            if (!resolved.IsExplorerExe && singlePaths.Count == 0 && singleNames.Count == 0 && singlePackages.Count == 0)
                return results;

            // An explorer.exe item only matches folder windows, never the shell itself.
            var allowExplorerCabinet = resolved.IsExplorerExe;
            nint fgHwnd = Win32Interop.GetForegroundWindow();
            var pidExeCache = new Dictionary<uint, string>();

            try
            {
                Win32Interop.EnumWindows((hwnd, _) =>
                {
                    // Skip our own process windows and windows that would not get a taskbar button.
                    if (!IsTaskbarEligibleAppWindow(hwnd, _currentPid, out uint pid, out string cls))
                        return true;

                    if (!TryGetWindowProcessExe(hwnd, pid, pidExeCache, out string exe))
                        return true;

                    if (DoesProcessMatchTargets(exe, cls, singlePaths, singleNames, singlePackages, allowExplorerCabinet))
                    {
                        string title = Win32Interop.GetWindowTextSafe(hwnd);
                        results.Add(new RunningWindowEntry
                        {
                            Hwnd = hwnd,
                            Title = string.IsNullOrWhiteSpace(title) ? item.Name : title,
                            IsForeground = hwnd == fgHwnd,
                            IsMinimized = Win32Interop.IsIconic(hwnd)
                        });
                    }

                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }

            return results;
        }

        /// <summary>
        /// Resolve an item's effective exe target for matching, including shell:AppsFolder resolution
        /// and .lnk target extraction. For shell:AppsFolder targets, extracts the Store package prefix
        /// because the running process lives under C:\Program Files\WindowsApps\.
        /// </summary>
        private ResolvedTargetExe? ResolveItemExecutableTarget(BinItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.TargetPath))
                return null;

            if (item.Kind == BinItemKind.Folder || item.Kind == BinItemKind.WebUrl || BinItem.IsWebUrl(item.TargetPath))
                return null;

            string raw = item.TargetPath.Trim();
            // Kind is part of the key so the same path configured under two item kinds resolves
            // independently.
            string cacheKey = $"{item.Kind}|{raw}";
            if (_resolvedItemCache.TryGetValue(cacheKey, out var cached))
                return cached;

            string expanded = Environment.ExpandEnvironmentVariables(raw.Trim('"'));

            // shell:AppsFolder\PackageFamilyName!ApplicationId
            // For Store apps, the running host exe has a versioned package folder in its path,
            // so we store the package name prefix and use substring matching instead of exact exe compare.
            if (expanded.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase))
            {
                string inner = expanded.Substring("shell:AppsFolder\\".Length).Trim();
                int bangIdx = inner.IndexOf('!');
                string pfn = bangIdx > 0 ? inner.Substring(0, bangIdx) : inner;

                // Strip publisher hash: "Publisher.App_hash" -> "Publisher.App_"
                int lastUnderscore = pfn.LastIndexOf('_');
                // lastUnderscore > 2 keeps a prefix only when something precedes the underscore;
                // the trailing "_" stays so "Foo.App_" cannot also match "Foo.AppExtra_". A family
                // name without an underscore falls through to the extension checks below.
                string? prefix = lastUnderscore > 2 ? pfn.Substring(0, lastUnderscore + 1) : null;

                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    var shellResolved = new ResolvedTargetExe
                    {
                        SourceKey = cacheKey,
                        PackagePrefix = prefix,
                        IsExplorerExe = false
                    };
                    _resolvedItemCache[cacheKey] = shellResolved;
                    return shellResolved;
                }
            }

            string ext = Path.GetExtension(expanded)?.ToLowerInvariant() ?? string.Empty;
            ResolvedTargetExe? resolved = null;

            if (ext == ".exe")
            {
                string exeFileName = Path.GetFileName(expanded);
                // wt.exe is a launcher alias; the window belongs to WindowsTerminal.exe inside the
                // Store package, so both the real exe name and the package prefix are registered
                // to catch it.
                if (string.Equals(exeFileName, "wt.exe", StringComparison.OrdinalIgnoreCase))
                {
                    resolved = new ResolvedTargetExe
                    {
                        SourceKey = cacheKey,
                        FullExePath = SafeNormalizeFullPath(expanded),
                        ExeFileName = "WindowsTerminal.exe",
                        PackagePrefix = "Microsoft.WindowsTerminal_",
                        IsExplorerExe = false
                    };
                }
                else if (!string.IsNullOrWhiteSpace(exeFileName) && !string.Equals(exeFileName, "Bins.exe", StringComparison.OrdinalIgnoreCase))
                {
                    resolved = new ResolvedTargetExe
                    {
                        SourceKey = cacheKey,
                        FullExePath = SafeNormalizeFullPath(expanded),
                        ExeFileName = exeFileName,
                        IsExplorerExe = string.Equals(exeFileName, "explorer.exe", StringComparison.OrdinalIgnoreCase)
                    };
                }
            }
            else if (ext == ".lnk")
            {
                if (ShortcutService.TryResolveShortcutTarget(expanded, out string resolvedTarget, out string? shortcutArgs))
                {
                    string resolvedExt = Path.GetExtension(resolvedTarget)?.ToLowerInvariant() ?? string.Empty;
                    if (resolvedExt == ".exe")
                    {
                        string resolvedExeName = Path.GetFileName(resolvedTarget);
                        // Update.exe shortcuts start the real app via "--processStart"; matching
                        // on Update.exe would find nothing, so the effective exe name is taken
                        // from the arguments instead. FullExePath stays null because only the file
                        // name is known.
                        if (string.Equals(resolvedExeName, "Update.exe", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(shortcutArgs)
                            && TryExtractProcessStartExeName(shortcutArgs!, out string? effectiveExe))
                        {
                            resolved = new ResolvedTargetExe
                            {
                                SourceKey = cacheKey,
                                FullExePath = null,
                                ExeFileName = effectiveExe,
                                IsExplorerExe = false
                            };
                        }
                        else if (!string.IsNullOrWhiteSpace(resolvedExeName) && !string.Equals(resolvedExeName, "Bins.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            resolved = new ResolvedTargetExe
                            {
                                SourceKey = cacheKey,
                                FullExePath = SafeNormalizeFullPath(resolvedTarget),
                                ExeFileName = resolvedExeName,
                                IsExplorerExe = string.Equals(resolvedExeName, "explorer.exe", StringComparison.OrdinalIgnoreCase)
                            };
                        }
                    }
                }
            }

            // Null results are cached too, so a target that cannot be resolved is not retried on
            // every poll; the cache is never cleared, so a changed shortcut target keeps its first
            // resolution until restart.
            _resolvedItemCache[cacheKey] = resolved;
            return resolved;
        }

        /// <summary>
        /// Extract the effective exe name from an Update.exe command line.
        /// Handles: "--processStart App.exe" and "--processStart \"App.exe\" --process-start-args ...".
        /// </summary>
        private static bool TryExtractProcessStartExeName(string args, out string? exeName)
        {
            exeName = null;

            int idx = args.IndexOf("--processStart", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return false;

            // Example: "--processStart \"App.exe\" --process-start-args x" gives afterSwitch
            // "\"App.exe\" --process-start-args x", and the quoted branch extracts "App.exe".
            string afterSwitch = args.Substring(idx + "--processStart".Length).TrimStart();
            if (afterSwitch.StartsWith("--process-start-args", StringComparison.OrdinalIgnoreCase) || afterSwitch.Length == 0)
                return false;

            string extracted;
            if (afterSwitch[0] == '"')
            {
                int closeQuote = afterSwitch.IndexOf('"', 1);
                // closeQuote > 1 rejects an empty pair of quotes; with no closing quote the rest
                // of the string is used with quotes trimmed.
                extracted = closeQuote > 1 ? afterSwitch.Substring(1, closeQuote - 1) : afterSwitch.Trim('"');
            }
            else
            {
                int spaceIdx = afterSwitch.IndexOf(' ');
                extracted = spaceIdx > 0 ? afterSwitch.Substring(0, spaceIdx) : afterSwitch;
            }

            // Only the file name is kept, and it must end in ".exe"; anything else makes the item
            // unresolvable through this path.
            extracted = Path.GetFileName(extracted.Trim());
            if (!string.IsNullOrWhiteSpace(extracted)
                && extracted.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                exeName = extracted;
                return true;
            }

            return false;
        }

        private static string? SafeNormalizeFullPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                // On an invalid path the raw expanded string is returned so exact-path matching
                // can still succeed if the process reports the same text.
                return path;
            }
        }

        private static bool TryGetWindowProcessExe(nint hwnd, uint pid, Dictionary<uint, string> cache, out string exePath)
        {
            if (!TryGetCachedProcessExe(pid, cache, out exePath))
                return false;

            // UWP apps host their top-level window inside ApplicationFrameHost.exe. The real
            // app process owns the hosted Windows.UI.Core.CoreWindow child, so walking that
            // child gives us the target process pid even though the top-level HWND pid is AFH.
            if (string.Equals(Path.GetFileName(exePath), "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
            {
                nint coreWindow = Win32Interop.FindWindowExW(hwnd, IntPtr.Zero, "Windows.UI.Core.CoreWindow", null);
                if (coreWindow != IntPtr.Zero)
                {
                    Win32Interop.GetWindowThreadProcessId(coreWindow, out uint childPid);
                    if (childPid != 0 && childPid != pid && TryGetCachedProcessExe(childPid, cache, out string childExe))
                    {
                        exePath = childExe;
                    }
                }
            }

            // An empty executable path means the window is skipped by every caller.
            return !string.IsNullOrWhiteSpace(exePath);
        }

        private static bool TryGetCachedProcessExe(uint pid, Dictionary<uint, string> cache, out string exePath)
        {
            if (cache.TryGetValue(pid, out exePath))
                return !string.IsNullOrWhiteSpace(exePath);

            Win32Interop.TryGetProcessExecutablePath(pid, out exePath);
            // Failed lookups are cached as well, so one inaccessible process is queried only once
            // per enumeration.
            cache[pid] = exePath;
            return !string.IsNullOrWhiteSpace(exePath);
        }

        private static bool DoesProcessMatchTargets(
            string processExePath,
            string windowClassName,
            HashSet<string> targetFullPaths,
            HashSet<string> targetFileNames,
            List<string> targetPackagePrefixes,
            bool matchExplorerCabinet)
        {
            if (string.IsNullOrWhiteSpace(processExePath))
                return false;

            string processName = Path.GetFileName(processExePath);
            if (string.IsNullOrWhiteSpace(processName))
                return false;

            // explorer.exe owns the taskbar and desktop as well as folder windows; only
            // CabinetWClass folder windows ever match, and only when an item targets explorer.exe.
            // Explorer never matches by path or name.
            if (string.Equals(processName, "explorer.exe", StringComparison.OrdinalIgnoreCase))
            {
                return matchExplorerCabinet &&
                       string.Equals(windowClassName, "CabinetWClass", StringComparison.OrdinalIgnoreCase);
            }

            if (targetFullPaths != null && targetFullPaths.Contains(processExePath))
                return true;

            if (targetFileNames != null && targetFileNames.Contains(processName))
                return true;

            // Store/UWP apps: process runs from \WindowsApps\<PFN><version>__<pubhash>\<exe>
            if (targetPackagePrefixes != null && targetPackagePrefixes.Count > 0
                && processExePath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                for (int i = 0; i < targetPackagePrefixes.Count; i++)
                {
                    // The leading backslash anchors the prefix to the start of a path segment, so
                    // a prefix only matches a WindowsApps folder name that begins with it, not
                    // text in the middle of one.
                    if (processExePath.IndexOf(@"\" + targetPackagePrefixes[i], StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            return false;
        }

        private static bool IsTaskbarEligibleAppWindow(nint hwnd, uint currentPid, out uint pid, out string? className)
        {
            pid = 0;
            className = null;

            if (hwnd == IntPtr.Zero || !Win32Interop.IsWindow(hwnd) || !Win32Interop.IsWindowVisible(hwnd))
                return false;

            // A cloaked window still *exists* (shell-hidden hosts, suspended UWP frames) but
            // should not participate in hide-from-taskbar or taskbar enumeration at all.
            if (Win32Interop.IsWindowCloaked(hwnd))
                return false;

            long exStyle = Win32Interop.GetWindowLongPtrW(hwnd, Win32Interop.GWL_EXSTYLE).ToInt64();
            bool explicitAppWindow = (exStyle & Win32Interop.WS_EX_APPWINDOW) != 0;
            // Tool windows never get a taskbar button unless WS_EX_APPWINDOW forces one.
            if ((exStyle & Win32Interop.WS_EX_TOOLWINDOW) != 0 && !explicitAppWindow)
                return false;

            // Owner-only windows are usually secondary helpers unless explicitly taskbar-forced.
            if (Win32Interop.GetWindow(hwnd, Win32Interop.GW_OWNER) != IntPtr.Zero && !explicitAppWindow)
                return false;

            // Require a real title unless the window explicitly requested taskbar presence.
            if (!explicitAppWindow && Win32Interop.GetWindowTextLengthW(hwnd) <= 0)
                return false;

            Win32Interop.GetWindowThreadProcessId(hwnd, out pid);
            // Windows of this process are excluded so the launcher never hides its own UI.
            if (pid == 0 || pid == currentPid)
                return false;

            className = Win32Interop.GetWindowClassNameSafe(hwnd);
            // Shell surfaces such as the taskbar, desktop and switcher hosts are never treated as
            // app windows.
            if (!string.IsNullOrEmpty(className) && ExcludedWindowClasses.Contains(className))
                return false;

            return true;
        }

        private bool EnsureTaskbarListReady(out bool explorerRestarted)
        {
            explorerRestarted = false;
            nint shell = Win32Interop.FindWindowExW(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            if (shell == IntPtr.Zero)
            {
                // No taskbar window means no shell to talk to; callers abort the sync and retry on
                // a later tick.
                return false;
            }

            // A different Shell_TrayWnd handle means the shell was recreated; the caller uses this
            // to forget hidden handles because the new taskbar has re-added them.
            if (_lastShellTrayHwnd != IntPtr.Zero && _lastShellTrayHwnd != shell)
            {
                explorerRestarted = true;
            }

            _lastShellTrayHwnd = shell;

            // The ITaskbarList instance is kept across a shell restart; only the tray handle is
            // refreshed.
            if (_taskbarList != null)
                return true;

            try
            {
                var tl = Win32Interop.CreateTaskbarList();
                // HrInit must succeed before any tab call; on failure the object is released and
                // creation is retried on the next call.
                if (tl.HrInit() == 0)
                {
                    _taskbarList = tl;
                    return true;
                }
                else
                {
                    Marshal.ReleaseComObject(tl);
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Restore every hidden window to the taskbar. Called on Bins exit and on Hide toggle off.
        /// Safe to call repeatedly; no-op when nothing was hidden.
        /// </summary>
        public void RestoreAllHiddenWindows()
        {
            _switcherRestoreActive = false;
            try { _switcherEndTimer?.Stop(); } catch { }

            // With nothing hidden this returns before touching COM, so repeated calls are cheap;
            // the switcher guard is still reset above.
            if (_hiddenHwnds.Count == 0) return;

            if (_taskbarList != null || EnsureTaskbarListReady(out _))
            {
                // Snapshot iteration so the set can change safely meanwhile. Cloaked windows, such
                // as those on another virtual desktop, get their tab back too, since nothing tracks
                // them after the set is cleared.
                foreach (nint hwnd in _hiddenHwnds.ToList())
                {
                    if (!Win32Interop.IsWindow(hwnd) || !Win32Interop.IsWindowVisible(hwnd))
                        continue;

                    try
                    {
                        _taskbarList!.AddTab(hwnd);
                    }
                    catch
                    {
                        // AddTab can throw for windows that cannot get a live hwnd at the moment; keep
                        // the rest of the restore loop alive rather than leaving Bins' state torn.
                    }
                }
            }

            // The set is cleared even if the taskbar list could not be obtained or AddTab failed,
            // so those windows are no longer tracked.
            _hiddenHwnds.Clear();
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set first so hook callbacks and timer ticks already queued become
            // no-ops.
            _disposed = true;

            try { _debounceTimer?.Stop(); } catch { }
            try { _pollTimer?.Stop(); } catch { }
            try { _switcherEndTimer?.Stop(); } catch { }

            if (_keyboardHook != IntPtr.Zero)
            {
                try { Win32Interop.UnhookWindowsHookEx(_keyboardHook); } catch { }
                _keyboardHook = IntPtr.Zero;
            }

            if (_showHook != IntPtr.Zero) { Win32Interop.UnhookWinEvent(_showHook); _showHook = IntPtr.Zero; }
            if (_foregroundHook != IntPtr.Zero) { Win32Interop.UnhookWinEvent(_foregroundHook); _foregroundHook = IntPtr.Zero; }
            if (_minimizeEndHook != IntPtr.Zero) { Win32Interop.UnhookWinEvent(_minimizeEndHook); _minimizeEndHook = IntPtr.Zero; }
            if (_switchHook != IntPtr.Zero) { Win32Interop.UnhookWinEvent(_switchHook); _switchHook = IntPtr.Zero; }

            // Restore runs after all hooks and timers stop, so no event can re-hide windows while
            // they are being given back, and before the COM object is released because it needs
            // it.
            RestoreAllHiddenWindows();

            if (_taskbarList != null)
            {
                try { Marshal.ReleaseComObject(_taskbarList); } catch { }
                _taskbarList = null;
            }
        }

        private sealed class ResolvedTargetExe
        {
            public string? SourceKey { get; set; }
            public string? FullExePath { get; set; }
            public string? ExeFileName { get; set; }
            public string? PackagePrefix { get; set; }
            public bool IsExplorerExe { get; set; }
        }
    }
}
