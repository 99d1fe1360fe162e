using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Views;
using Forms = System.Windows.Forms;

namespace WinBins.Services
{
    /// <summary>
    /// Small click-through windows drawn over each bin's taskbar button: one dot per running app
    /// of the bin, the foreground one wider, and with the bin's ShowNotificationBadges the unread
    /// count read from those apps' window titles. App calls SyncIndicators only at start and after
    /// a profile switch, so the running-state, pin and button-rect events are followed here, and a
    /// poll catches title changes, which raise no event. Everything runs on the dispatcher thread.
    /// </summary>
    public sealed class TaskbarIndicatorOverlayManager : IDisposable
    {
        private const int MaxDots = 4;

        private readonly ConfigService _configService;
        private readonly TaskbarBinHostManager _taskbarManager;
        private readonly RunningAppsTaskbarManager _runningAppsManager;
        private readonly Dictionary<string, IndicatorOverlay> _overlays = new Dictionary<string, IndicatorOverlay>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-shot: a burst of events gives one sync after the last of them.
        /// </summary>
        private readonly DispatcherTimer _syncDebounceTimer;
        private readonly DispatcherTimer _pollTimer;
        private bool _disposed;

        public TaskbarIndicatorOverlayManager(ConfigService configService, TaskbarBinHostManager taskbarManager, RunningAppsTaskbarManager runningAppsManager, Dispatcher dispatcher)
        {
            _configService = configService;
            _taskbarManager = taskbarManager;
            _runningAppsManager = runningAppsManager;

            _syncDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
            _syncDebounceTimer.Tick += (_, __) =>
            {
                _syncDebounceTimer.Stop();
                SyncIndicators();
            };
            // Unread counts live in window titles, and a title change raises no event, so they are
            // re-read every second; the same tick notices a taskbar that slid away.
            _pollTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            _pollTimer.Tick += (_, __) => SyncIndicators();
            _pollTimer.Start();

            _runningAppsManager.RunningStateChanged += OnIndicatorStateChanged;
            _taskbarManager.TaskbarButtonRectsUpdated += OnIndicatorStateChanged;
            _taskbarManager.TaskbarPinStateChanged += OnIndicatorStateChanged;
            _taskbarManager.BinClosedFromTaskbar += OnIndicatorStateChanged;
        }

        /// <summary>
        /// Shows an overlay over the button of every bin on the taskbar that has a running app,
        /// updates its dots and badge, and closes the others. The button rects are then re-read
        /// from their cached elements; a change raises TaskbarButtonRectsUpdated, which moves the
        /// overlays on the next sync.
        /// </summary>
        public void SyncIndicators()
        {
            if (_disposed) return;

            List<BinGroup> taskbarBins = (_configService.Current?.Bins ?? new List<BinGroup>())
                .Where(b => b != null && (b.IsEnabledOnTaskbar || ShortcutService.IsBinPinnedOnTaskbar(b)))
                .ToList();
            Dictionary<string, List<BinRunningAppSummary>> running = _runningAppsManager.GetRunningAppsForBins(taskbarBins);
            bool taskbarOutOfSight = IsTaskbarOutOfSight();

            var shownIds = new List<string>();
            foreach (BinGroup bin in taskbarBins)
            {
                if (taskbarOutOfSight
                    || !running.TryGetValue(bin.Id, out List<BinRunningAppSummary> apps)
                    || !_taskbarManager.TryGetBinTaskbarRect(bin.Id, out Rect buttonRect))
                    continue;

                int unread = bin.ShowNotificationBadges
                    ? apps.Sum(app => RunningAppsTaskbarManager.GetUnreadCountForWindows(app.Windows))
                    : 0;
                if (!_overlays.TryGetValue(bin.Id, out IndicatorOverlay overlay))
                {
                    overlay = new IndicatorOverlay();
                    _overlays[bin.Id] = overlay;
                }
                overlay.Update(apps, unread, FluentTheme.GetEffectiveAccentBrush(bin.AccentColorHex));
                overlay.PlaceOver(buttonRect);
                shownIds.Add(bin.Id);
            }

            foreach (string id in _overlays.Keys.Except(shownIds, StringComparer.OrdinalIgnoreCase).ToList())
            {
                _overlays[id].Close();
                _overlays.Remove(id);
            }

            if (shownIds.Count > 0)
                _taskbarManager.RefreshCachedButtonRectsFastAsync(shownIds);
        }

        /// <summary>
        /// The taskbar animates its buttons into place after the manager window shows or hides,
        /// so the sync that re-reads the rects waits 400 ms.
        /// </summary>
        public void NotifyTaskbarLayoutShifted()
        {
            RestartSyncTimer(400);
        }

        public void Dispose()
        {
            _disposed = true;
            _syncDebounceTimer.Stop();
            _pollTimer.Stop();
            _runningAppsManager.RunningStateChanged -= OnIndicatorStateChanged;
            _taskbarManager.TaskbarButtonRectsUpdated -= OnIndicatorStateChanged;
            _taskbarManager.TaskbarPinStateChanged -= OnIndicatorStateChanged;
            _taskbarManager.BinClosedFromTaskbar -= OnIndicatorStateChanged;

            foreach (IndicatorOverlay overlay in _overlays.Values)
            {
                overlay.Close();
            }
            _overlays.Clear();
        }

        private void OnIndicatorStateChanged()
        {
            RestartSyncTimer(150);
        }

        private void RestartSyncTimer(int delayMs)
        {
            if (_disposed) return;
            _syncDebounceTimer.Stop();
            _syncDebounceTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            _syncDebounceTimer.Start();
        }

        /// <summary>
        /// True when the primary taskbar, the one whose button rects are cached, is hidden, has
        /// slid away (auto-hide leaves a sliver on screen) or sits behind a full-screen window in
        /// the foreground. Topmost overlays would float over the screen's content then.
        /// </summary>
        private static bool IsTaskbarOutOfSight()
        {
            IntPtr tray = Win32Interop.FindWindowExW(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            if (tray == IntPtr.Zero || !Win32Interop.IsWindowVisible(tray) || !Win32Interop.GetWindowRect(tray, out Win32Interop.RECT trayRect))
                return true;

            System.Drawing.Rectangle screen = Forms.Screen.FromHandle(tray).Bounds;
            System.Drawing.Rectangle visible = System.Drawing.Rectangle.Intersect(screen,
                System.Drawing.Rectangle.FromLTRB(trayRect.Left, trayRect.Top, trayRect.Right, trayRect.Bottom));
            if (visible.Width < 8 || visible.Height < 8)
                return true;

            IntPtr foreground = Win32Interop.GetForegroundWindow();
            if (foreground == IntPtr.Zero || foreground == tray || !Win32Interop.GetWindowRect(foreground, out Win32Interop.RECT fgRect))
                return false;
            // The desktop covers the whole screen too, with the taskbar still on top of it.
            string cls = Win32Interop.GetWindowClassNameSafe(foreground);
            if (cls == "Progman" || cls == "WorkerW")
                return false;
            return fgRect.Left <= screen.Left && fgRect.Top <= screen.Top && fgRect.Right >= screen.Right && fgRect.Bottom >= screen.Bottom;
        }

        /// <summary>
        /// A transparent, click-through window the size of one taskbar button, so the button
        /// under it still takes every click and hover.
        /// </summary>
        private sealed class IndicatorOverlay : Window
        {
            private readonly StackPanel _dots;
            private readonly Border _badge;
            private readonly TextBlock _badgeText;

            public IndicatorOverlay()
            {
                Title = "Bin indicators";
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                Focusable = false;
                IsHitTestVisible = false;

                SourceInitialized += (_, __) =>
                {
                    IntPtr hwnd = new WindowInteropHelper(this).Handle;
                    long exStyle = Win32Interop.GetWindowLongPtrW(hwnd, Win32Interop.GWL_EXSTYLE).ToInt64();
                    // Transparent to the mouse, off Alt+Tab and never activated.
                    exStyle |= Win32Interop.WS_EX_TOOLWINDOW | Win32Interop.WS_EX_TRANSPARENT | Win32Interop.WS_EX_NOACTIVATE;
                    Win32Interop.SetWindowLongPtrW(hwnd, Win32Interop.GWL_EXSTYLE, new IntPtr(exStyle));
                };

                // The dots sit just above the taskbar's own running line at the bottom of the
                // button, and the unread badge in its top-right corner.
                _dots = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                _badgeText = new TextBlock
                {
                    FontFamily = FluentTheme.BodyFont,
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                _badge = new Border
                {
                    Background = FluentTheme.BrushFromHex("#D13438"),
                    CornerRadius = new CornerRadius(7),
                    MinWidth = 14,
                    Height = 14,
                    Padding = new Thickness(4, 0, 4, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 3, 0),
                    Child = _badgeText
                };

                var root = new Grid();
                root.Children.Add(_dots);
                root.Children.Add(_badge);
                Content = root;
            }

            public void Update(List<BinRunningAppSummary> apps, int unread, Brush accent)
            {
                _dots.Children.Clear();
                foreach (BinRunningAppSummary app in apps.Take(MaxDots))
                {
                    // The foreground app gets a wider pill, like the taskbar's own active line.
                    _dots.Children.Add(new Border
                    {
                        Width = app.IsForeground ? 10 : 4,
                        Height = 4,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(1.5, 0, 1.5, 0),
                        Background = accent
                    });
                }
                _badgeText.Text = unread > 99 ? "99+" : unread.ToString();
                _badge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// The rect is in physical pixels, as UI Automation gives it, which SetWindowPos takes
            /// as they are; WPF then lays the content out in the matching DIP size. The window is
            /// placed before it is first shown, so it never flashes elsewhere, and made topmost
            /// again on every call, since a click on the taskbar raises it above other topmost
            /// windows.
            /// </summary>
            public void PlaceOver(Rect buttonRect)
            {
                IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
                Win32Interop.SetWindowPos(hwnd, Win32Interop.HWND_TOPMOST,
                    (int)Math.Round(buttonRect.Left), (int)Math.Round(buttonRect.Top),
                    (int)Math.Round(buttonRect.Width), (int)Math.Round(buttonRect.Height),
                    Win32Interop.SWP_NOACTIVATE);
                if (!IsVisible)
                    Show();
            }
        }
    }
}
