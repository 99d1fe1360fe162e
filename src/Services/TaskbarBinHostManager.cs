/*
 * Gives each enabled bin its own taskbar button by creating an off-screen, minimized top-level
 * window for it. Once the bin is pinned, the pinned shortcut stands in for that window and the
 * window is destroyed. Pin changes are picked up by two FileSystemWatchers and a registry-stamp
 * poll. All of them feed one debounced reconcile on the dispatcher, which updates
 * IsEnabledOnTaskbar, saves the config and rescans the taskbar. UI Automation scans run on worker
 * threads and fill lock-guarded caches of button rectangles, which the 110 ms hover timer and the
 * public rect queries read. The window procedure turns restore, activation and close messages into
 * events, and every event is raised on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using WinBins.Interop;
using WinBins.Models;
using Microsoft.Win32;
using Point = System.Drawing.Point;

namespace WinBins.Services
{
    /// <summary>
    /// Owns native windows, icon handles, timers and watchers, so Dispose must run to stop the
    /// timers and destroy every host window.
    /// </summary>
    public class TaskbarBinHostManager : IDisposable
    {
        private const string WindowClassName = "WinBins_TaskbarHost_WndClass";

        /// <summary>
        /// Forces a taskbar button for the host window even though it has no owner and sits
        /// off-screen.
        /// </summary>
        private const int WS_EX_APPWINDOW = 0x00040000;
        /// <summary>
        /// Sent to a minimized window before it is restored; WndProc answers zero so the window
        /// stays minimized and the request becomes a click.
        /// </summary>
        private const int WM_QUERYOPEN = 0x0013;
        /// <summary>
        /// Shows the window minimized without activating it, so creating or re-minimizing a host
        /// never steals focus.
        /// </summary>
        private const int SW_SHOWMINNOACTIVE = 7;
        private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

        private readonly ConfigService _configService;
        private readonly IconService _iconService;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Kept in a field for the manager's lifetime because the registered window class holds
        /// only a native pointer to this delegate.
        /// </summary>
        private readonly Win32Interop.WndProcDelegate _wndProcDelegate;

        /// <summary>
        /// Guards both caches below, which worker-thread scans read and replace while the
        /// dispatcher reads them.
        /// </summary>
        private readonly object _buttonRectsLock = new object();
        /// <summary>
        /// Replaced as a whole by each finished full scan and patched in place by the fast refresh;
        /// keys are bin ids, values are screen rectangles of the matching taskbar buttons.
        /// </summary>
        private Dictionary<string, Rect> _cachedButtonRects = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UI Automation elements from the last full scan, reused by the fast refresh so it can
        /// re-read bounds without searching the tray again.
        /// </summary>
        private Dictionary<string, AutomationElement> _cachedButtonElements = new Dictionary<string, AutomationElement>(StringComparer.OrdinalIgnoreCase);

        // PERFORMANCE OPTIMIZATION: FileSystemWatcher debounce to prevent constant rebuilding
        private DispatcherTimer _pinSyncDebounceTimer;
        /// <summary>
        /// Второй проход без новых событий ФС: Windows пишет .lnk в разном порядке и часто
        /// обновляет реестр taskband позже появления ярлыка.
        /// </summary>
        private DispatcherTimer _pinFollowUpTimer;
        /// <summary>
        /// Watches the explicit UserPinned taskbar folder; stays null when the folder is missing or
        /// the watcher fails to start.
        /// </summary>
        private FileSystemWatcher _pinnedWatcher;
        private FileSystemWatcher _implicitPinnedWatcher;

        /// <summary>
        /// Опрос HKCU taskband pin-stamp: при каждом изменении — снова синхронизируем ярлыки бинов
        /// с панелью.
        /// </summary>
        private DispatcherTimer _taskbandStampTimer;
        /// <summary>
        /// Last value read from the taskband pin stamp; a poll that reads a different value
        /// triggers a pin sync.
        /// </summary>
        private long _lastTaskbandStamp;

        /// <summary>
        /// Polls cursor and mouse-button state every 110 ms to detect hover and drag over bin
        /// buttons.
        /// </summary>
        private readonly DispatcherTimer _hoverMonitorTimer;
        /// <summary>
        /// Held in a field so Dispose can unsubscribe the same delegate instance from SystemEvents.
        /// </summary>
        private readonly EventHandler _displaySettingsChangedHandler;

        // Set while we write our own shortcuts so the FileSystemWatcher events fired by those
        // writes do not schedule another pin sync.
        private volatile bool _suppressWatcherEvents;

        /// <summary>
        /// True while a fast rect refresh runs on a worker; it is set by the caller and cleared in
        /// the worker's finally.
        /// </summary>
        private volatile bool _fastRefreshingRects;
        /// <summary>
        /// Environment.TickCount of the last stored full scan; readers compare it through Math.Abs
        /// of the difference.
        /// </summary>
        private long _lastButtonRectScanTick;
        /// <summary>
        /// Bin id under the cursor on the previous hover tick, or null when the cursor is off the
        /// taskbar or over no bin.
        /// </summary>
        private string _hoveredBinId;
        private int _hoverEnterTick;
        /// <summary>
        /// Set once a hover or peek has fired for the current stay on one button, so a stay fires
        /// at most once.
        /// </summary>
        private bool _hoverFiredForCurrentStay;
        /// <summary>
        /// True when the left button was already down while the cursor was outside the tray; this
        /// marks a drag that entered the taskbar.
        /// </summary>
        private bool _wasLeftButtonDownOutsideTray;

        /// <summary>
        /// Raised on the dispatcher with the cursor position read when the host window received the
        /// click message.
        /// </summary>
        public event Action<BinGroup, Point> BinTaskbarIconClicked;
        /// <summary>
        /// The bool is true when the trigger came from a drag that started outside the taskbar
        /// rather than from plain hover.
        /// </summary>
        public event Action<BinGroup, Point, bool> BinTaskbarHoverTriggered;
        public event Action<BinGroup, Point> BinTaskbarPeekTriggered;
        public event Action TaskbarButtonRectsUpdated;
        public event Action BinClosedFromTaskbar;
        public event Action TaskbarPinStateChanged;

        /// <summary>
        /// Per-bin record of the native host window and the state applied to it; CreateHost fills
        /// it and DestroyHost releases its handles.
        /// </summary>
        private class HostedBinWindow
        {
            public string BinId;
            public IntPtr Hwnd;
            public IntPtr CurrentBigIconHandle;
            public IntPtr CurrentSmallIconHandle;
            /// <summary>
            /// Icon signature the window was built with; RefreshBin rebuilds the window when the
            /// bin's current signature differs.
            /// </summary>
            public string AppliedIconSignature;
            public string AppliedAumid;
            /// <summary>
            /// Tick of the last click notification, used to drop repeated messages within 160 ms.
            /// </summary>
            public long LastTriggerTick;
        }

        /// <summary>
        /// Both maps point to the same HostedBinWindow objects; CreateHost adds to both and
        /// DestroyHost removes from both.
        /// </summary>
        private readonly Dictionary<string, HostedBinWindow> _byBinId = new Dictionary<string, HostedBinWindow>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<IntPtr, HostedBinWindow> _byHwnd = new Dictionary<IntPtr, HostedBinWindow>();
        /// <summary>
        /// Set after the first registration attempt, so RegisterClassExW runs at most once per
        /// manager.
        /// </summary>
        private bool _classRegistered;
        /// <summary>
        /// Бины, которые были замечены закреплёнными на панели задач в текущей сессии.
        /// Нужен, чтобы перевести IsEnabledOnTaskbar в false при их откреплении.
        /// </summary>
        private readonly HashSet<string> _knownPinnedBinIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True while an asynchronous full scan runs; it blocks a second full scan and any fast
        /// refresh.
        /// </summary>
        private bool _capturingOrder;

        public TaskbarBinHostManager(ConfigService configService, IconService iconService, Dispatcher dispatcher)
        {
            _configService = configService;
            _iconService = iconService;
            _dispatcher = dispatcher;

            // Must be assigned before EnsureWindowClassRegistered reads it into the class
            // structure.
            _wndProcDelegate = WndProc;

            // PERFORMANCE OPTIMIZATION: Debounce file events to prevent constant rebuilding
            _pinSyncDebounceTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(260)
            };
            // Each SchedulePinnedSync restarts this 260 ms timer, so a burst of file events yields
            // one reconcile 260 ms after the last event.
            _pinSyncDebounceTimer.Tick += PinSyncDebounceTimer_Tick;

            // Runs a second reconcile 950 ms after the last scheduling call; it is restarted
            // together with the debounce timer.
            _pinFollowUpTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(950)
            };
            _pinFollowUpTimer.Tick += (_, __) =>
            {
                // Stopped before the reconcile so it fires only once per scheduling burst.
                _pinFollowUpTimer.Stop();
                ReconcilePinnedBins();
            };

            // Seeded from the current stamp so the first poll does not treat the existing state as
            // a change.
            _lastTaskbandStamp = ShortcutService.GetTaskbandPinStamp();
            _taskbandStampTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            _taskbandStampTimer.Tick += (_, __) =>
            {
                // Runs every 1.5 s; the cache is invalidated here and again inside
                // SchedulePinnedSync.
                long current = ShortcutService.GetTaskbandPinStamp();
                if (current != _lastTaskbandStamp)
                {
                    _lastTaskbandStamp = current;
                    ShortcutService.InvalidatePinnedCache();
                    SchedulePinnedSync();
                }
            };
            _taskbandStampTimer.Start();

            // Input priority keeps the hover poll responsive relative to the Background-priority
            // pin timers.
            _hoverMonitorTimer = new DispatcherTimer(DispatcherPriority.Input, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(110)
            };
            _hoverMonitorTimer.Tick += HoverMonitorTimer_Tick;
            _hoverMonitorTimer.Start();

            _displaySettingsChangedHandler = (_, __) =>
            {
                // Display changes move taskbar buttons, so a forced rescan is queued on the
                // dispatcher.
                _dispatcher.BeginInvoke(new Action(() => CaptureTaskbarOrderAsync(forceRectScan: true)));
            };
            // A failure to subscribe is swallowed, so the manager still works without
            // display-change rescans.
            try { SystemEvents.DisplaySettingsChanged += _displaySettingsChangedHandler; }
            catch { }

            InitializePinnedFolderWatcher();
        }

        /// <summary>
        /// Called on the dispatcher only; the file watcher handlers marshal here through
        /// BeginInvoke.
        /// </summary>
        private void SchedulePinnedSync()
        {
            // Сбрасываем кеш закреплённых ярлыков, чтобы ReconcilePinnedBins читал актуальное состояние.
            ShortcutService.InvalidatePinnedCache();
            // Stop and Start restart the interval, which is what turns repeated calls into a
            // debounce.
            _pinSyncDebounceTimer.Stop();
            _pinSyncDebounceTimer.Start();

            // Второй проход через ~0.95 с — закрывает поздние записи .lnk / реестра taskband.
            _pinFollowUpTimer.Stop();
            _pinFollowUpTimer.Start();
        }

        private FileSystemEventHandler _implicitWatcherEventHandler;

        /// <summary>
        /// Each folder is watched independently; a missing folder or a failure for one leaves the
        /// other watcher intact.
        /// </summary>
        private void InitializePinnedFolderWatcher()
        {
            // Same handler for both watchers: schedules ReconcilePinnedBins via the debounce timer, but
            // skips the schedule while _suppressWatcherEvents is set by our own shortcut writes.
            FileSystemEventHandler sharedHandler = (_, __) =>
            {
                // Watcher events arrive on thread-pool threads, so the flag is volatile and the
                // work is posted to the dispatcher.
                if (_suppressWatcherEvents)
                    return;
                _dispatcher.BeginInvoke(new Action(SchedulePinnedSync));
            };
            RenamedEventHandler renameHandler = (_, __) =>
            {
                if (_suppressWatcherEvents)
                    return;
                _dispatcher.BeginInvoke(new Action(SchedulePinnedSync));
            };

            // Explicit user-pinned shortcuts live in the UserPinned\TaskBar folder.
            try
            {
                string taskbarFolder = ShortcutService.GetUserPinnedTaskbarFolder();
                if (Directory.Exists(taskbarFolder))
                {
                    // Only .lnk files in the top folder are watched; creates, deletes, renames,
                    // size and write changes all schedule a sync.
                    _pinnedWatcher = new FileSystemWatcher(taskbarFolder, "*.lnk")
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        EnableRaisingEvents = true
                    };
                    _pinnedWatcher.Created += sharedHandler;
                    _pinnedWatcher.Changed += sharedHandler;
                    _pinnedWatcher.Deleted += sharedHandler;
                    _pinnedWatcher.Renamed += renameHandler;
                }
            }
            catch { }

            // Implicit app shortcuts also record taskbar pins; watching that subtree lets us re-sync
            // whenever Explorer changes those pin records.
            try
            {
                string implicitFolder = ShortcutService.GetImplicitAppShortcutsFolder();
                if (Directory.Exists(implicitFolder))
                {
                    // Subdirectories are included and DirectoryName is in the filter, so changes
                    // in nested folders also schedule a sync.
                    _implicitPinnedWatcher = new FileSystemWatcher(implicitFolder, "*.lnk")
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                                       | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        EnableRaisingEvents = true
                    };
                    _implicitPinnedWatcher.Created += sharedHandler;
                    _implicitPinnedWatcher.Changed += sharedHandler;
                    _implicitPinnedWatcher.Deleted += sharedHandler;
                    _implicitPinnedWatcher.Renamed += renameHandler;
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops the one-shot debounce before reconciling, so the tick fires once per burst.
        /// </summary>
        private void PinSyncDebounceTimer_Tick(object sender, EventArgs e)
        {
            _pinSyncDebounceTimer.Stop();
            ReconcilePinnedBins();
        }

        /// <summary>
        /// Walks every configured bin and compares its pinned state with the bins seen pinned this
        /// session. A newly pinned bin is marked enabled, and its host window gives way to the
        /// shortcut. A bin seen pinned earlier but no longer pinned is disabled and cleaned up.
        /// Example: bin A pinned with a host window loses the window and gets fresh shortcuts; bin
        /// B, known pinned and now unpinned, is disabled and loses its shortcut and jump list; an
        /// unknown unpinned bin is left alone.
        /// </summary>
        private void ReconcilePinnedBins()
        {
            var bins = _configService.Current?.Bins;
            if (bins == null) return;

            bool cfgChanged = false;

            foreach (var bin in bins)
            {
                if (ShortcutService.IsBinPinnedOnTaskbar(bin))
                {
                    _knownPinnedBinIds.Add(bin.Id);

                    if (!bin.IsEnabledOnTaskbar)
                    {
                        bin.IsEnabledOnTaskbar = true;
                        cfgChanged = true;
                    }

                    // The pinned shortcut now shows the button, so the separate host window is
                    // destroyed to avoid a second button.
                    if (_byBinId.ContainsKey(bin.Id))
                    {
                        DestroyHost(bin.Id);
                        SyncShortcutsGuarded(bin);
                    }
                }
                else if (_knownPinnedBinIds.Remove(bin.Id))
                {
                    // Раньше бин был закреплён, теперь нет — пользователь открепил его с панели задач.
                    if (bin.IsEnabledOnTaskbar)
                    {
                        bin.IsEnabledOnTaskbar = false;
                        cfgChanged = true;
                    }

                    DestroyHost(bin.Id);
                    // Also remove the bin's shortcut and jump list.
                    ShortcutService.RemoveStartMenuShortcut(bin.Id);
                    JumpListService.DeleteBinJumpList(ShortcutService.ResolveActiveAppUserModelId(bin));
                }
            }

            // Saved once after the loop rather than per bin.
            if (cfgChanged)
                _configService.Save();

            // Runs on every reconcile, whether or not anything changed, so listeners always see
            // the end of a pin-sync pass.
            JumpListService.SyncManagerJumpList(_configService, _iconService);
            CaptureTaskbarOrderAsync(forceRectScan: true);
            TaskbarPinStateChanged?.Invoke();
        }

        /// <summary>
        /// Raises the suppression flag around the shortcut and jump-list writes; finally lowers it
        /// even when a write throws.
        /// </summary>
        private void SyncShortcutsGuarded(BinGroup bin)
        {
            _suppressWatcherEvents = true;
            try
            {
                string icoPath = _iconService.EnsureBinIcoFile(bin);
                string aumid = ShortcutService.ResolveActiveAppUserModelId(bin);
                ShortcutService.SyncStartMenuAndPinnedShortcuts(bin, icoPath, aumid);
                JumpListService.SyncBinJumpList(_configService, _iconService, bin, aumid);
            }
            finally
            {
                _suppressWatcherEvents = false;
            }
        }

        /// <summary>
        /// Registers the shared window class for all host windows on first use.
        /// </summary>
        private void EnsureWindowClassRegistered()
        {
            if (_classRegistered) return;

            Win32Interop.WNDCLASSEXW wndClass = new Win32Interop.WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf(typeof(Win32Interop.WNDCLASSEXW)),
                style = 0,
                lpfnWndProc = _wndProcDelegate,
                cbClsExtra = 0,
                cbWndExtra = 0,
                hInstance = Win32Interop.GetModuleHandleW(null),
                hIcon = IntPtr.Zero,
                hCursor = IntPtr.Zero,
                hbrBackground = IntPtr.Zero,
                lpszMenuName = null,
                lpszClassName = WindowClassName,
                hIconSm = IntPtr.Zero
            };

            // The return value is not checked; the flag is set either way, so registration is
            // attempted only once.
            Win32Interop.RegisterClassExW(ref wndClass);
            _classRegistered = true;
        }

        /// <summary>
        /// Full rebuild: records pinned bins as enabled, drops hosts of bins no longer enabled,
        /// then refreshes each enabled bin in taskbar order.
        /// </summary>
        public void SyncAllBins()
        {
            EnsureWindowClassRegistered();

            var bins = _configService.Current?.Bins ?? new List<BinGroup>();

            bool cfgChanged = false;
            foreach (var bin in bins)
            {
                if (ShortcutService.IsBinPinnedOnTaskbar(bin))
                {
                    _knownPinnedBinIds.Add(bin.Id);
                    if (!bin.IsEnabledOnTaskbar)
                    {
                        bin.IsEnabledOnTaskbar = true;
                        cfgChanged = true;
                    }
                }
            }
            if (cfgChanged)
                _configService.Save();

            // Taken after the pinned pass, so bins just switched on there count as active.
            HashSet<string> activeIds = new HashSet<string>(
                bins.Where(b => b.IsEnabledOnTaskbar).Select(b => b.Id),
                StringComparer.OrdinalIgnoreCase
            );

            // ToList snapshots the keys because DestroyHost removes entries from _byBinId during
            // the loop.
            foreach (string id in _byBinId.Keys.Where(id => !activeIds.Contains(id)).ToList())
            {
                DestroyHost(id);
                ShortcutService.RemoveStartMenuShortcut(id);
            }

            // Bins are sorted by TaskbarOrder, with config position breaking ties, and
            // int.MaxValue marks an unset order. An unset bin takes its position in this sorted
            // list. Example: A order 0, B unset, C order 1 sorts to A, C, B, so B gets 2.
            int orderFallback = 0;
            foreach (var bin in bins.Select((b, idx) => new { Bin = b, OriginalIdx = idx })
                                    .Where(x => x.Bin.IsEnabledOnTaskbar)
                                    .OrderBy(x => x.Bin.TaskbarOrder)
                                    .ThenBy(x => x.OriginalIdx)
                                    .Select(x => x.Bin)
                                    .ToList())
            {
                if (bin.TaskbarOrder == int.MaxValue)
                    bin.TaskbarOrder = orderFallback;

                orderFallback++;
                RefreshBin(bin);
            }

            JumpListService.SyncManagerJumpList(_configService, _iconService);
            CaptureTaskbarOrderAsync(forceRectScan: true);
        }

        /// <summary>
        /// Chooses one of four paths. A pinned bin drops its host window and syncs shortcuts. A
        /// disabled bin drops its window, shortcut and jump list. A bin without a host gets a new
        /// one. Otherwise the host is rebuilt on an icon change or updated in place.
        /// </summary>
        public void RefreshBin(BinGroup bin)
        {
            if (bin == null) return;

            EnsureWindowClassRegistered();

            if (ShortcutService.IsBinPinnedOnTaskbar(bin))
            {
                _knownPinnedBinIds.Add(bin.Id);
                DestroyHost(bin.Id);
                SyncShortcutsGuarded(bin);
                return;
            }

            if (!bin.IsEnabledOnTaskbar)
            {
                DestroyHost(bin.Id);
                ShortcutService.RemoveStartMenuShortcut(bin.Id);
                JumpListService.DeleteBinJumpList(ShortcutService.ResolveActiveAppUserModelId(bin));
                return;
            }

            // The signature reflects the bin's icon inputs; any ordinal difference from the
            // applied one forces a full window rebuild.
            string newSignature = IconService.ComputeIconSignature(bin);

            if (!_byBinId.TryGetValue(bin.Id, out HostedBinWindow host))
            {
                CreateHost(bin, newSignature);
                return;
            }

            if (!string.Equals(host.AppliedIconSignature, newSignature, StringComparison.Ordinal))
            {
                DestroyHost(bin.Id);
                CreateHost(bin, newSignature);
                return;
            }

            // Same icon, so only the title, the cached DWM previews and the jump list are
            // refreshed, keeping the window handle and its button.
            Win32Interop.SetWindowTextW(host.Hwnd, bin.Name ?? "Bin");
            // Makes DWM request new thumbnails, which arrive as WM_DWMSENDICONICTHUMBNAIL in
            // WndProc.
            Win32Interop.DwmInvalidateIconicBitmaps(host.Hwnd);

            JumpListService.SyncBinJumpList(_configService, _iconService, bin, host.AppliedAumid);
        }

        /// <summary>
        /// Creates the 1×1 window at -32000,-32000, writes its shortcuts and jump list, and records
        /// it in both maps. It then sets the DWM attributes, the AppUserModel properties and the
        /// icons, and finally shows it minimized.
        /// </summary>
        private void CreateHost(BinGroup bin, string iconSignature)
        {
            const uint Ws_style = Win32Interop.WS_BORDER | Win32Interop.WS_DLGFRAME | Win32Interop.WS_MINIMIZEBOX | Win32Interop.WS_SYSMENU;
            IntPtr hwnd = Win32Interop.CreateWindowExW(
                WS_EX_APPWINDOW,
                WindowClassName,
                bin.Name ?? "Bin",
                Ws_style,
                -32000, -32000, 1, 1,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Interop.GetModuleHandleW(null),
                IntPtr.Zero);

            // If creation fails, nothing is recorded, so the next RefreshBin tries again.
            if (hwnd == IntPtr.Zero) return;

            string icoPath = _iconService.EnsureBinIcoFile(bin);
            string exePath = Assembly.GetExecutingAssembly().Location;
            // The relaunch command passed to the window's AppUserModel properties opens this bin
            // through the --bin argument.
            string cmd = $"\"{exePath}\" --bin \"{bin.Id}\"";
            string aumid = ShortcutService.ResolveActiveAppUserModelId(bin);

            // Wrap .lnk creation/update in the suppression window so the FileSystemWatcher
            // events fired by our own writes do not trigger another pin sync.
            try
            {
                _suppressWatcherEvents = true;
                ShortcutService.SyncStartMenuAndPinnedShortcuts(bin, icoPath, aumid);
                JumpListService.SyncBinJumpList(_configService, _iconService, bin, aumid);
            }
            finally
            {
                _suppressWatcherEvents = false;
            }

            var host = new HostedBinWindow
            {
                BinId = bin.Id,
                Hwnd = hwnd,
                AppliedIconSignature = iconSignature,
                AppliedAumid = aumid
            };

            // Registration happens after CreateWindowExW, so messages sent during creation find no
            // host and fall through to DefWindowProcW.
            _byBinId[bin.Id] = host;
            _byHwnd[hwnd] = host;

            // One int flag of 4 bytes switches on every attribute below. Forcing an iconic
            // representation with an iconic bitmap makes DWM request thumbnails and live previews
            // from WndProc instead of capturing the off-screen window.
            int dwmFlag = 1;
            Win32Interop.DwmSetWindowAttribute(hwnd, DWMWA_TRANSITIONS_FORCEDISABLED, ref dwmFlag, 4);
            Win32Interop.DwmSetWindowAttribute(hwnd, Win32Interop.DWMWA_FORCE_ICONIC_REPRESENTATION, ref dwmFlag, 4);
            Win32Interop.DwmSetWindowAttribute(hwnd, Win32Interop.DWMWA_HAS_ICONIC_BITMAP, ref dwmFlag, 4);
            Win32Interop.DwmSetWindowAttribute(hwnd, Win32Interop.DWMWA_DISALLOW_PEEK, ref dwmFlag, 4);
            Win32Interop.DwmSetWindowAttribute(hwnd, Win32Interop.DWMWA_EXCLUDED_FROM_PEEK, ref dwmFlag, 4);

            Win32Interop.SetWindowAppUserModelProperties(hwnd, aumid, cmd, bin.Name ?? "Bin", icoPath);

            // The handles are stored on the host so DestroyHost can free them; a zero handle is
            // neither sent nor stored.
            IntPtr hBig = _iconService.CreateBinIconHandle(bin);
            IntPtr hSmall = _iconService.CreateBinSmallIconHandle(bin, 32);

            if (hBig != IntPtr.Zero)
            {
                Win32Interop.SendMessageW(hwnd, Win32Interop.WM_SETICON, (IntPtr)Win32Interop.ICON_BIG, hBig);
                host.CurrentBigIconHandle = hBig;
            }
            if (hSmall != IntPtr.Zero)
            {
                Win32Interop.SendMessageW(hwnd, Win32Interop.WM_SETICON, (IntPtr)Win32Interop.ICON_SMALL, hSmall);
                host.CurrentSmallIconHandle = hSmall;
            }

            // The window stays minimized, so clicks on its button arrive as restore or activation
            // messages handled in WndProc.
            Win32Interop.ShowWindow(hwnd, SW_SHOWMINNOACTIVE);
            Win32Interop.DwmInvalidateIconicBitmaps(hwnd);
        }

        /// <summary>
        /// Reads only the cache, so it returns false until a scan has found the bin's button or
        /// when the cached rect is empty.
        /// </summary>
        public bool TryGetBinTaskbarRect(string binId, out Rect screenRect)
        {
            screenRect = Rect.Empty;
            if (string.IsNullOrWhiteSpace(binId)) return false;

            lock (_buttonRectsLock)
            {
                if (_cachedButtonRects.TryGetValue(binId, out var rect) && !rect.IsEmpty)
                {
                    screenRect = rect;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Centre of the cached button rect, rounded. Example: Left 100, Width 48, Top 1040, Height
        /// 40 gives (124, 1060).
        /// </summary>
        public bool TryGetBinTaskbarAnchorPoint(string binId, out Point anchorScreenPx)
        {
            anchorScreenPx = Point.Empty;
            if (TryGetBinTaskbarRect(binId, out var r))
            {
                anchorScreenPx = new Point(
                    (int)Math.Round(r.Left + r.Width / 2.0),
                    (int)Math.Round(r.Top + r.Height / 2.0));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks how long the cursor stays on one bin button. After the required delay it fires
        /// hover (when enabled, or while dragging) or peek (on a plain stay with the button up). It
        /// also kicks a rescan when the cache is empty or stale.
        /// </summary>
        private void HoverMonitorTimer_Tick(object sender, EventArgs e)
        {
            bool hoverEnabled = _configService.Current?.HoverToOpenFlyout ?? false;
            var btnState = Win32Interop.GetAsyncKeyState(Win32Interop.VK_LBUTTON);
            // The high bit of GetAsyncKeyState is set while the key is currently down.
            bool isClickDown = (btnState & 0x8000) != 0;

            if (!Win32Interop.GetCursorPos(out var p)) return;

            IntPtr hTray = Win32Interop.FindWindowExW(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            bool overTaskbar = false;

            if (hTray != IntPtr.Zero)
            {
                if (Win32Interop.GetWindowRect(hTray, out Win32Interop.RECT rect))
                {
                    // The tray window rect is tested inclusively on all four edges.
                    overTaskbar = (p.X >= rect.Left && p.X <= rect.Right && p.Y >= rect.Top && p.Y <= rect.Bottom);
                }
            }

            // Курсор вышел с таскбара — мгновенная очистка флагов
            if (!overTaskbar)
            {
                // Records the button state while outside, so a press that starts off the taskbar
                // and moves onto it counts as a drag.
                _wasLeftButtonDownOutsideTray = isClickDown;
                _hoveredBinId = null;
                _hoverFiredForCurrentStay = false;
                return;
            }

            // Флаг нажатия вне таскбара сбрасывается только после отпускания кнопки.
            if (!isClickDown)
                _wasLeftButtonDownOutsideTray = false;

            // A drag requires the button to still be down and to have been pressed outside the
            // tray.
            bool isDragAction = isClickDown && _wasLeftButtonDownOutsideTray;

            long now = Environment.TickCount;
            bool needRectScanKick;
            string overBinId = null;
            Rect overRect = Rect.Empty;

            lock (_buttonRectsLock)
            {
                // Rescans when no rects are cached or the last stored scan is more than 30 s old.
                needRectScanKick = _cachedButtonRects.Count == 0 || Math.Abs(now - _lastButtonRectScanTick) > 30000L;

                // The first cached rect containing the cursor wins; dictionary order decides
                // between overlapping rects.
                foreach (var kv in _cachedButtonRects)
                {
                    Rect rect = kv.Value;
                    if (p.X >= rect.Left && p.X <= rect.Right && p.Y >= rect.Top && p.Y <= rect.Bottom)
                    {
                        overBinId = kv.Key;
                        overRect = rect;
                        break;
                    }
                }
            }

            if (needRectScanKick)
                CaptureTaskbarOrderAsync(forceRectScan: true);

            if (string.IsNullOrEmpty(overBinId))
            {
                _hoveredBinId = null;
                _hoverFiredForCurrentStay = false;
                return;
            }

            Point popupPoint = new Point((int)Math.Round(overRect.Left + overRect.Width / 2.0),
                                         (int)Math.Round(overRect.Top + overRect.Height / 2.0));
            // Called on every tick the cursor is over a bin button, not only when the trigger
            // fires.
            Win32Interop.DismissTaskbarThumbnailWindows(popupPoint, forceHideAll: true);

            // Entering a different button restarts the delay and returns, so the first tick on a
            // button never fires.
            if (!string.Equals(_hoveredBinId, overBinId, StringComparison.OrdinalIgnoreCase))
            {
                _hoveredBinId = overBinId;
                _hoverEnterTick = Environment.TickCount;
                _hoverFiredForCurrentStay = false;
                return;
            }

            if (_hoverFiredForCurrentStay) return;

            // Example: a drag needs 340 ms; hover enabled with HoverOpenDelayMs 80 is raised to
            // 120; hover enabled with no config uses 280; hover disabled waits 260 ms before a
            // peek.
            int requiredDelayMs = isDragAction ? 340 :
                (hoverEnabled
                 ? Math.Max(120, _configService.Current?.HoverOpenDelayMs ?? 280)
                 : 260);

            // Math.Abs of the difference between two TickCount readings gives the elapsed time of
            // the stay.
            if (Math.Abs(Environment.TickCount - _hoverEnterTick) < requiredDelayMs)
                return;

            // Set before the bin lookup, so a stay fires at most once even when the bin has since
            // disappeared.
            _hoverFiredForCurrentStay = true;
            BinGroup overBin = FindBin(overBinId);
            if (overBin == null) return;

            Point cbPoint = new Point((int)Math.Round(overRect.Left + overRect.Width / 2.0),
                                      (int)Math.Round(overRect.Top + overRect.Height / 2.0));

            // With hover disabled and no drag, only a stay with the button up raises peek; a stay
            // with the button down raises nothing.
            if (hoverEnabled || isDragAction)
            {
                Win32Interop.DismissTaskbarThumbnailWindows(cbPoint, forceHideAll: true);
                BinTaskbarHoverTriggered?.Invoke(overBin, cbPoint, isDragAction);
            }
            else if (!isClickDown)
            {
                BinTaskbarPeekTriggered?.Invoke(overBin, cbPoint);
            }
        }

        public void RequestButtonRectRefresh()
        {
            CaptureTaskbarOrderAsync(forceRectScan: true);
        }

        /// <summary>
        /// Re-reads bounds of already known Automation elements on a worker, which is cheaper than
        /// a full tray search. Any missing, invalid or failing element abandons the pass and queues
        /// a full scan instead. It does nothing while another fast refresh or a full scan runs.
        /// </summary>
        public void RefreshCachedButtonRectsFastAsync(IList<string> targetBinIds)
        {
            if (targetBinIds == null || targetBinIds.Count == 0) return;
            if (_fastRefreshingRects) return;
            // Не конкурировать с полным сканированием CaptureTaskbarOrderAsync.
            if (_capturingOrder) return;

            _fastRefreshingRects = true;

            Task.Run(() =>
            {
                try
                {
                    // Elements are copied out under the lock so the slow Automation calls below
                    // run without holding it.
                    List<Tuple<string, AutomationElement>> workItems = new List<Tuple<string, AutomationElement>>(targetBinIds.Count);
                    lock (_buttonRectsLock)
                    {
                        foreach (string id in targetBinIds)
                        {
                            if (!_cachedButtonElements.TryGetValue(id, out AutomationElement el) || el == null)
                            {
                                // Returning inside the try still runs the finally, which clears
                                // _fastRefreshingRects. The full scan is started on the dispatcher,
                                // which owns the pinned set, the config and the scanning flag.
                                _dispatcher.BeginInvoke(new Action(() => CaptureTaskbarOrderAsync(forceRectScan: true)));
                                return;
                            }
                            workItems.Add(Tuple.Create(id, el));
                        }
                    }

                    Dictionary<string, Rect> fresh = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);
                    foreach (var wi in workItems)
                    {
                        try
                        {
                            Rect r = wi.Item2.Current.BoundingRectangle;
                            // Bounds that are empty, non-finite or under 12 px on a side are
                            // treated as a stale element, and that element is dropped from the
                            // cache.
                            if (r.IsEmpty || double.IsInfinity(r.Left) || double.IsNaN(r.Left)
                                || r.Width < 12 || r.Height < 12)
                            {
                                lock (_buttonRectsLock) { _cachedButtonElements.Remove(wi.Item1); }
                                _dispatcher.BeginInvoke(new Action(() => CaptureTaskbarOrderAsync(forceRectScan: true)));
                                return;
                            }
                            fresh[wi.Item1] = r;
                        }
                        catch
                        {
                            lock (_buttonRectsLock) { _cachedButtonElements.Remove(wi.Item1); }
                            _dispatcher.BeginInvoke(new Action(() => CaptureTaskbarOrderAsync(forceRectScan: true)));
                            return;
                        }
                    }

                    // Rects that moved less than half a pixel on every component are kept as they
                    // are, so tiny jitter raises no update event.
                    bool changed = false;
                    lock (_buttonRectsLock) // Protected Write
                    {
                        foreach (var kv in fresh)
                        {
                            if (_cachedButtonRects.TryGetValue(kv.Key, out Rect old)
                                && Math.Abs(old.Left - kv.Value.Left) < 0.5
                                && Math.Abs(old.Top - kv.Value.Top) < 0.5
                                && Math.Abs(old.Width - kv.Value.Width) < 0.5
                                && Math.Abs(old.Height - kv.Value.Height) < 0.5)
                            {
                                continue;
                            }

                            _cachedButtonRects[kv.Key] = kv.Value;
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        // The event is posted to the dispatcher so listeners always run on the UI
                        // thread.
                        _dispatcher.BeginInvoke(new Action(() => TaskbarButtonRectsUpdated?.Invoke()));
                    }
                }
                catch { }
                finally { _fastRefreshingRects = false; }
            });
        }

        /// <summary>
        /// Includes bins seen pinned this session even if their flag is off, so their shortcut
        /// buttons are still scanned.
        /// </summary>
        private List<string> GetAllTaskbarActiveBinIds()
        {
            var bins = _configService.Current?.Bins;
            if (bins == null) return new List<string>();
            return bins.Where(b => b != null && (b.IsEnabledOnTaskbar || _knownPinnedBinIds.Contains(b.Id)))
                       .Select(b => b.Id)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// Runs a full UI Automation scan on a worker and replaces both caches. Back on the
        /// dispatcher it applies the order when two or more bins were found, then raises
        /// TaskbarButtonRectsUpdated.
        /// </summary>
        private void CaptureTaskbarOrderAsync(bool forceRectScan = false)
        {
            if (_capturingOrder) return;

            List<string> activeBinIds = GetAllTaskbarActiveBinIds();
            if (activeBinIds.Count == 0) return;

            // Unforced scans with a single active bin are skipped while a non-empty cache is under
            // 3.5 s old.
            if (!forceRectScan && activeBinIds.Count < 2)
            {
                lock (_buttonRectsLock)
                {
                    if (_cachedButtonRects.Count > 0 && Math.Abs(Environment.TickCount - _lastButtonRectScanTick) < 3500L)
                        return;
                }
            }

            // Cleared in the worker's finally, so a scan that throws still allows later scans.
            _capturingOrder = true;

            Task.Run(() =>
            {
                try
                {
                    Dictionary<string, Rect> foundRects;
                    Dictionary<string, AutomationElement> foundElements;
                    List<string> orderedIds = ReadBinOrderAndRectsFromTaskbarUiAutomation(activeBinIds, out foundRects, out foundElements);

                    if (foundRects != null)
                    {
                        lock (_buttonRectsLock)
                        {
                            // The reader never leaves foundRects null, so every finished scan
                            // replaces the caches, also one that matched a single button or none;
                            // only the order needs at least two matches.
                            _cachedButtonRects = foundRects;
                            _cachedButtonElements = foundElements ?? new Dictionary<string, AutomationElement>(StringComparer.OrdinalIgnoreCase);
                            _lastButtonRectScanTick = Environment.TickCount;
                        }
                    }

                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (orderedIds != null && orderedIds.Count > 1)
                            ApplyCapturedOrder(orderedIds);

                        TaskbarButtonRectsUpdated?.Invoke();
                    }));
                }
                catch { }
                finally { _capturingOrder = false; }
            });
        }

        /// <summary>
        /// Blocking variant that runs on the calling thread. It skips the _capturingOrder check and
        /// raises no update event; Dispose uses it to record the final order.
        /// </summary>
        public void CaptureTaskbarOrderSync()
        {
            List<string> activeBinIds = GetAllTaskbarActiveBinIds();
            if (activeBinIds.Count == 0) return;

            try
            {
                Dictionary<string, Rect> foundRects;
                Dictionary<string, AutomationElement> foundElements;
                List<string> orderedIds = ReadBinOrderAndRectsFromTaskbarUiAutomation(activeBinIds, out foundRects, out foundElements);
                if (foundRects != null)
                {
                    lock (_buttonRectsLock)
                    {
                        _cachedButtonRects = foundRects;
                        _cachedButtonElements = foundElements ?? new Dictionary<string, AutomationElement>(StringComparer.OrdinalIgnoreCase);
                        _lastButtonRectScanTick = Environment.TickCount;
                    }
                }

                if (orderedIds != null && orderedIds.Count > 1)
                    ApplyCapturedOrder(orderedIds);
            }
            catch { }
        }

        /// <summary>
        /// Writes each bin's index in the scanned left-to-right list as its TaskbarOrder. Example:
        /// scan order [B, A] sets B to 0 and A to 1, and the config is saved only if some value
        /// changed.
        /// </summary>
        private void ApplyCapturedOrder(List<string> orderedBinIds)
        {
            if (_configService.Current?.Bins == null) return;

            bool changed = false;
            for (int i = 0; i < orderedBinIds.Count; i++)
            {
                BinGroup bin = FindBin(orderedBinIds[i]);
                if (bin != null && bin.TaskbarOrder != i)
                {
                    bin.TaskbarOrder = i;
                    changed = true;
                }
            }

            if (changed)
                _configService.Save();
        }

        /// <summary>
        /// Finds every Button below the tray window and matches a bin when its id appears anywhere
        /// in the button's AutomationId, ignoring case. Only the first valid button per bin is
        /// kept. The order returned sorts matched buttons by their left edge.
        /// </summary>
        private static List<string> ReadBinOrderAndRectsFromTaskbarUiAutomation(
            List<string> activeBinIds, out Dictionary<string, Rect> foundRects, out Dictionary<string, AutomationElement> foundElements)
        {
            foundRects = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);
            foundElements = new Dictionary<string, AutomationElement>(StringComparer.OrdinalIgnoreCase);

            // The out dictionaries are created first, so every return path leaves them non-null,
            // even the early null returns.
            if (activeBinIds == null || activeBinIds.Count == 0) return null;

            IntPtr hTray = Win32Interop.FindWindowExW(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            if (hTray == IntPtr.Zero) return null;

            AutomationElement rootElement = AutomationElement.FromHandle(hTray);
            if (rootElement == null) return null;

            PropertyCondition cond = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
            AutomationElementCollection buttons = rootElement.FindAll(TreeScope.Descendants, cond);

            if (buttons == null || buttons.Count == 0) return null;

            List<Tuple<string, double>> detected = new List<Tuple<string, double>>();
            HashSet<string> identified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < buttons.Count; i++)
            {
                try
                {
                    AutomationElement el = buttons[i];
                    string aid = el.Current.AutomationId ?? string.Empty;
                    // Buttons without an AutomationId cannot carry a bin id and are skipped.
                    if (string.IsNullOrEmpty(aid)) continue;

                    foreach (string binId in activeBinIds)
                    {
                        if (!identified.Contains(binId) && aid.IndexOf(binId, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Rect bounds = el.Current.BoundingRectangle;
                            // Leaving without marking the bin identified lets a later button with
                            // valid bounds still match it.
                            if (bounds.IsEmpty || double.IsInfinity(bounds.Left) || double.IsNaN(bounds.Left))
                                break;

                            identified.Add(binId);
                            foundRects[binId] = bounds;
                            foundElements[binId] = el;
                            detected.Add(Tuple.Create(binId, bounds.Left));
                            break;
                        }
                    }
                }
                catch { }
            }

            // Null only means there is no order to apply. The out dictionaries still hold the single
            // button found, or none, and the callers store them as the new caches.
            if (detected.Count < 2)
                return null;

            return detected.OrderBy(t => t.Item2).Select(t => t.Item1).ToList();
        }

        /// <summary>
        /// Removes the host from both maps before destroying the window and freeing both icons;
        /// unknown ids are ignored.
        /// </summary>
        private void DestroyHost(string binId)
        {
            if (!_byBinId.TryGetValue(binId, out HostedBinWindow host)) return;

            _byBinId.Remove(binId);

            if (host.Hwnd != IntPtr.Zero)
            {
                _byHwnd.Remove(host.Hwnd);
                Win32Interop.DestroyWindow(host.Hwnd);
            }

            if (host.CurrentBigIconHandle != IntPtr.Zero)
            {
                Win32Interop.DestroyIcon(host.CurrentBigIconHandle);
                // Zeroed after freeing so the handle is never released twice.
                host.CurrentBigIconHandle = IntPtr.Zero;
            }

            if (host.CurrentSmallIconHandle != IntPtr.Zero)
            {
                Win32Interop.DestroyIcon(host.CurrentSmallIconHandle);
                host.CurrentSmallIconHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Handles messages only for windows registered in _byHwnd; everything else, including
        /// messages before registration, goes to DefWindowProcW.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (_byHwnd.TryGetValue(hWnd, out var host))
            {
                switch (msg)
                {
                    case WM_QUERYOPEN:
                        NotifyBinClicked(host);
                        // Zero tells the system not to open the minimized window.
                        return IntPtr.Zero;

                    case Win32Interop.WM_SYSCOMMAND:
                        // The low four bits of a system command are reserved by the system, so
                        // they are masked off before comparing.
                        int syscmd = (int)(wParam.ToInt64() & 0xFFF0);
                        if (syscmd == Win32Interop.SC_RESTORE || syscmd == Win32Interop.SC_MAXIMIZE)
                        {
                            NotifyBinClicked(host);
                            return IntPtr.Zero;
                        }
                        break;

                    case Win32Interop.WM_ACTIVATE:
                        // The low word of wParam carries the activation state.
                        int activationState = (int)(wParam.ToInt64() & 0xFFFF);
                        if (activationState == Win32Interop.WA_ACTIVE || activationState == Win32Interop.WA_CLICKACTIVE)
                        {
                            // Re-minimizes without activation so the host never shows, then treats
                            // the activation as a click.
                            Win32Interop.ShowWindow(hWnd, SW_SHOWMINNOACTIVE);
                            NotifyBinClicked(host);
                            return IntPtr.Zero;
                        }
                        break;

                    case Win32Interop.WM_DWMSENDICONICTHUMBNAIL:
                        // The high word of lParam is the maximum thumbnail width and the low word
                        // is the maximum height.
                        int tw = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
                        int th = (short)(lParam.ToInt64() & 0xFFFF);
                        SendDwmThumbnail(host, tw, th);
                        return IntPtr.Zero;

                    case Win32Interop.WM_DWMSENDICONICLIVEPREVIEWBITMAP:
                        SendDwmLivePreview(host);
                        return IntPtr.Zero;

                    // A close on a pinned bin destroys only the host window and keeps the bin
                    // enabled through its shortcut. A close on an unpinned bin disables the bin
                    // and removes its host and shortcut. Both paths return zero so DefWindowProcW
                    // does not destroy the window a second time.
                    case Win32Interop.WM_CLOSE:
                        var bin = FindBin(host.BinId);

                        if (bin != null && ShortcutService.IsBinPinnedOnTaskbar(bin))
                        {
                            _knownPinnedBinIds.Add(bin.Id);
                            if (!bin.IsEnabledOnTaskbar)
                            {
                                bin.IsEnabledOnTaskbar = true;
                                _configService.Save();
                            }
                            DestroyHost(host.BinId);
                            SyncShortcutsGuarded(bin);
                            _dispatcher.BeginInvoke(new Action(() => TaskbarPinStateChanged?.Invoke()));
                            return IntPtr.Zero;
                        }
                        else
                        {
                            if (bin != null)
                            {
                                bin.IsEnabledOnTaskbar = false;
                                _configService.Save();
                            }
                            DestroyHost(host.BinId);
                            ShortcutService.RemoveStartMenuShortcut(host.BinId);
                            _dispatcher.BeginInvoke(new Action(() => BinClosedFromTaskbar?.Invoke()));
                            return IntPtr.Zero;
                        }
                }
            }

            return Win32Interop.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Renders the preview card at DWM's requested size; the GDI bitmap is deleted after
        /// handing it to DWM, and the managed bitmap is disposed by using.
        /// </summary>
        private void SendDwmThumbnail(HostedBinWindow host, int maxW, int maxH)
        {
            BinGroup bin = FindBin(host.BinId);
            if (bin == null) return;

            using (Bitmap thumb = _iconService.CreateDwmPreviewCardBitmap(bin, maxW, maxH))
            {
                IntPtr hBmp = Win32Interop.CreateDwmArgbHBitmap(thumb);
                if (hBmp != IntPtr.Zero)
                {
                    try { Win32Interop.DwmSetIconicThumbnail(host.Hwnd, hBmp, 0); }
                    finally { Win32Interop.DeleteObject(hBmp); }
                }
            }
        }

        private void SendDwmLivePreview(HostedBinWindow host)
        {
            BinGroup bin = FindBin(host.BinId);
            if (bin == null) return;

            // Live preview uses a fixed 240×140 card instead of a DWM-supplied size.
            using (Bitmap preview = _iconService.CreateDwmPreviewCardBitmap(bin, 240, 140))
            {
                IntPtr hBmp = Win32Interop.CreateDwmArgbHBitmap(preview);
                if (hBmp != IntPtr.Zero)
                {
                    try { Win32Interop.DwmSetIconicLivePreviewBitmap(host.Hwnd, hBmp, IntPtr.Zero, 0); }
                    finally { Win32Interop.DeleteObject(hBmp); }
                }
            }
        }

        /// <summary>
        /// Several messages can arrive for one click (restore, syscommand, activate), so triggers
        /// within 160 ms of the last one are dropped.
        /// </summary>
        private void NotifyBinClicked(HostedBinWindow host)
        {
            long now = Environment.TickCount;
            if (Math.Abs(now - host.LastTriggerTick) < 160) return;

            host.LastTriggerTick = now;

            // The cursor is read now, at message time, not later when the dispatcher runs the
            // callback.
            Win32Interop.GetCursorPos(out var p);
            Point screenPt = new Point(p.X, p.Y);

            _dispatcher.BeginInvoke(new Action(() =>
            {
                // The bin is looked up again on the dispatcher, so a bin deleted in between raises
                // no event.
                BinGroup bin = FindBin(host.BinId);
                if (bin != null)
                {
                    BinTaskbarIconClicked?.Invoke(bin, screenPt);
                }
            }));
        }

        private BinGroup FindBin(string id)
        {
            // Returns null when the config, its bin list or a matching id is missing.
            return _configService.Current?.Bins?.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stops the timers first so no tick runs during teardown. It then records the final
        /// taskbar order while the buttons still exist, shuts down both watchers, and destroys each
        /// host window with its icons.
        /// </summary>
        public void Dispose()
        {
            _pinSyncDebounceTimer.Stop();
            _pinFollowUpTimer.Stop();
            _taskbandStampTimer.Stop();
            _hoverMonitorTimer.Stop();

            if (_displaySettingsChangedHandler != null)
            {
                try { SystemEvents.DisplaySettingsChanged -= _displaySettingsChangedHandler; }
                catch { }
            }

            CaptureTaskbarOrderSync();

            if (_pinnedWatcher != null)
            {
                _pinnedWatcher.EnableRaisingEvents = false;
                _pinnedWatcher.Dispose();
                _pinnedWatcher = null;
            }

            if (_implicitPinnedWatcher != null)
            {
                _implicitPinnedWatcher.EnableRaisingEvents = false;
                _implicitPinnedWatcher.Dispose();
                _implicitPinnedWatcher = null;
            }

            // ToList snapshots the keys because DestroyHost removes them from _byBinId.
            foreach (string binId in _byBinId.Keys.ToList())
            {
                DestroyHost(binId);
            }
        }
    }
}
