/*
 * Hosts a tray-resident WPF application that stays alive with no window open until ExitCleanly
 * calls Shutdown. On startup it loads configuration and applies the theme, builds the services and
 * taskbar managers, and wires their events to popup, peek, search and manager windows, which are
 * created when first needed. Input comes from taskbar icon clicks and hovers, global hotkeys, the
 * tray menu, and single text lines read from a named pipe; hotkey, tray and pipe input is queued
 * onto the WPF dispatcher before any window is touched. The launch payload and pipe lines share
 * one pipe-delimited command format, parsed by HandleIpcCommand. Changes to bins or profiles fan
 * out in a repeated pattern: refresh taskbar bins, resync running windows, refresh the manager
 * window and rebuild the tray menu.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Services;
using WinBins.Views;
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Win32Interop = WinBins.Interop.Win32Interop;

namespace WinBins
{
    /// <summary>
    /// Application object that owns every service and window for the process lifetime; all of them
    /// are built in OnStartup and released in ExitCleanly.
    /// </summary>
    public class BinsApplication : WpfApp
    {
        /// <summary>
        /// Pipe name that the server loop listens on; a sender must open a pipe with this exact
        /// name to deliver a command line.
        /// </summary>
        private const string PipeName = "WinBins_IPC_Pipe_v1";

        /// <summary>
        /// Command line handed in at launch, in the same pipe-delimited format as pipe messages;
        /// when it is blank, startup decides between showing the manager and staying in the tray.
        /// </summary>
        private readonly string _initialPayload;
        /// <summary>
        /// When true and there is no initial payload, startup leaves only the tray icon and opens
        /// no manager window.
        /// </summary>
        private readonly bool _startInBackground;

        // Modular Services
        private ConfigService? _configService;
        private IconService? _iconService;
        private AnalyticsService? _analyticsService;
        private UpdateCheckService? _updateCheckService;
        /// <summary>
        /// Latest positive update result, kept so that every tray menu rebuild can put the update
        /// entry at the top.
        /// </summary>
        private UpdateCheckResult? _availableUpdate;
        /// <summary>
        /// URL opened by the next balloon click; the click handler clears it, so one notice opens
        /// the page at most once.
        /// </summary>
        private string? _pendingBalloonClickUrl;
        private TaskbarBinHostManager? _taskbarManager;
        private RunningAppsTaskbarManager? _runningAppsManager;
        private TaskbarIndicatorOverlayManager? _indicatorOverlayManager;
        private GlobalHotkeyManager? _hotkeyManager;

        // UI Windows
        private BinPopupWindow? _popupWindow;
        private BinRunningPeekWindow? _peekWindow;
        private OmniSearchWindow? _omniSearchWindow;
        private MainWindow? _mainWindow;
        private Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// Bold font used by the "Bins Manager..." tray item; it is replaced on each menu rebuild
        /// and the old one is disposed only after the new menu is installed.
        /// </summary>
        private Drawing.Font? _trayBoldFont;
        /// <summary>
        /// Owned copy of the generated tray icon; it stays null when icon creation fails, and the
        /// tray then falls back to the stock application icon.
        /// </summary>
        private Drawing.Icon? _trayDrawingIcon;
        private DispatcherTimer? _memoryTrimTimer;

        /// <summary>
        /// Set once by ExitCleanly and never cleared; the memory trim, update notices and the
        /// manager's Closed handler all check it so they do nothing during teardown.
        /// </summary>
        private bool _isShuttingDown = false;
        /// <summary>
        /// Cancels the pipe server loop; ExitCleanly calls Cancel on it.
        /// </summary>
        private CancellationTokenSource? _ipcCts;

        public BinsApplication(string initialPayload, bool startInBackground)
        {
            _initialPayload = initialPayload;
            _startInBackground = startInBackground;

            // Keep the app tray-resident after the initial launch flyout closes.
            // The real window stays inside explicit manager handling.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Appends each unhandled UI-thread exception to error.log under
            // LocalApplicationData\WinBins. e.Handled is left false, so WPF's default handling
            // still follows, and any failure while logging is swallowed so the handler cannot
            // throw itself.
            DispatcherUnhandledException += (s, e) =>
            {
                try
                {
                    _analyticsService?.TrackError();
                    string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinBins", "error.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                    File.AppendAllText(logPath, $"[{DateTime.Now:O}] {e.Exception}\r\n");
                }
                catch { }
            };

            // Exceptions from non-UI threads are only counted for analytics, not logged to the
            // file.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { _analyticsService?.TrackError(); } catch { }
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Global Fluent resources are merged before any window is created, so every window
            // built later can resolve them.
            FluentTheme.ApplyGlobalResources(this.Resources);

            // Config must be loaded before any service is built, because every service below
            // receives this ConfigService instance.
            _configService = new ConfigService();
            _configService.Load();

            // Apply the chosen theme + Acrylic (or Mica) backdrop to WPF UI windows.
            if (_configService.Current is not null)
            {
                // Theme, backdrop and Explorer context-menu sync are skipped when no configuration
                // loaded (Current is null).
                FluentTheme.ApplyTheme(_configService.Current.ThemeMode,
                    _configService.Current.FlyoutBackdrop,
                    _configService.Current.FlyoutOpacityPercent);

                ShellContextMenuService.SyncExplorerContextMenu(_configService.Current);
            }

            _iconService = new IconService(_configService);
            _analyticsService = new AnalyticsService(_configService);
            _analyticsService.Start();
            LauncherService.WorkspaceLaunched += () => _analyticsService?.TrackFeature("launch-all");
            _updateCheckService = new UpdateCheckService(_configService);
            _updateCheckService.UpdateAvailable += OnUpdateAvailable;
            _updateCheckService.Start();
            // Order matters: the indicator overlay manager takes both the taskbar and running-apps
            // managers, so those two must exist first.
            _taskbarManager = new TaskbarBinHostManager(_configService, _iconService, Dispatcher);
            _runningAppsManager = new RunningAppsTaskbarManager(_configService, Dispatcher);
            _indicatorOverlayManager = new TaskbarIndicatorOverlayManager(_configService, _taskbarManager, _runningAppsManager, Dispatcher);
            _hotkeyManager = new GlobalHotkeyManager();

            // The first callback opens the manager focused on a bin. The second resyncs taskbar,
            // running windows, hotkeys, manager UI and tray menu after the popup reports a change
            // to a bin.
            _popupWindow = new BinPopupWindow(_configService, _iconService, _runningAppsManager, _taskbarManager, bin =>
            {
                ShowManager(bin);
            }, bin =>
            {
                _taskbarManager.RefreshBin(bin);
                _runningAppsManager.SyncRunningWindows();
                _hotkeyManager.SyncHotkeys(_configService.Current?.Bins, _configService.Current?.GlobalSearchHotkey);
                _mainWindow?.RefreshFullUi();
                RebuildTrayMenu();
            });

            // A taskbar icon click hides any peek first, so the peek and the popup never show
            // together, then goes through ToggleAtScreenPoint at the cursor point.
            _taskbarManager.BinTaskbarIconClicked += (bin, cursorPt) =>
            {
                _peekWindow?.HidePeek();
                _popupWindow.ToggleAtScreenPoint(bin, cursorPt);
                if (_popupWindow.IsVisible) _analyticsService?.TrackFeature("flyout");
            };
            // Hover opens the popup through ShowForBin with the search box focused, rather than
            // toggling it.
            _taskbarManager.BinTaskbarHoverTriggered += (bin, anchorPt, isDragHover) =>
            {
                _peekWindow?.HidePeek();
                _popupWindow.ShowForBin(bin, anchorPt, focusSearch: true);
                _analyticsService?.TrackFeature("flyout");
            };

            // The peek is suppressed while the popup or the search window is visible; otherwise
            // the peek window is created on first use and asked to show.
            _taskbarManager.BinTaskbarPeekTriggered += (bin, anchorPt) =>
            {
                if (_popupWindow.IsVisible) return;
                if (_omniSearchWindow != null && _omniSearchWindow.IsVisible) return;
                EnsurePeekWindow().TryShowForBin(bin, anchorPt);
            };
            // Hotkey input is queued onto the dispatcher. The popup anchors at the bin's taskbar
            // point when one exists, otherwise at the current cursor position.
            _hotkeyManager.BinHotkeyPressed += bin =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _peekWindow?.HidePeek();
                    _omniSearchWindow?.HideSearch();
                    if (!_taskbarManager.TryGetBinTaskbarAnchorPoint(bin.Id, out System.Drawing.Point anchorPt))
                    {
                        Win32Interop.GetCursorPos(out Win32Interop.POINT pt32);
                        anchorPt = new System.Drawing.Point(pt32.X, pt32.Y);
                    }
                    _popupWindow.ToggleAtScreenPoint(bin, anchorPt);
                    if (_popupWindow.IsVisible) _analyticsService?.TrackFeature("flyout");
                }));
            };
            // The search hotkey closes the peek and the popup before toggling search; analytics
            // counts it only when the search window ends up visible.
            _hotkeyManager.GlobalSearchHotkeyPressed += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _peekWindow?.HidePeek();
                    _popupWindow?.HidePopup();
                    EnsureOmniSearchWindow().ToggleSearch();
                    if (_omniSearchWindow != null && _omniSearchWindow.IsVisible) _analyticsService?.TrackFeature("omnisearch");
                }));
            };
            // A bin closed from the taskbar changes which bins exist, so the tray menu is rebuilt;
            // a pin-state change only resyncs windows and the manager UI.
            _taskbarManager.BinClosedFromTaskbar += () => { _runningAppsManager?.SyncRunningWindows(); _mainWindow?.RefreshFullUi(); RebuildTrayMenu(); };
            _taskbarManager.TaskbarPinStateChanged += () => { _runningAppsManager?.SyncRunningWindows(); _mainWindow?.RefreshFullUi(); };

            // First sync runs after all event handlers are attached, and before the tray and pipe
            // server start.
            _taskbarManager.SyncAllBins();
            _runningAppsManager.SyncRunningWindows();
            _indicatorOverlayManager!.SyncIndicators();
            _hotkeyManager!.SyncHotkeys(_configService.Current?.Bins, _configService.Current?.GlobalSearchHotkey);

            InitializeSystemTray();
            StartIpcServer();

            // The payload is processed after StartIpcServer, so a command sent by a second launch
            // during startup is not lost, and with a payload present the manager is opened only if
            // the command itself asks for it.
            if (!string.IsNullOrWhiteSpace(_initialPayload))
            {
                // We are already registered as primary; process payload
                HandleIpcCommand(_initialPayload, isInitialStartup: true);
            }
            else if (!_startInBackground)
            {
                ShowManager(null);
            }

            // Once startup settles, return accumulated transient working set.
            ScheduleMemoryTrim(6000);
        }

        /// <summary>
        /// Creates the peek window once and reuses it; later calls return the same instance.
        /// </summary>
        private BinRunningPeekWindow EnsurePeekWindow()
        {
            if (_peekWindow is null)
            {
                _peekWindow = new BinRunningPeekWindow(_configService!, _iconService!, _runningAppsManager, _taskbarManager);
            }
            return _peekWindow;
        }

        /// <summary>
        /// Same lazy pattern for the search window; its callback opens the manager on the chosen
        /// bin.
        /// </summary>
        private OmniSearchWindow EnsureOmniSearchWindow()
        {
            if (_omniSearchWindow is null)
            {
                _omniSearchWindow = new OmniSearchWindow(_configService!, _iconService!, _runningAppsManager, bin => ShowManager(bin));
            }
            return _omniSearchWindow;
        }


        /// <summary>
        /// Creates the manager window on demand. Its Closed handler forgets the window so the next
        /// call builds a fresh one.
        /// </summary>
        private MainWindow EnsureMainWindow()
        {
            if (_mainWindow is null)
            {
                var win = new MainWindow(_configService!, _iconService!, _taskbarManager!, _popupWindow, _runningAppsManager, _hotkeyManager, () =>
                {
                    EnsureOmniSearchWindow().ShowSearch();
                    _analyticsService?.TrackFeature("omnisearch");
                }, _updateCheckService);
                // Showing, hiding or closing the manager can shift the taskbar, so the indicator
                // overlay is told to recompute its layout.
                win.IsVisibleChanged += (_, __) => _indicatorOverlayManager?.NotifyTaskbarLayoutShifted();
                win.Closed += (_, __) =>
                {
                    _indicatorOverlayManager?.NotifyTaskbarLayoutShifted();
                    // The field is cleared only when it still points at this window, so a closing
                    // old instance cannot wipe out a newer one.
                    if (ReferenceEquals(_mainWindow, win)) _mainWindow = null;
                    // A user close (AllowRealClose false) exits the whole app only when
                    // MinimizeToTrayOnClose is explicitly false; if configuration is null, the
                    // comparison yields false and the app stays in the tray.
                    if (!_isShuttingDown && !win.AllowRealClose && _configService?.Current?.MinimizeToTrayOnClose == false)
                    {
                        ExitCleanly();
                        return;
                    }
                    // After the manager closes, WPF's framework + visual tree objects
                    // linger briefly on the GC heap. Queue an idle-time trim so the
                    // app's resident set drops back toward its tray-only baseline.
                    ScheduleMemoryTrim(2000);
                };
                _mainWindow = win;
            }
            return _mainWindow;
        }

        // Debounced, idle-time handoff of memory back to the OS after UI work
        // (manager open/close, theme builds, icon decode) has settled.
        private void ScheduleMemoryTrim(int delayMs)
        {
            // No timer is created or restarted once shutdown has begun.
            if (_isShuttingDown) return;
            if (_memoryTrimTimer is null)
            {
                // ApplicationIdle priority delays the tick until the dispatcher has no other
                // pending work, so trimming never competes with UI updates.
                _memoryTrimTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, Dispatcher);
                _memoryTrimTimer.Tick += (_, __) =>
                {
                    // The tick stops its own timer, so each schedule produces one trim rather than
                    // a repeating one.
                    _memoryTrimTimer.Stop();
                    if (_isShuttingDown) return;
                    try
                    {
                        // Drops the icon bitmap cache, then requests a non-blocking full
                        // collection, then trims the working set; any failure is ignored because
                        // the trim is only an optimisation.
                        _iconService?.TrimGdiBitmapCache();
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
                        Win32Interop.TrimProcessWorkingSet();
                    }
                    catch { }
                };
            }

            // Restarting the timer debounces: a burst of calls yields one trim, delayMs after the
            // last call. The interval never goes below 500 ms, so a call with 100 waits 500.
            _memoryTrimTimer.Stop();
            _memoryTrimTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(500, delayMs));
            _memoryTrimTimer.Start();
        }

        /// <summary>
        /// A null focusBin opens the manager without a specific bin; the tray menu is rebuilt
        /// afterwards.
        /// </summary>
        private void ShowManager(BinGroup? focusBin)
        {
            _mainWindow = EnsureMainWindow();
            _mainWindow.SelectAndFocusBin(focusBin);
            RebuildTrayMenu();
        }

        private void InitializeSystemTray()
        {
            // Icon.FromHandle does not take ownership of the handle, so a Clone is kept as the
            // owned icon and the native handle is destroyed at once.
            IntPtr trayHandle = Win32Interop.CreateGroupMosaicIconHandle(null, false);
            if (trayHandle != IntPtr.Zero)
            {
                _trayDrawingIcon = (Icon)Icon.FromHandle(trayHandle).Clone();
                Win32Interop.DestroyIcon(trayHandle);
            }

            _trayIcon = new Forms.NotifyIcon
            {
                Text = "Bins for Windows 11",
                Icon = _trayDrawingIcon ?? SystemIcons.Application,
                Visible = true
            };

            // Double-clicking the tray icon opens the manager with no bin selected.
            _trayIcon.DoubleClick += (_, __) => Dispatcher.BeginInvoke(new Action(() => ShowManager(null)));

            _trayIcon.BalloonTipClicked += (_, __) =>
            {
                // The URL is read and cleared before Process.Start, so a second click on the same
                // notice does nothing; a blank URL is ignored.
                string? url = _pendingBalloonClickUrl;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    _pendingBalloonClickUrl = null;
                    try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
                }
            };

            // The manager saves without telling App, so each save (a bin created, renamed or
            // deleted, a profile switched) rebuilds the tray's bin and profile entries and
            // re-registers the hotkeys, so a deleted or changed bin keeps no old combination.
            _configService!.ConfigChanged += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                RebuildTrayMenu();
                _hotkeyManager?.SyncHotkeys(_configService.Current?.Bins, _configService.Current?.GlobalSearchHotkey);
            }));
            // Builds the initial menu now rather than waiting for the first config change.
            RebuildTrayMenu();
        }

        private void OnUpdateAvailable(UpdateCheckResult result, bool shouldNotifyToast)
        {
            // A first check on the calling thread skips queuing work for null or negative results,
            // or during shutdown.
            if (_isShuttingDown || result is null || !result.IsUpdateAvailable) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again because exit may begin between queuing this action and running it.
                if (_isShuttingDown) return;

                // Stored before the rebuild so that RebuildTrayMenu adds the update entry.
                _availableUpdate = result;
                RebuildTrayMenu();
                _mainWindow?.SetAvailableUpdate(result);

                if (shouldNotifyToast && _trayIcon is not null)
                {
                    try
                    {
                        // The balloon URL is set just before showing the balloon, so a click opens
                        // the release for this notice; a later notice overwrites it.
                        _pendingBalloonClickUrl = result.ReleaseUrl;
                        _trayIcon.ShowBalloonTip(
                            timeout: 6000,
                            tipTitle: "Bins Update Available",
                            tipText: $"Bins v{result.LatestVersion} is available (currently v{result.CurrentVersion}). Click to view the release.",
                            tipIcon: Forms.ToolTipIcon.Info);
                    }
                    catch { }
                }
            }));
        }

        /// <summary>
        /// Builds a new context menu from current state on each call and swaps it in. The order is
        /// the update entry, one entry per bin, the Profiles submenu, search, the bold manager
        /// entry, then Exit, with separators between the groups.
        /// </summary>
        private void RebuildTrayMenu()
        {
            // Does nothing until InitializeSystemTray has created the icon, and after ExitCleanly
            // has cleared it.
            if (_trayIcon == null) return;

            var menu = new Forms.ContextMenuStrip();

            if (_availableUpdate != null && _availableUpdate.IsUpdateAvailable)
            {
                // The URL is copied into a local so the click opens the release shown in this
                // menu, even if _availableUpdate changes later.
                string releaseUrl = _availableUpdate.ReleaseUrl;
                var updateItem = new Forms.ToolStripMenuItem($"Update available (v{_availableUpdate.LatestVersion})...");
                updateItem.Click += (_, __) =>
                {
                    if (!string.IsNullOrWhiteSpace(releaseUrl))
                    {
                        try { Process.Start(new ProcessStartInfo { FileName = releaseUrl, UseShellExecute = true }); } catch { }
                    }
                };
                menu.Items.Add(updateItem);
                menu.Items.Add(new Forms.ToolStripSeparator());
            }

            var bins = _configService!.Current?.Bins;
            // A null or empty bin list adds no bin entries and no separator.
            if (bins != null && bins.Count > 0)
            {
                foreach (var bin in bins)
                {
                    var captured = bin;
                    var binMenuItem = new Forms.ToolStripMenuItem($"Open \"{captured.Name}\"");
                    binMenuItem.Click += (_, __) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The tray has no taskbar anchor, so the popup opens at the cursor
                            // position at click time.
                            Win32Interop.GetCursorPos(out var cPt);
                            _popupWindow!.ShowForBin(captured, new System.Drawing.Point(cPt.X, cPt.Y));
                            _analyticsService?.TrackFeature("flyout");
                        }));
                    };
                    menu.Items.Add(binMenuItem);
                }
                menu.Items.Add(new Forms.ToolStripSeparator());
            }

            // Build profiles sub-menu
            var profiles = _configService!.Current?.Profiles;
            if (profiles != null && profiles.Count > 0)
            {
                var profilesMenu = new Forms.ToolStripMenuItem("Profiles");
                // A null ActiveProfileId is treated as empty, and an empty or blank id marks "All
                // Bins" as the checked entry.
                string activeProfileId = _configService.Current!.ActiveProfileId ?? string.Empty;

                // Add explicit "All bins" profile entry
                var allProfileItem = new Forms.ToolStripMenuItem("All Bins")
                {
                    Checked = string.IsNullOrWhiteSpace(activeProfileId)
                };
                // The literal "all" is passed to ApplyProfile for the All Bins entry; named
                // profiles pass their Id.
                allProfileItem.Click += (_, __) => Dispatcher.BeginInvoke(new Action(() => SwitchActiveProfile("all")));
                profilesMenu.DropDownItems.Add(allProfileItem);
                profilesMenu.DropDownItems.Add(new Forms.ToolStripSeparator());

                foreach (var p in profiles)
                {
                    // Null profile entries are skipped, so they produce no menu item.
                    if (p == null) continue;
                    var capturedProf = p;
                    var pItem = new Forms.ToolStripMenuItem(capturedProf.Name)
                    {
                        Checked = string.Equals(activeProfileId, capturedProf.Id, StringComparison.OrdinalIgnoreCase)
                    };
                    pItem.Click += (_, __) => Dispatcher.BeginInvoke(new Action(() => SwitchActiveProfile(capturedProf.Id)));
                    profilesMenu.DropDownItems.Add(pItem);
                }

                menu.Items.Add(profilesMenu);
                menu.Items.Add(new Forms.ToolStripSeparator());
            }

            var searchAllMenu = new Forms.ToolStripMenuItem("Search All Bins...");
            searchAllMenu.Click += (_, __) => Dispatcher.BeginInvoke(new Action(() => { _popupWindow?.HidePopup(); EnsureOmniSearchWindow().ShowSearch(); _analyticsService?.TrackFeature("omnisearch"); }));
            menu.Items.Add(searchAllMenu);

            // The old font is held until the end, so the menu still on screen never uses a
            // disposed font.
            var oldBoldFont = _trayBoldFont;
            _trayBoldFont = new Drawing.Font(menu.Font, Drawing.FontStyle.Bold);
            var openManagerMenu = new Forms.ToolStripMenuItem("Bins Manager...")
            {
                Font = _trayBoldFont
            };
            openManagerMenu.Click += (_, __) => Dispatcher.BeginInvoke(new Action(() => ShowManager(null)));
            menu.Items.Add(openManagerMenu);

            menu.Items.Add(new Forms.ToolStripSeparator());

            var exitMenu = new Forms.ToolStripMenuItem("Exit Bins");
            exitMenu.Click += (_, __) => Dispatcher.BeginInvoke(new Action(ExitCleanly));
            menu.Items.Add(exitMenu);

            // The new menu is installed first, then the old menu and font are disposed, so the
            // icon is never left without a menu.
            var oldMenu = _trayIcon.ContextMenuStrip;
            _trayIcon.ContextMenuStrip = menu;
            oldMenu?.Dispose();
            oldBoldFont?.Dispose();
        }

        /// <summary>
        /// Runs a background loop that accepts one pipe client at a time, reads a single line and
        /// queues it to HandleIpcCommand on the dispatcher.
        /// </summary>
        private void StartIpcServer()
        {
            _ipcCts = new CancellationTokenSource();
            var token = _ipcCts.Token;

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Each iteration creates a fresh inbound server instance and disposes it
                        // after one line; up to four instances with this name may exist at once.
                        using var server = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            maxNumberOfServerInstances: 4,
                            transmissionMode: PipeTransmissionMode.Byte,
                            options: PipeOptions.Asynchronous);

                        // The cancellation token is passed here, so ExitCleanly's Cancel ends the
                        // wait with OperationCanceledException and the loop exits.
                        await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                        using var reader = new StreamReader(server);
                        // Only the first line is read; anything after the first newline is dropped
                        // when the stream is disposed. A blank or null line is ignored.
                        var line = await reader.ReadLineAsync().ConfigureAwait(false);

                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            Dispatcher.BeginInvoke(new Action(() => HandleIpcCommand(line)));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // Any other failure waits 150 ms before retrying, so a repeated error does
                        // not spin the loop.
                        await Task.Delay(150).ConfigureAwait(false);
                    }
                }
            }, token);
        }

        /// <summary>
        /// Parses a pipe-delimited command such as "OPEN_BIN|id|x|y". Names match ignoring case,
        /// and a command whose name is unknown or that has too few parts falls through to opening
        /// the manager at the end.
        /// </summary>
        private void HandleIpcCommand(string command, bool isInitialStartup = false)
        {
            var parts = command.Split('|');
            string cmd = parts[0] ?? string.Empty;

            if (string.Equals(cmd, "EXIT_APP", StringComparison.OrdinalIgnoreCase))
            {
                ExitCleanly();
                return;
            }

            // Example: "OPEN_BIN|b1|100|200" anchors at (100,200); "OPEN_BIN|b1|abc" fails to
            // parse x, so both coordinates come from the cursor.
            if (parts.Length >= 2 && string.Equals(cmd, "OPEN_BIN", StringComparison.OrdinalIgnoreCase))
            {
                string binId = parts[1];
                Win32Interop.GetCursorPos(out var cursorPt);
                int px = (parts.Length > 2 && int.TryParse(parts[2], out int pxi)) ? pxi : cursorPt.X;
                int py = (parts.Length > 3 && int.TryParse(parts[3], out int pyi)) ? pyi : cursorPt.Y;

                var targetBin = FindBin(binId);
                if (targetBin != null)
                {
                    _peekWindow?.HidePeek();
                    // The startup path calls ShowForBin, while later pipe requests go through
                    // ToggleAtScreenPoint; an unknown bin id opens the manager instead.
                    if (isInitialStartup)
                    {
                        _popupWindow!.ShowForBin(targetBin, new System.Drawing.Point(px, py));
                    }
                    else
                    {
                        _popupWindow!.ToggleAtScreenPoint(targetBin, new System.Drawing.Point(px, py));
                    }
                    if (_popupWindow!.IsVisible) _analyticsService?.TrackFeature("flyout");
                }
                else
                {
                    ShowManager(null);
                }
                return;
            }

            if (parts.Length >= 3 && string.Equals(cmd, "LAUNCH_ITEM", StringComparison.OrdinalIgnoreCase))
            {
                var bin = FindBin(parts[1]);
                // Item ids are matched ignoring case; an unknown bin or item does nothing at all.
                var targetItem = bin?.Items?.FirstOrDefault(it => string.Equals(it.Id, parts[2], StringComparison.OrdinalIgnoreCase));
                if (targetItem != null)
                {
                    _popupWindow?.HidePopup();
                    LaunchOrActivateItem(targetItem);
                }
                return;
            }

            if (parts.Length >= 2 && string.Equals(cmd, "OPEN_ALL", StringComparison.OrdinalIgnoreCase))
            {
                var bin = FindBin(parts[1]);
                // A missing bin, or one whose Items list is null, is ignored; otherwise the popup
                // closes and the workspace launch starts without being awaited.
                if (bin?.Items != null)
                {
                    _popupWindow?.HidePopup();
                    LauncherService.LaunchBinWorkspaceAsync(bin!, _runningAppsManager);
                }
                return;
            }

            if (string.Equals(cmd, "OPEN_SEARCH", StringComparison.OrdinalIgnoreCase))
            {
                _popupWindow?.HidePopup();
                EnsureOmniSearchWindow().ShowSearch();
                _analyticsService?.TrackFeature("omnisearch");
                return;
            }

            if (parts.Length >= 3 && string.Equals(cmd, "ADD_PATH", StringComparison.OrdinalIgnoreCase))
            {
                var bin = FindBin(parts[1]);
                // Everything after the bin id is joined back with '|', then whitespace and
                // surrounding quotes are trimmed, so "ADD_PATH|b1| \"C:\\Docs\" " yields C:\Docs;
                // the path must exist as a file or directory.
                string rawPath = string.Join("|", parts.Skip(2)).Trim().Trim('"');
                if (bin != null && !string.IsNullOrWhiteSpace(rawPath) && (File.Exists(rawPath) || Directory.Exists(rawPath)))
                {
                    // A path already in the bin (compared ignoring case) is not added again, but
                    // the confirmation balloon still shows.
                    if (!bin.Items.Any(it => string.Equals(it.TargetPath, rawPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        bin.Items.Add(BinItem.FromPath(rawPath));
                        // IconRevision is bumped before saving and refreshing, so the taskbar can
                        // tell that the bin's contents changed.
                        bin.IconRevision++;
                        _configService!.Save(true);
                        _taskbarManager!.RefreshBin(bin);
                        _runningAppsManager!.SyncRunningWindows();
                        _mainWindow?.RefreshFullUi();
                        RebuildTrayMenu();
                    }
                    try
                    {
                        // The trailing backslash is trimmed first so a folder path like "C:\Docs\"
                        // shows "Docs" rather than an empty name.
                        _trayIcon?.ShowBalloonTip(2200, "Added to Bin", $"Added \"{Path.GetFileName(rawPath.TrimEnd('\\'))}\" to \"{bin.Name}\".", Forms.ToolTipIcon.None);
                    }
                    catch { }
                }
                return;
            }

            if (parts.Length >= 2 && string.Equals(cmd, "SWITCH_PROFILE", StringComparison.OrdinalIgnoreCase))
            {
                SwitchActiveProfile(parts[1]);
                return;
            }

            if (parts.Length >= 2 && string.Equals(cmd, "ADD_ITEM", StringComparison.OrdinalIgnoreCase))
            {
                _popupWindow?.HidePopup();
                var bin = FindBin(parts[1]);
                // A bin id that is not found passes null to the manager method.
                EnsureMainWindow().OpenBinAndPromptAddItem(bin);
                RebuildTrayMenu();
                return;
            }

            if (parts.Length >= 2 && string.Equals(cmd, "FLYOUT_OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                _popupWindow?.HidePopup();
                var bin = FindBin(parts[1]);
                EnsureMainWindow().OpenBinWithFlyoutOptions(bin);
                RebuildTrayMenu();
                return;
            }

            if (parts.Length >= 2 && string.Equals(cmd, "CUSTOMIZE_BIN", StringComparison.OrdinalIgnoreCase))
            {
                _popupWindow?.HidePopup();
                var bin = FindBin(parts[1]);
                ShowManager(bin);
                return;
            }

            if (string.Equals(cmd, "NEW_BIN", StringComparison.OrdinalIgnoreCase))
            {
                _popupWindow?.HidePopup();
                EnsureMainWindow().CreateAndFocusNewBin();
                RebuildTrayMenu();
                return;
            }

            if (string.Equals(cmd, "SHOW_SETTINGS", StringComparison.OrdinalIgnoreCase))
            {
                _popupWindow?.HidePopup();
                EnsureMainWindow().OpenSettingsPane();
                RebuildTrayMenu();
                return;
            }

            // Fallback for unknown commands and for known ones that have too few parts.
            ShowManager(null);
        }



        /// <summary>
        /// Brings the first running window for the item to the front when one exists; otherwise
        /// launches the item.
        /// </summary>
        private void LaunchOrActivateItem(BinItem item)
        {
            if (item == null) return;

            var runningWindows = _runningAppsManager?.GetRunningWindowsForItem(item);
            if (runningWindows != null && runningWindows.Count > 0)
            {
                Win32Interop.ActivateAndRestoreWindow(runningWindows[0].Hwnd);
            }
            else
            {
                LauncherService.LaunchItem(item);
            }
        }

        private void SwitchActiveProfile(string profileIdOrAll)
        {
            // Resyncs only when ApplyProfile returns true. Transient windows are hidden first,
            // then taskbar bins, running windows, indicators, the manager and the tray menu are
            // rebuilt for the new bin set.
            if (_configService!.ApplyProfile(profileIdOrAll))
            {
                _analyticsService?.TrackFeature("profiles");
                _popupWindow?.HidePopup();
                _peekWindow?.HidePeek();
                _taskbarManager?.SyncAllBins();
                _runningAppsManager?.SyncRunningWindows();
                _indicatorOverlayManager?.SyncIndicators();
                _mainWindow?.RefreshFullUi();
                RebuildTrayMenu();
            }
        }

        /// <summary>
        /// Bin ids match ignoring case; returns null when no configuration or bin list is loaded,
        /// or when no bin matches.
        /// </summary>
        private BinGroup? FindBin(string id) =>
            _configService!.Current?.Bins?.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Tears everything down once; repeated calls return at once because the flag is set before
        /// any step runs.
        /// </summary>
        private void ExitCleanly()
        {
            if (_isShuttingDown) return;
            _isShuttingDown = true;

            try { _memoryTrimTimer?.Stop(); } catch { }
            // Cancelling ends the pipe loop's wait, so no new command is queued during teardown.
            try { _ipcCts?.Cancel(); } catch { }

            if (_trayIcon != null)
            {
                // The menu is detached before disposal so the icon never refers to a disposed
                // menu; hiding the icon before Dispose removes it from the notification area.
                var oldMenu = _trayIcon.ContextMenuStrip;
                _trayIcon.ContextMenuStrip = null;
                oldMenu?.Dispose();
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            _trayBoldFont?.Dispose();
            _trayBoldFont = null;
            _trayDrawingIcon?.Dispose();

            // Services are disposed before the windows close.
            _updateCheckService?.Dispose();
            _analyticsService?.Dispose();
            _hotkeyManager?.Dispose();
            _indicatorOverlayManager?.Dispose();
            _runningAppsManager?.Dispose();
            _taskbarManager?.Dispose();
            _iconService?.Dispose();

            _peekWindow?.Close();
            _omniSearchWindow?.Close();
            _popupWindow?.Close();
            if (_mainWindow != null)
            {
                // AllowRealClose is set before Close; the Closed handler then sees
                // _isShuttingDown, so it neither calls ExitCleanly again nor schedules a trim.
                _mainWindow.AllowRealClose = true;
                _mainWindow.Close();
            }

            // Shutdown is required because ShutdownMode is OnExplicitShutdown; closing windows
            // alone would leave the process running.
            Shutdown();
        }
    }
}
