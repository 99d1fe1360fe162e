/*
 * Shows a frameless, topmost popup that does not take activation and lists the open windows of a
 * bin's running apps, next to the bin's taskbar button. TryShowForBin gets the app summaries from
 * the running-apps manager. RebuildRows turns each window into either a compact row or a card that
 * carries a live DWM thumbnail. PositionAboveAnchor then places the popup in physical pixels
 * against the work-area edge that the taskbar occupies. Thumbnail cards first record their source
 * window and host element in a pending list; SyncDwmThumbnails registers them after layout, and
 * UpdateDwmThumbnailRects maps each host into device pixels. A polling timer hides the popup once
 * the cursor has stayed away from both the popup and the taskbar button for a short time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    /// <summary>
    /// One instance is reused across bins: HidePeek only hides it and clears its rows, and
    /// TryShowForBin fills and shows it again, so _currentBin being null is what marks the popup as
    /// idle.
    /// </summary>
    public sealed class BinRunningPeekWindow : Window
    {
        /// <summary>
        /// Added to the extended window style in SourceInitialized, after the HWND exists, together
        /// with the tool-window bit.
        /// </summary>
        private const long WsExNoActivate = 0x08000000L;
        /// <summary>
        /// Attribute ids passed to DwmSetWindowAttribute with a 4-byte value of 1 once the handle
        /// has been created.
        /// </summary>
        private const int DwmwaDisallowPeek = 11;
        private const int DwmwaExcludedFromPeek = 12;

        private readonly ConfigService _configService;
        private readonly IconService _iconService;
        /// <summary>
        /// Supplies the per-bin window lists that RebuildRows shows and the resync that
        /// CloseWindowAndRefresh triggers after closing a window.
        /// </summary>
        private readonly RunningAppsTaskbarManager _runningAppsManager;
        /// <summary>
        /// Used only by the dismiss timer, to treat the cursor as inside while it is over or near
        /// this bin's taskbar button.
        /// </summary>
        private readonly TaskbarBinHostManager _taskbarManager;

        /// <summary>
        /// These elements are built once in the constructor; RebuildRows restyles them and refills
        /// _rowsPanel for each bin.
        /// </summary>
        private readonly Border _outerBorder;
        private readonly Grid _animRoot;
        /// <summary>
        /// DWM thumbnails are drawn by the compositor at fixed window coordinates and would not
        /// follow this transform, so thumbnail mode skips the slide and resets Y to 0.
        /// </summary>
        private readonly TranslateTransform _slideTransform;
        private readonly Border _accentDot;
        private readonly TextBlock _headerTitle;
        private readonly Border _countBadge;
        private readonly TextBlock _countBadgeText;
        private readonly StackPanel _rowsPanel;
        private readonly ScrollViewer _rowsScroll;

        /// <summary>
        /// The delegate is kept in a field so that Closed can remove the same instance from the
        /// static FluentTheme.ThemeChanged event; otherwise that event would keep the window
        /// reachable.
        /// </summary>
        private readonly Action _themeChangedHandler;
        /// <summary>
        /// Polls the cursor while the popup is shown. It is started by TryShowForBin and stopped by
        /// HidePeek, or by its own tick once the popup is no longer visible.
        /// </summary>
        private readonly DispatcherTimer _dismissTimer;
        /// <summary>
        /// Compared by Id, case-insensitively, to detect a repeat request for the bin already on
        /// screen. Delayed refreshes and theme rebuilds check it before acting.
        /// </summary>
        private BinGroup? _currentBin;
        /// <summary>
        /// Kept so that a refresh after closing a window can reposition the popup and dismiss
        /// taskbar previews at the same spot without a new anchor.
        /// </summary>
        private System.Drawing.Point _lastAnchorPx;
        /// <summary>
        /// Not cleared by HidePeek. If the foreground window at show time is zero or the popup
        /// itself, the value from an earlier show stays in use for the focus highlight.
        /// </summary>
        private IntPtr _priorForegroundHwnd = IntPtr.Zero;
        /// <summary>
        /// Zero means the cursor was inside on the last check; otherwise it holds the
        /// Environment.TickCount value from the first tick the cursor was seen outside.
        /// </summary>
        private int _outsideStartTick;

        /// <summary>
        /// Builds the whole visual tree in code: a bordered frame holding a header (accent dot,
        /// title, count badge) above a scroll viewer of rows. Nothing is shown until TryShowForBin
        /// runs.
        /// </summary>
        public BinRunningPeekWindow(ConfigService configService, IconService iconService, RunningAppsTaskbarManager runningAppsManager, TaskbarBinHostManager taskbarManager)
        {
            _configService = configService;
            _iconService = iconService;
            _runningAppsManager = runningAppsManager;
            _taskbarManager = taskbarManager;

            // Window config
            Title = "Bin Open Windows";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            // SizeToContent lets ActualWidth and ActualHeight follow the rows after UpdateLayout,
            // and PositionAboveAnchor depends on that when it computes the popup size in pixels.
            SizeToContent = SizeToContent.WidthAndHeight;
            Background = Brushes.Transparent;
            Foreground = FluentTheme.TextPrimary;
            FontFamily = FluentTheme.BodyFont;

            // Window Chrome
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(-1),
                CornerRadius = new CornerRadius(0)
            });

            // Runs once the HWND exists and before the window is first drawn, so the window styles
            // and DWM attributes are in place from the first show.
            SourceInitialized += (_, __) =>
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // The existing extended style is read back and OR-ed, so bits already set by
                    // WPF are kept.
                    long exStyle = Win32Interop.GetWindowLongPtrW(hwnd, Win32Interop.GWL_EXSTYLE).ToInt64();
                    exStyle |= Win32Interop.WS_EX_TOOLWINDOW | WsExNoActivate;
                    Win32Interop.SetWindowLongPtrW(hwnd, Win32Interop.GWL_EXSTYLE, new IntPtr(exStyle));

                    ApplyDwmStyling(hwnd);

                    // DwmSetWindowAttribute takes the value by reference, so a local int is used
                    // as the 4-byte BOOL.
                    int enable = 1;
                    Win32Interop.DwmSetWindowAttribute(hwnd, DwmwaDisallowPeek, ref enable, sizeof(int));
                    Win32Interop.DwmSetWindowAttribute(hwnd, DwmwaExcludedFromPeek, ref enable, sizeof(int));
                }
            };

            // Subscribe to theme changes
            _themeChangedHandler = () =>
            {
                // Theme change events may come from another thread, so the work is marshalled to
                // the dispatcher. Rows, and the live thumbnails that the rebuild releases, are
                // rebuilt only while a bin is shown.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    IntPtr hwnd = new WindowInteropHelper(this).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        ApplyDwmStyling(hwnd);
                    }
                    if (IsVisible && _currentBin != null)
                    {
                        RebuildRows();
                        // RebuildRows cleared every thumbnail. Re-registering at Loaded priority
                        // waits until the new cards have been laid out and have positions to map.
                        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SyncDwmThumbnails));
                    }
                }));
            };
            FluentTheme.ThemeChanged += _themeChangedHandler;
            Closed += (_, __) => FluentTheme.ThemeChanged -= _themeChangedHandler;

            // At 55 ms the cursor is sampled about 18 times a second, so the 240 ms grace period
            // in DismissTimer_Tick ends on roughly the fifth tick after the cursor first leaves.
            _dismissTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(55)
            };
            _dismissTimer.Tick += DismissTimer_Tick;

            // Animation setup
            _slideTransform = new TranslateTransform(0, 0);
            // The slide transform sits on the inner grid, so the entrance animation moves the
            // content while the rounded frame stays in place.
            _animRoot = new Grid { RenderTransform = _slideTransform };

            // Main outer frame container
            _outerBorder = new Border
            {
                Background = FluentTheme.PopupBg,
                BorderBrush = FluentTheme.SubtleBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 7, 8, 7),
                MinWidth = 216,
                MaxWidth = 310
            };

            var contentStack = new StackPanel();

            // Header (Clean, minimal header with dot, left-aligned title, right pill badge)
            var headerDock = new DockPanel
            {
                Margin = new Thickness(4, 0, 4, 5),
                LastChildFill = true
            };

            _countBadgeText = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _countBadge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Child = _countBadgeText
            };
            // The badge is docked right and added before the title stack; with LastChildFill the
            // title stack, added last, takes the remaining width.
            DockPanel.SetDock(_countBadge, Dock.Right);
            headerDock.Children.Add(_countBadge);

            var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _accentDot = new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            titleStack.Children.Add(_accentDot);

            _headerTitle = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 215,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleStack.Children.Add(_headerTitle);
            headerDock.Children.Add(titleStack);

            contentStack.Children.Add(headerDock);

            // Rows
            _rowsPanel = new StackPanel();
            // These are the list-mode settings. RebuildRows switches the viewer to horizontal
            // scrolling and a 200 DIP height when thumbnails are enabled.
            _rowsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 260,
                FocusVisualStyle = null,
                Content = _rowsPanel
            };
            // DWM draws thumbnails independently of WPF content, so every scroll has to move their
            // destination rectangles by hand.
            _rowsScroll.ScrollChanged += (_, __) => UpdateDwmThumbnailRects();
            // Thumbnail registrations belong to this window's HWND and are released when it
            // closes.
            Closed += (_, __) => ClearActiveThumbnails();
            contentStack.Children.Add(_rowsScroll);

            _animRoot.Children.Add(contentStack);
            _outerBorder.Child = _animRoot;
            Content = _outerBorder;
        }

        /// <summary>
        /// Holds (source window, host element) pairs. CreateThumbnailCard adds to it during
        /// RebuildRows and SyncDwmThumbnails reads it. Entries stay until the next clear, so every
        /// sync registers them all again.
        /// </summary>
        private readonly List<Tuple<IntPtr, FrameworkElement>> _pendingThumbHosts = new List<Tuple<IntPtr, FrameworkElement>>();
        /// <summary>
        /// Holds (thumbnail handle, source window, host element). Each handle here is unregistered
        /// before the list is cleared.
        /// </summary>
        private readonly List<Tuple<IntPtr, IntPtr, FrameworkElement>> _activeThumbnails = new List<Tuple<IntPtr, IntPtr, FrameworkElement>>();

        /// <summary>
        /// Reads the backdrop style and opacity percent from the current config, falling back to
        /// Acrylic and 82 when no config is loaded, and passes the active light or dark theme. It
        /// runs on handle creation, on theme change and on every show.
        /// </summary>
        private void ApplyDwmStyling(IntPtr hwnd)
        {
            BinBackdropStyle style = _configService.Current?.FlyoutBackdrop ?? BinBackdropStyle.Acrylic;
            int opacity = _configService.Current?.FlyoutOpacityPercent ?? 82;
            Win32Interop.ApplyFlyoutBackdropAndOpacity(hwnd, (int)style, opacity, FluentTheme.IsLightThemeActive);
        }

        /// <summary>
        /// Returns false, and hides the popup if it is showing this same bin, when the bin has no
        /// running apps. A repeat call for the bin already visible only resets the outside timer:
        /// the rows are not rebuilt and the popup is not moved.
        /// </summary>
        public bool TryShowForBin(BinGroup bin, System.Drawing.Point anchorScreenPx)
        {
            if (bin == null || _runningAppsManager == null) return false;

            var apps = _runningAppsManager.GetRunningAppsForBin(bin);
            if (apps.Count == 0)
            {
                if (IsVisible && string.Equals(_currentBin?.Id, bin.Id, StringComparison.OrdinalIgnoreCase))
                {
                    HidePeek();
                }
                return false;
            }

            // The same bin is already on screen, so the cursor is simply treated as back inside.
            if (IsVisible && string.Equals(_currentBin?.Id, bin.Id, StringComparison.OrdinalIgnoreCase))
            {
                _outsideStartTick = 0;
                return true;
            }

            // Sample the true foreground window before opening the preview so card clicks
            // can reliably distinguish the active target from a preview that is already on screen.
            IntPtr currentFg = Win32Interop.GetForegroundWindow();
            // Before the first show this handle is zero, and any non-zero foreground window is
            // then recorded.
            IntPtr ourHwnd = new WindowInteropHelper(this).Handle;
            if (currentFg != IntPtr.Zero && currentFg != ourHwnd)
            {
                _priorForegroundHwnd = currentFg;
            }

            _currentBin = bin;
            _lastAnchorPx = anchorScreenPx;
            _outsideStartTick = 0;

            // Forcibly hides the system's own taskbar thumbnail windows near the anchor, so they
            // do not overlap this popup.
            Win32Interop.DismissTaskbarThumbnailWindows(anchorScreenPx, forceHideAll: true);
            // The summaries already fetched are passed in, so RebuildRows does not query the
            // manager a second time.
            RebuildRows(apps);

            if (!IsVisible)
            {
                // Showing at opacity 0 avoids a visible frame at the old position before
                // PositionAboveAnchor moves the window.
                Opacity = 0;
                Show();
            }

            // Forces measure and arrange now, so the popup size used for positioning reflects the
            // rows just built.
            UpdateLayout();
            PositionAboveAnchor(anchorScreenPx);

            Opacity = 1;

            // Ensure DWM styling applies after show
            IntPtr showHwnd = new WindowInteropHelper(this).Handle;
            if (showHwnd != IntPtr.Zero)
            {
                ApplyDwmStyling(showHwnd);
            }

            // Thumbnail mode waits for layout and then registers thumbnails without sliding. List
            // mode has no thumbnails, so it plays the slide-and-fade entrance instead.
            bool showThumbnails = _configService.Current?.ShowLiveWindowThumbnails ?? true;
            if (showThumbnails)
            {
                _slideTransform.Y = 0;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SyncDwmThumbnails));
            }
            else
            {
                PlayEntranceAnimation();
            }

            _dismissTimer.Start();
            return true;
        }

        /// <summary>
        /// The order matters. Thumbnails are unregistered before hiding, and clearing _currentBin
        /// afterwards turns any pending delayed refresh, timer tick or theme rebuild into a no-op.
        /// </summary>
        public void HidePeek()
        {
            _dismissTimer.Stop();
            _outsideStartTick = 0;
            ClearActiveThumbnails();
            if (IsVisible)
            {
                Hide();
            }
            _rowsPanel.Children.Clear();
            _currentBin = null;
        }

        /// <summary>
        /// Unregisters every active thumbnail and ignores failures. The pending list is cleared
        /// too, so SyncDwmThumbnails has nothing to register until RebuildRows creates cards again.
        /// </summary>
        private void ClearActiveThumbnails()
        {
            foreach (var active in _activeThumbnails)
            {
                if (active.Item1 != IntPtr.Zero)
                {
                    try { Win32Interop.DwmUnregisterThumbnail(active.Item1); } catch { }
                }
            }
            _activeThumbnails.Clear();
            _pendingThumbHosts.Clear();
        }

        /// <summary>
        /// Re-registers every pending host from scratch against this popup's HWND, then positions
        /// them all. It returns early if the popup has no handle or is hidden.
        /// </summary>
        private void SyncDwmThumbnails()
        {
            IntPtr hWndPeek = new WindowInteropHelper(this).Handle;
            if (hWndPeek == IntPtr.Zero || !IsVisible)
            {
                return;
            }

            foreach (var active in _activeThumbnails)
            {
                if (active.Item1 != IntPtr.Zero)
                {
                    try { Win32Interop.DwmUnregisterThumbnail(active.Item1); } catch { }
                }
            }
            _activeThumbnails.Clear();

            foreach (var pending in _pendingThumbHosts)
            {
                IntPtr hWndSrc = pending.Item1;
                FrameworkElement host = pending.Item2;
                // Entries whose source window has closed since the cards were built are skipped.
                // They get no registration, and their host stays as an empty dark box.
                if (hWndSrc == IntPtr.Zero || !Win32Interop.IsWindow(hWndSrc) || host == null) continue;

                int hr = Win32Interop.DwmRegisterThumbnail(hWndPeek, hWndSrc, out IntPtr hThumb);
                // An HRESULT of 0 (S_OK) together with a non-null handle is the only result that
                // is kept.
                if (hr == 0 && hThumb != IntPtr.Zero)
                {
                    _activeThumbnails.Add(Tuple.Create(hThumb, hWndSrc, host));
                }
            }

            UpdateDwmThumbnailRects();
        }

        /// <summary>
        /// Maps each host's WPF position into device pixels inside the popup and fits the source
        /// window into it with its aspect ratio kept. At 150% scaling, a 198x114 host at (10,40)
        /// gives a 297x171 slot at (15,60); a 1920x1080 source scales by min(0.1547, 0.1583) to
        /// 297x167 and lands from top 62 to bottom 229.
        /// </summary>
        private void UpdateDwmThumbnailRects()
        {
            if (_activeThumbnails.Count == 0 || !IsVisible) return;

            var source = PresentationSource.FromVisual(this);
            Matrix transformToDevice = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            // A missing or degenerate scale falls back to 1.0, which treats DIPs as pixels.
            double scaleX = transformToDevice.M11 > 0 ? transformToDevice.M11 : 1.0;
            double scaleY = transformToDevice.M22 > 0 ? transformToDevice.M22 : 1.0;

            // The viewport is measured in the window's coordinates, the same space the host
            // positions are converted into below.
            Point scrollPos = _rowsScroll.TransformToAncestor(this).Transform(new Point(0, 0));
            Rect viewportRect = new Rect(
                scrollPos.X,
                scrollPos.Y,
                _rowsScroll.ViewportWidth > 0 ? _rowsScroll.ViewportWidth : _rowsScroll.ActualWidth,
                _rowsScroll.ViewportHeight > 0 ? _rowsScroll.ViewportHeight : _rowsScroll.ActualHeight);

            foreach (var active in _activeThumbnails)
            {
                IntPtr hThumb = active.Item1;
                FrameworkElement host = active.Item3;
                // Hosts no larger than 2 DIPs have not been laid out yet, so their thumbnails keep
                // whatever state they last had.
                if (hThumb == IntPtr.Zero || host == null || host.ActualWidth <= 2 || host.ActualHeight <= 2) continue;

                try
                {
                    Point logicalPos = host.TransformToAncestor(this).Transform(new Point(0, 0));
                    Rect hostRect = new Rect(logicalPos.X, logicalPos.Y, host.ActualWidth, host.ActualHeight);

                    // Only the horizontal edges are tested, with 4 DIPs of slack, because
                    // thumbnail mode scrolls sideways. A card reaching past the viewport is hidden
                    // whole, since DWM would otherwise draw it outside the scroll area.
                    if (viewportRect.Width > 0 && (hostRect.Left < viewportRect.Left - 4 || hostRect.Right > viewportRect.Right + 4))
                    {
                        var props = new Win32Interop.DWM_THUMBNAIL_PROPERTIES
                        {
                            dwFlags = Win32Interop.DWM_TNP_VISIBLE,
                            fVisible = false
                        };
                        Win32Interop.DwmUpdateThumbnailProperties(hThumb, ref props);
                        continue;
                    }

                    double destW = hostRect.Width * scaleX;
                    double destH = hostRect.Height * scaleY;
                    double destLeft = hostRect.Left * scaleX;
                    double destTop = hostRect.Top * scaleY;

                    double finalW = destW;
                    double finalH = destH;

                    if (Win32Interop.DwmQueryThumbnailSourceSize(hThumb, out var srcSize) == 0 &&
                        srcSize.x > 0 && srcSize.y > 0)
                    {
                        // Uses the smaller of the two scale factors so the whole source fits. Each
                        // side is kept at 16 pixels or more, and the result is centered in the
                        // slot.
                        double ratio = Math.Min(destW / srcSize.x, destH / srcSize.y);
                        finalW = Math.Max(16, srcSize.x * ratio);
                        finalH = Math.Max(16, srcSize.y * ratio);
                        destLeft += (destW - finalW) / 2.0;
                        destTop += (destH - finalH) / 2.0;
                    }

                    var renderProps = new Win32Interop.DWM_THUMBNAIL_PROPERTIES
                    {
                        dwFlags = Win32Interop.DWM_TNP_RECTDESTINATION | Win32Interop.DWM_TNP_OPACITY | Win32Interop.DWM_TNP_VISIBLE | Win32Interop.DWM_TNP_SOURCECLIENTAREAONLY,
                        rcDestination = new Win32Interop.RECT
                        {
                            Left = (int)Math.Round(destLeft),
                            Top = (int)Math.Round(destTop),
                            Right = (int)Math.Round(destLeft + finalW),
                            Bottom = (int)Math.Round(destTop + finalH)
                        },
                        opacity = 255,
                        fVisible = true,
                        fSourceClientAreaOnly = false
                    };

                    Win32Interop.DwmUpdateThumbnailProperties(hThumb, ref renderProps);
                }
                catch { }
            }
        }

        /// <summary>
        /// Clears the old rows and thumbnails, then rebuilds from the preloaded summaries or a
        /// fresh query. It returns false, leaving the rows empty, when no bin is set or the total
        /// window count is zero. Two apps with 3 and 1 windows give a badge of "4" and four cards
        /// or rows.
        /// </summary>
        private bool RebuildRows(List<BinRunningAppSummary>? preloaded = null)
        {
            ClearActiveThumbnails();
            _rowsPanel.Children.Clear();
            if (_currentBin == null) return false;

            var apps = preloaded ?? _runningAppsManager.GetRunningAppsForBin(_currentBin);
            // A summary whose Windows list is null counts as zero windows.
            int totalWindows = apps.Sum(r => r.Windows?.Count ?? 0);
            if (totalWindows == 0) return false;

            bool showThumbnails = _configService.Current?.ShowLiveWindowThumbnails ?? true;
            if (showThumbnails)
            {
                // Thumbnail mode lays the cards out in one horizontal strip that can grow to 920
                // DIPs before it scrolls.
                _outerBorder.MaxWidth = 920;
                _rowsPanel.Orientation = Orientation.Horizontal;
                _rowsScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                _rowsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _rowsScroll.MaxHeight = 200;
            }
            else
            {
                _outerBorder.MaxWidth = 310;
                _rowsPanel.Orientation = Orientation.Vertical;
                _rowsScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _rowsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                _rowsScroll.MaxHeight = 260;
            }

            Brush accent = FluentTheme.GetEffectiveAccentBrush(_currentBin.AccentColorHex);
            _accentDot.Background = accent;

            _headerTitle.Text = "Open in " + _currentBin.Name;

            _countBadge.Background = FluentTheme.GetTintedPillBgBrush(_currentBin.AccentColorHex, 42);
            _countBadge.BorderBrush = FluentTheme.GetTintedPillBgBrush(_currentBin.AccentColorHex, 95);
            _countBadge.BorderThickness = new Thickness(1);
            _countBadgeText.Text = totalWindows.ToString();

            foreach (var appSummary in apps)
            {
                // Each app's icon is looked up once and shared by all of that app's windows.
                ImageSource? iconSrc = _iconService.GetItemImageSource(appSummary.Item);

                foreach (var win in appSummary.Windows)
                {
                    if (showThumbnails)
                    {
                        _rowsPanel.Children.Add(CreateThumbnailCard(appSummary.Item, win, iconSrc, accent));
                    }
                    else
                    {
                        _rowsPanel.Children.Add(CreateWindowRow(appSummary.Item, win, iconSrc, accent));
                    }
                }
            }

            // Both panels are invalidated so the new content is measured before the caller's
            // UpdateLayout.
            _rowsPanel.InvalidateMeasure();
            _rowsScroll.InvalidateMeasure();
            return true;
        }

        /// <summary>
        /// Builds a card with a header (icon, title, close button) over a fixed host for the live
        /// thumbnail. A window counts as focused if it was foreground before the popup opened, or
        /// is flagged foreground, and is not minimized. Focused cards get a tint, a bold title and
        /// a minimize-on-click tooltip.
        /// </summary>
        private Border CreateThumbnailCard(BinItem item, RunningWindowEntry win, ImageSource? iconSrc, Brush binAccent)
        {
            bool isFocused = (win.Hwnd == _priorForegroundHwnd || win.IsForeground) && !win.IsMinimized;

            Brush idleBg = isFocused ? FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 30) : FluentTheme.CardBg;
            Brush idleBorder = isFocused ? FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 110) : FluentTheme.CardBorder;

            var card = new Border
            {
                Width = 216,
                Background = idleBg,
                BorderBrush = idleBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(8, 6, 8, 8),
                Margin = new Thickness(3, 2, 3, 2),
                Cursor = Cursors.Hand,
                ToolTip = isFocused ? win.Title + " (Click to minimize)" : win.Title
            };

            var cardStack = new StackPanel();

            // Header Row: icon, title (grows), close button
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Image
            {
                Width = 16,
                Height = 16,
                Source = iconSrc,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            Grid.SetColumn(icon, 0);
            headerGrid.Children.Add(icon);

            // A blank window title falls back to the bin item's name.
            string windowTitle = !string.IsNullOrWhiteSpace(win.Title) ? win.Title : item.Name;
            var titleText = new TextBlock
            {
                Text = windowTitle,
                FontSize = 11.5,
                FontWeight = isFocused ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = win.IsMinimized ? FluentTheme.TextMuted : FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(titleText, 1);
            headerGrid.Children.Add(titleText);

            var closeIcon = new TextBlock
            {
                Text = "\uE711",
                FontFamily = FluentTheme.IconFont,
                FontSize = 9.0,
                Foreground = FluentTheme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var closeBtn = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.65,
                ToolTip = "Close window",
                Child = closeIcon
            };

            closeBtn.MouseEnter += (_, __) =>
            {
                closeBtn.Opacity = 1.0;
                closeBtn.Background = FluentTheme.BrushFromHex("#CCC42B1C");
                closeIcon.Foreground = Brushes.White;
            };
            closeBtn.MouseLeave += (_, __) =>
            {
                closeBtn.Opacity = 0.65;
                closeBtn.Background = Brushes.Transparent;
                closeIcon.Foreground = FluentTheme.TextMuted;
            };
            // Both press and release are handled here so the click does not bubble to the card's
            // own handler, which would also activate the window being closed.
            closeBtn.MouseLeftButtonDown += (s, e) => e.Handled = true;
            closeBtn.MouseLeftButtonUp += (s, e) =>
            {
                CloseWindowAndRefresh(win.Hwnd);
                e.Handled = true;
            };

            Grid.SetColumn(closeBtn, 2);
            headerGrid.Children.Add(closeBtn);

            cardStack.Children.Add(headerGrid);

            // Fixed DWM Thumbnail Host
            var thumbnailHost = new Border
            {
                Width = 198,
                Height = 114,
                CornerRadius = new CornerRadius(5),
                Background = FluentTheme.BrushFromHex("#18000000"),
                BorderBrush = FluentTheme.SubtleBorder,
                BorderThickness = new Thickness(1)
            };

            // Add host to the pending list so DWM attaches to it
            _pendingThumbHosts.Add(new Tuple<IntPtr, FrameworkElement>(win.Hwnd, thumbnailHost));
            cardStack.Children.Add(thumbnailHost);

            card.Child = cardStack;

            // Hover and click actions
            card.MouseEnter += (_, __) =>
            {
                card.Background = FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 46);
                card.BorderBrush = FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 125);
                closeBtn.Opacity = 1.0;
            };
            card.MouseLeave += (_, __) =>
            {
                card.Background = idleBg;
                card.BorderBrush = idleBorder;
                closeBtn.Opacity = 0.65;
            };
            // The popup hides first. isFocused was fixed when the card was built, but the window's
            // existence and minimized state are checked live, so a window minimized since then is
            // restored rather than minimized again.
            card.MouseLeftButtonUp += (s, e) =>
            {
                HidePeek();
                if (isFocused && Win32Interop.IsWindow(win.Hwnd) && !Win32Interop.IsIconic(win.Hwnd))
                {
                    Win32Interop.MinimizeWindow(win.Hwnd);
                }
                else
                {
                    Win32Interop.ActivateAndRestoreWindow(win.Hwnd);
                }
                e.Handled = true;
            };
            // A middle-button release closes the window instead of activating it.
            card.MouseUp += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Middle)
                {
                    CloseWindowAndRefresh(win.Hwnd);
                    e.Handled = true;
                }
            };

            return card;
        }

        /// <summary>
        /// List-mode counterpart of CreateThumbnailCard, with the same focus rule and the same
        /// click, middle-click and close behaviour, but no thumbnail host is registered.
        /// </summary>
        private Border CreateWindowRow(BinItem item, RunningWindowEntry win, ImageSource? iconSrc, Brush binAccent)
        {
            bool isFocused = (win.Hwnd == _priorForegroundHwnd || win.IsForeground) && !win.IsMinimized;

            Brush idleBg = isFocused ? FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 28) : Brushes.Transparent;
            Brush idleBorder = isFocused ? FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 85) : Brushes.Transparent;

            var row = new Border
            {
                Background = idleBg,
                BorderBrush = idleBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 6, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
                ToolTip = isFocused ? win.Title + " (Click to minimize)" : win.Title
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Col 0: Active Indicator & Icon
            var iconStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
            // The small bar left of the icon is taller, accent-colored and fully opaque for the
            // focused window.
            iconStack.Children.Add(new Border
            {
                Width = 3,
                Height = isFocused ? 14 : 7,
                CornerRadius = new CornerRadius(1.5),
                Background = isFocused ? binAccent : FluentTheme.TextMuted,
                Opacity = isFocused ? 1.0 : 0.65,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });

            var icon = new Image
            {
                Width = 20,
                Height = 20,
                Source = iconSrc,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            iconStack.Children.Add(icon);

            Grid.SetColumn(iconStack, 0);
            grid.Children.Add(iconStack);

            // Col 1: Titles
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            string windowTitle = !string.IsNullOrWhiteSpace(win.Title) ? win.Title : item.Name;

            var mainTitle = new TextBlock
            {
                Text = windowTitle,
                FontSize = 12.0,
                FontWeight = isFocused ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = FluentTheme.TextPrimary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 215
            };
            textStack.Children.Add(mainTitle);

            // Show sub-label if window title differs from item name or if minimized
            if (win.IsMinimized || (!string.IsNullOrWhiteSpace(item.Name) && !string.Equals(windowTitle, item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                string subLabel = win.IsMinimized ? (item.Name + " • Minimized") : item.Name;
                textStack.Children.Add(new TextBlock
                {
                    Text = subLabel,
                    FontSize = 10.5,
                    Foreground = FluentTheme.TextMuted,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 215,
                    Margin = new Thickness(0, 0.5, 0, 0)
                });
            }

            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // Col 2: Close button
            var closeIcon = new TextBlock
            {
                Text = "\uE711", // Segoe MDL2 Close icon
                FontFamily = FluentTheme.IconFont,
                FontSize = 9.5,
                Foreground = FluentTheme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var closeBtn = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Opacity = 0.65,
                ToolTip = "Close " + (string.IsNullOrWhiteSpace(win.Title) ? item.Name : win.Title),
                Child = closeIcon
            };

            closeBtn.MouseEnter += (_, __) =>
            {
                closeBtn.Opacity = 1.0;
                closeBtn.Background = FluentTheme.SubtleHoverBg;
                closeIcon.Foreground = FluentTheme.DangerBrush;
            };
            closeBtn.MouseLeave += (_, __) =>
            {
                closeBtn.Opacity = 0.65;
                closeBtn.Background = Brushes.Transparent;
                closeIcon.Foreground = FluentTheme.TextMuted;
            };
            // Handling both button events keeps the close click from reaching the row's activate
            // handler.
            closeBtn.MouseLeftButtonDown += (s, e) => e.Handled = true;
            closeBtn.MouseLeftButtonUp += (s, e) =>
            {
                CloseWindowAndRefresh(win.Hwnd);
                e.Handled = true;
            };

            Grid.SetColumn(closeBtn, 2);
            grid.Children.Add(closeBtn);

            row.Child = grid;

            // Hover effect
            row.MouseEnter += (_, __) =>
            {
                row.Background = FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 44);
                row.BorderBrush = FluentTheme.GetTintedPillBgBrush(_currentBin?.AccentColorHex, 105);
                closeBtn.Opacity = 1.0;
            };
            row.MouseLeave += (_, __) =>
            {
                row.Background = idleBg;
                row.BorderBrush = idleBorder;
                closeBtn.Opacity = 0.65;
            };

            // Click action
            row.MouseLeftButtonUp += (s, e) =>
            {
                HidePeek();
                if (isFocused && Win32Interop.IsWindow(win.Hwnd) && !Win32Interop.IsIconic(win.Hwnd))
                {
                    Win32Interop.MinimizeWindow(win.Hwnd);
                }
                else
                {
                    Win32Interop.ActivateAndRestoreWindow(win.Hwnd);
                }
                e.Handled = true;
            };

            // Middle click to close window
            row.MouseUp += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Middle)
                {
                    CloseWindowAndRefresh(win.Hwnd);
                    e.Handled = true;
                }
            };

            return row;
        }

        /// <summary>
        /// Asks the window to close, then after 180 ms resyncs the running windows and rebuilds the
        /// list. The popup hides if nothing is left; otherwise it is repositioned, and its
        /// thumbnails are re-registered in thumbnail mode. Each call creates its own one-shot
        /// timer.
        /// </summary>
        private void CloseWindowAndRefresh(IntPtr targetHwnd)
        {
            Win32Interop.CloseWindowGracefully(targetHwnd);

            var refreshDelay = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            refreshDelay.Tick += (_, __) =>
            {
                // Stopping inside the tick makes this timer fire exactly once.
                refreshDelay.Stop();
                _runningAppsManager?.SyncRunningWindows(false);

                // The popup may have been hidden or switched off during the delay, and then there
                // is nothing to refresh.
                if (!IsVisible || _currentBin == null) return;

                if (!RebuildRows())
                {
                    HidePeek();
                    return;
                }

                UpdateLayout();
                // The row count has changed and so has the popup size, so it is placed against the
                // anchor again.
                PositionAboveAnchor(_lastAnchorPx);

                bool showThumbnails = _configService.Current?.ShowLiveWindowThumbnails ?? true;
                if (showThumbnails)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SyncDwmThumbnails));
                }
            };
            refreshDelay.Start();
        }

        /// <summary>
        /// Hit-tests the cursor in screen pixels. The popup rectangle is padded by 16 on three
        /// sides and 24 below, and the taskbar button by 14 on three sides and 24 above, so the gap
        /// between them still counts as inside. With the popup bottom at 1000, a cursor at y 1020
        /// is still inside.
        /// </summary>
        private void DismissTimer_Tick(object? sender, EventArgs e)
        {
            if (!IsVisible || _currentBin == null)
            {
                _dismissTimer.Stop();
                return;
            }

            // If the cursor position can't be read, this tick is skipped and the timer state is
            // left as it was.
            if (!Win32Interop.GetCursorPos(out Win32Interop.POINT pt))
                return;

            bool isInside = false;

            IntPtr hWndPeek = new WindowInteropHelper(this).Handle;
            if (hWndPeek != IntPtr.Zero && Win32Interop.GetWindowRect(hWndPeek, out var peekRect))
            {
                if (pt.X >= peekRect.Left - 16 && pt.X <= peekRect.Right + 16 && pt.Y >= peekRect.Top - 16 && pt.Y <= peekRect.Bottom + 24)
                {
                    isInside = true;
                }
            }

            bool overTaskbarButton = false;
            if (_taskbarManager != null && _taskbarManager.TryGetBinTaskbarRect(_currentBin.Id, out var taskbarRect))
            {
                if (pt.X >= taskbarRect.Left - 14 && pt.X <= taskbarRect.Right + 14 &&
                    pt.Y >= taskbarRect.Top - 24 && pt.Y <= taskbarRect.Bottom + 14)
                {
                    isInside = true;
                    overTaskbarButton = true;
                }
            }

            // While the cursor is over the button, each tick checks for system taskbar previews
            // without force and hides them forcibly only when that check returns true.
            if (overTaskbarButton)
            {
                if (Win32Interop.DismissTaskbarThumbnailWindows(_lastAnchorPx, false))
                {
                    Win32Interop.DismissTaskbarThumbnailWindows(_lastAnchorPx, forceHideAll: true);
                }
            }

            if (isInside)
            {
                _outsideStartTick = 0;
                return;
            }

            // The first tick outside only records the time, so hiding always waits for at least
            // one more tick.
            if (_outsideStartTick == 0)
            {
                _outsideStartTick = Environment.TickCount;
                return;
            }

            // With a start tick of 10,000 and a current tick of 10,250, elapsed is 250, which is
            // at least 240, so the popup hides. Math.Abs also lets a negative difference reach the
            // limit.
            int elapsed = Environment.TickCount - _outsideStartTick;
            if (Math.Abs(elapsed) >= 240)
            {
                HidePeek();
            }
        }

        /// <summary>
        /// Works in physical pixels from the window's DPI, with 96 as the fallback when there is no
        /// handle or the DPI is zero. The taskbar edge is inferred from where the work area is
        /// smaller than the screen bounds by more than 4 pixels, and bottom is the default. The
        /// result is then kept 12 pixels inside the work area (10 at the bottom).
        /// </summary>
        private void PositionAboveAnchor(System.Drawing.Point anchorPx)
        {
            IntPtr hWndPeek = new WindowInteropHelper(this).Handle;
            uint dpi = hWndPeek != IntPtr.Zero ? Win32Interop.GetDpiForWindow(hWndPeek) : 96u;
            if (dpi == 0) dpi = 96u;
            double dpiScale = dpi / 96.0;

            int popupWidthPx = Math.Max(160, (int)Math.Ceiling(ActualWidth * dpiScale));
            int popupHeightPx = Math.Max(44, (int)Math.Ceiling(ActualHeight * dpiScale));

            // System.Windows.Forms.Screen takes and returns pixel coordinates, which matches the
            // anchor and the popup sizes computed above.
            var screen = System.Windows.Forms.Screen.FromPoint(anchorPx);
            var work = screen.WorkingArea;
            var bounds = screen.Bounds;

            bool tbTop = work.Top > bounds.Top + 4;
            bool tbLeft = work.Left > bounds.Left + 4;
            bool tbRight = work.Right < bounds.Right - 4;

            int left, top;
            if (tbTop)
            {
                left = anchorPx.X - popupWidthPx / 2;
                top = work.Top + 12;
            }
            else if (tbLeft)
            {
                left = work.Left + 12;
                top = anchorPx.Y - popupHeightPx / 2;
            }
            else if (tbRight)
            {
                left = work.Right - popupWidthPx - 12;
                top = anchorPx.Y - popupHeightPx / 2;
            }
            else
            {
                // On a 1920x1080 screen with a 48-pixel bottom taskbar the work area ends at 1032.
                // A 300x200 popup anchored at x 100 gets left -50, clamped to 12 below, and top
                // 1032 - 200 - 10 = 822.
                left = anchorPx.X - popupWidthPx / 2;
                top = work.Bottom - popupHeightPx - 10;
            }

            if (left < work.Left + 12) left = work.Left + 12;
            // Math.Max keeps the left margin when the popup is wider than the work area.
            if (left + popupWidthPx > work.Right - 12) left = Math.Max(work.Left + 12, work.Right - popupWidthPx - 12);
            if (top < work.Top + 12) top = work.Top + 12;
            if (top + popupHeightPx > work.Bottom - 10) top = Math.Max(work.Top + 12, work.Bottom - popupHeightPx - 10);

            if (hWndPeek != IntPtr.Zero)
            {
                // SetWindowPos places the window in pixels, bypassing WPF's DIP Left and Top.
                // NOSIZE keeps the content-driven size, and NOACTIVATE shows it without taking
                // focus.
                Win32Interop.SetWindowPos(hWndPeek, Win32Interop.HWND_TOPMOST,
                    left, top, 0, 0,
                    Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOACTIVATE | Win32Interop.SWP_SHOWWINDOW);
            }
            else
            {
                // Without a handle, the pixel position is converted to DIPs and set through the
                // WPF properties.
                Left = left / dpiScale;
                Top = top / dpiScale;
            }
        }

        /// <summary>
        /// Slides the content up 8 DIPs over 115 ms with a cubic ease-out and fades the inner grid
        /// from 0.25 to 1 over 95 ms. The window's own Opacity stays at 1, so the frame appears at
        /// once.
        /// </summary>
        private void PlayEntranceAnimation()
        {
            var slideAnim = new DoubleAnimation
            {
                From = 8,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(115),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            _slideTransform.BeginAnimation(TranslateTransform.YProperty, slideAnim);

            var opacityAnim = new DoubleAnimation
            {
                From = 0.25,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(95)
            };
            _animRoot.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }
    }
}
