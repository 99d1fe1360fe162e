/*
 * Hosts the manager window: the constructor wires services, builds the layout, selects the first
 * configured bin and runs a first refresh. It also re-applies the Windows 11 title-bar colour when
 * the window handle is created and whenever FluentTheme raises ThemeChanged. A preview key handler
 * turns the window into a hotkey recorder for either the global search shortcut or the selected
 * bin's shortcut; each change is written with ConfigService.Save and pushed to GlobalHotkeyManager
 * through SyncAllHotkeys. The public Open/Select methods set _selectedBin, _activePane and the
 * drawer flag, then call RefreshFullUi and ShowAndActivateWindow in that order. RefreshFullUi
 * reconciles the selection with the config and rebuilds the panes under the _updatingUi flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        private const string ManagerItemDragFormat = "WinBins.ManagerItemDrag";
        private const string ManagerBinDragFormat = "WinBins.ManagerBinDrag";

        private readonly ConfigService _configService;
        private readonly IconService _iconService;
        private readonly TaskbarBinHostManager _taskbarManager;
        private readonly BinPopupWindow _popupWindow;
        private readonly RunningAppsTaskbarManager? _runningAppsManager;
        private readonly GlobalHotkeyManager? _hotkeyManager;
        private readonly Action? _onOpenSearch;
        /// <summary>
        /// Kept in a field so the exact delegate passed to FluentTheme.ThemeChanged is available
        /// again for removal; a fresh lambda would not match the subscribed one.
        /// </summary>
        private readonly Action _themeChangedHandler;
        private readonly UpdateCheckService? _updateCheckService;

        /// <summary>
        /// Read twice by the theme handler: once before queuing work and once inside the queued
        /// callback, because the window can close in between.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// The bin shown in the workspace. RefreshFullUi re-resolves it against the current config,
        /// so it may be swapped for a same-Id instance or the first bin.
        /// </summary>
        private BinGroup? _selectedBin;
        private WorkspacePane _activePane;
        /// <summary>
        /// Whether the drawer settings overlay is open. Escape closes it only while _editingItemId
        /// is empty.
        /// </summary>
        private bool _flyoutOptionsExpanded;
        private bool _updatingUi;
        /// <summary>
        /// While non-empty, Escape is not used to close the drawer, leaving that key to whatever
        /// edit is in progress.
        /// </summary>
        private string? _editingItemId;
        /// <summary>
        /// The two recording flags route every key press through MainWindow_PreviewKeyDown. The
        /// global search flag is checked first, so it wins if both are set.
        /// </summary>
        private bool _isRecordingHotkey;
        private bool _isRecordingGlobalSearchHotkey;

        // Bins list / workspace references
        private StackPanel? _binsListPanel;
        private Border? _donateNavRow;
        private Border? _donateNavPill;
        private Border? _settingsNavRow;
        private Border? _settingsNavPill;
        private Border? _aboutNavRow;
        private Border? _aboutNavPill;
        private Grid? _binWorkspaceView;
        private ScrollViewer? _donateView;
        private ScrollViewer? _settingsView;
        private ScrollViewer? _aboutView;
        private Border? _emptyBinsView;

        // Overlays
        private Border? _dropHighlightOverlay;

        // Workbench header refs
        private Image? _headerBinIcon;
        private TextBox? _binNameBox;
        private TextBlock? _binMetaSubtitle;
        private Button? _addToTaskbarBtn;
        private Button? _pinGuideBtn;
        private Button? _addItemsBtn;
        private TaskbarPinGuideDialog? _activePinGuideDialog;

        // Grid Settings refs
        private Border? _gridSegmentBtn;
        private TextBlock? _gridSegmentText;
        private Border? _customSegmentBtn;
        private TextBlock? _customSegmentText;
        private Button? _changeCustomIconBtn;
        private Border? _grid3x3SegmentBtn;
        private TextBlock? _grid3x3SegmentText;
        private Border? _fannedSegmentBtn;
        private TextBlock? _fannedSegmentText;
        private Border? _badgeSegmentBtn;
        private TextBlock? _badgeSegmentText;

        private StackPanel? _badgeTextRowWrapper;
        private TextBox? _badgeTextBox;
        private CheckBox? _showNotificationBadgesToggle;

        private CheckBox? _liveRecentToggle;
        private TextBox? _liveFilterTextBox;

        // Drawer settings overlay refs
        private Grid? _flyoutDrawerOverlay;
        private Border? _flyoutOptionsCard;
        private TranslateTransform? _flyoutDrawerTranslate;
        private TextBlock? _flyoutDrawerSubtitle;

        private StackPanel? _customIconRowWrapper;
        private Image? _customIconPreviewImg;
        private TextBlock? _columnsValueText;
        private TextBlock? _rowsValueText;
        private Border? _densityCompactBtn;
        private TextBlock? _densityCompactText;
        private Border? _densityNormalBtn;
        private TextBlock? _densityNormalText;
        private Border? _densitySpaciousBtn;
        private TextBlock? _densitySpaciousText;
        private TextBlock? _paddingValueText;
        private Image? _flyoutIconPreviewImg;
        private TextBlock? _flyoutIconPlaceholderGlyph;
        private TextBlock? _flyoutIconBtnLabel;
        private Button? _clearFlyoutIconBtn;
        private CheckBox? _showTitleToggle;
        private CheckBox? _showLaunchAllToggle;
        private CheckBox? _showAddToggle;
        private CheckBox? _showEditToggle;
        private CheckBox? _hideRunningAppsBinToggle;
        private StackPanel? _mosaicBackplateRowWrapper;
        private CheckBox? _mosaicBackplateToggle;

        // Accent colors
        private readonly List<Tuple<string, Border, TextBlock>> _accentSwatchItems = new();

        // Hotkeys
        private Button? _hotkeyRecordBtn;
        private TextBlock? _hotkeyRecordLabel;
        private Button? _clearHotkeyBtn;

        // Section Tabs
        private Border? _sectionTabsBtn;
        private TextBlock? _sectionTabsText;
        private Border? _sectionHeadersBtn;
        private TextBlock? _sectionHeadersText;
        private CheckBox? _floatOpenAppsToggle;

        // Live folder refs
        private Button? _liveFolderBtn;
        private TextBlock? _liveFolderBtnLabel;
        private Button? _clearLiveFolderBtn;
        private StackPanel? _liveFolderDetailsWrapper;
        private Border? _liveSortNewestBtn;
        private TextBlock? _liveSortNewestText;
        private Border? _liveSortNameBtn;
        private TextBlock? _liveSortNameText;
        private Border? _liveSortTypeBtn;
        private TextBlock? _liveSortTypeText;
        private TextBlock? _liveMaxItemsValueText;
        private StackPanel? _itemsListPanel;

        // Theme Appearance refs
        private Border? _themeDarkBtn;
        private TextBlock? _themeDarkText;
        private Border? _themeLightBtn;
        private TextBlock? _themeLightText;
        private Border? _themeSystemBtn;
        private TextBlock? _themeSystemText;
        
        private Border? _backdropAcrylicBtn;
        private TextBlock? _backdropAcrylicText;
        private Border? _backdropMicaBtn;
        private TextBlock? _backdropMicaText;
        private Border? _backdropSolidBtn;
        private TextBlock? _backdropSolidText;

        private Slider? _opacitySlider;
        private TextBlock? _opacityValueText;

        /// <summary>
        /// Each tuple pairs a tile icon size value with its segment button and label. RefreshFullUi
        /// highlights the button whose Item1 equals the config's TileIconSize.
        /// </summary>
        private readonly List<Tuple<int, Border, TextBlock>> _tileIconSizeButtons = new();

        private CheckBox? _explorerContextMenuToggle;
        private CheckBox? _liveWindowThumbnailsToggle;
        private WrapPanel? _profilesWrapPanel;

        private CheckBox? _hoverToOpenToggle;

        // Global Search Hotkey UI elements
        private Button? _globalSearchHotkeyBtn;
        private TextBlock? _globalSearchHotkeyLabel;
        private Button? _clearGlobalSearchHotkeyBtn;

        // Behaviour tab toggles
        private CheckBox? _closeOnLaunchToggle;
        private CheckBox? _hideRunningAppsGlobalToggle;
        private CheckBox? _minimizeToTrayToggle;
        private CheckBox? _startupToggle;
        private CheckBox? _showPinGuideToggle;
        private CheckBox? _sendDiagnosticsToggle;
        private TextBlock? _syncFolderStatusText;
        private Button? _resetSyncFolderBtn;

        // About pane refs
        private TextBlock? _aboutDataFolderPathText;

        // Update check banner (bottom of window, hidden until the background check finds
        // something newer than installed)
        private Border? _updateBanner;
        private TextBlock? _updateBannerText;
        private UpdateCheckResult? _availableUpdate;
        private bool _updateBannerDismissed;

        public bool AllowRealClose { get; set; }

        /// <summary>
        /// The hotkey manager and search callback are only used through null-conditional calls, so
        /// passing null turns off hotkey syncing and the Ctrl+K/Ctrl+F search shortcut without
        /// errors.
        /// </summary>
        public MainWindow(
            ConfigService configService,
            IconService iconService,
            TaskbarBinHostManager taskbarManager,
            BinPopupWindow popupWindow,
            RunningAppsTaskbarManager? runningAppsManager = null, GlobalHotkeyManager? hotkeyManager = null, Action? onOpenSearch = null, UpdateCheckService? updateCheckService = null)
        {
            _configService = configService;
            _iconService = iconService;
            _taskbarManager = taskbarManager;
            _popupWindow = popupWindow;
            _runningAppsManager = runningAppsManager;

            // Merge the shared Fluent resources once at the window root so all nested controls
            // (panels, lists, buttons) can DynamicResource theme brushes reliably.
            FluentTheme.ApplyGlobalResources(Resources);
            _hotkeyManager = hotkeyManager;
            _onOpenSearch = onOpenSearch;
            _updateCheckService = updateCheckService;

            Title = "Bins";
            // The using declaration keeps the bitmap alive until the constructor returns, after
            // the converted BitmapSource has been assigned to Icon.
            using var iconBmp = Win32Interop.CreateGroupMosaicBitmap(null, false);
            Icon = IconService.ConvertBitmapToBitmapSource(iconBmp);
            // Opens at 880x640 and cannot be shrunk below 720x500.
            Width = 880;
            Height = 640;
            MinWidth = 720;
            MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = FluentTheme.ShellBg;
            Foreground = FluentTheme.TextPrimary;
            FontFamily = FluentTheme.BodyFont;
            // Needed for the window-level DragOver, DragLeave and Drop handlers attached below to
            // receive any drag events.
            AllowDrop = true;

            // Apply the live Windows 11 system caption color so the title bar
            // matches the Settings/Explorer chrome.
            SourceInitialized += (_, _) =>
            {
                Win32Interop.ApplyWindows11WindowStyling(
                    new WindowInteropHelper(this).Handle,
                    rounded: false,
                    immersiveDark: false,
                    captionColorRef: FluentTheme.ActiveCaptionColorRef,
                    captionMica: false,
                    captionImmersiveDark: !FluentTheme.IsLightThemeActive);
            };

            // Redo the live Windows 11 system caption color resolution immediately
            // when the Windows light/dark theme is toggled at the OS level so the
            // window frame switches dynamically.
            _themeChangedHandler = () =>
            {
                // Skips queuing work for a window that has already closed.
                if (_isClosed) return;
                // BeginInvoke runs the restyle on the window's dispatcher whichever thread raised
                // ThemeChanged. The repeated _isClosed check covers a close that happens after
                // queuing.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_isClosed) return;
                    var handle = new WindowInteropHelper(this).Handle;
                    // A zero handle means the window source has not been created yet, so the
                    // caption restyle is skipped. The UI refresh below still runs so the brushes
                    // update.
                    if (handle != IntPtr.Zero)
                    {
                        Win32Interop.ApplyWindows11WindowStyling(
                            handle,
                            rounded: false,
                            immersiveDark: false,
                            captionColorRef: FluentTheme.ActiveCaptionColorRef,
                            captionMica: false,
                            captionImmersiveDark: !FluentTheme.IsLightThemeActive);
                    }
                    // Rebuilds the panes so controls pick up the new theme brushes, for example
                    // the FluentTheme colours used for the hotkey labels.
                    RefreshFullUi();
                }));
            };
            FluentTheme.ThemeChanged += _themeChangedHandler;

            // RefreshFullUi dereferences _closeOnLaunchToggle, _minimizeToTrayToggle and
            // _startupToggle with the null-forgiving operator, so the layout has to exist before
            // the first refresh.
            BuildLayout();

            // With no config or an empty bin list the selection stays null, and RefreshFullUi
            // keeps it null.
            _selectedBin = _configService.Current?.Bins?.FirstOrDefault();
            RefreshFullUi();

            // Drop routing
            DragOver += MainWindow_DragOver;
            // The null-forgiving operator assumes the layout has created the drop overlay; leaving
            // the window simply hides the highlight.
            DragLeave += (_, _) => { _dropHighlightOverlay!.Visibility = Visibility.Collapsed; };
            Drop += MainWindow_Drop;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;

            PreviewKeyDown += MainWindow_PreviewKeyDown;
        }

        /// <summary>
        /// Sends the bin list and the global search shortcut in one call. Both become null when no
        /// config is loaded.
        /// </summary>
        private void SyncAllHotkeys()
        {
            _hotkeyManager?.SyncHotkeys(_configService.Current?.Bins, _configService.Current?.GlobalSearchHotkey);
        }

        /// <summary>
        /// Order matters: hotkey recording takes every key first, then the search shortcut, then
        /// Escape for the drawer. Keys not handled here continue to the focused control.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handle global search hotkey recording mode first
            if (_isRecordingGlobalSearchHotkey && _configService.Current != null)
            {
                // With Alt held WPF reports Key.System and puts the real key in SystemKey. For
                // example, Alt+S arrives as System/S and is read here as S.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                
                if (key == Key.Escape)
                {
                    _isRecordingGlobalSearchHotkey = false;
                    RefreshFullUi();
                    e.Handled = true;
                    return;
                }

                // Clearing needs a bare Back or Delete. Ctrl+Delete has a modifier, so it falls
                // through and is recorded as a combination instead.
                if ((key == Key.Back || key == Key.Delete) && Keyboard.Modifiers == ModifierKeys.None)
                {
                    _isRecordingGlobalSearchHotkey = false;
                    _configService.Current.GlobalSearchHotkey = string.Empty;
                    // Save writes the in-memory config objects as they are; _selectedBin
                    // and other held references stay the same instances that were just edited.
                    _configService.Save(false);
                    SyncAllHotkeys();
                    RefreshFullUi();
                    e.Handled = true;
                    return;
                }

                // An empty result from FormatHotkey leaves recording switched on, so the user can
                // keep pressing keys until a usable combination is formed.
                string comboText = GlobalHotkeyManager.FormatHotkey(Keyboard.Modifiers, key);
                if (!string.IsNullOrEmpty(comboText))
                {
                    _isRecordingGlobalSearchHotkey = false;
                    _configService.Current.GlobalSearchHotkey = comboText;
                    _configService.Save(false);
                    SyncAllHotkeys();
                    RefreshFullUi();
                }
                
                // Every key is marked handled while recording, including ones that produced no
                // combo, so none of them reach buttons or text boxes underneath.
                e.Handled = true;
                return;
            }

            // Handle bin hotkey recording mode
            if (_isRecordingHotkey && _selectedBin != null)
            {
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                
                if (key == Key.Escape)
                {
                    _isRecordingHotkey = false;
                    // A right-pane rebuild is enough here, because the bin's hotkey lives in the
                    // workspace and the global settings controls synced by RefreshFullUi are
                    // unchanged.
                    RebuildRightPane();
                    e.Handled = true;
                    return;
                }

                if ((key == Key.Back || key == Key.Delete) && Keyboard.Modifiers == ModifierKeys.None)
                {
                    _isRecordingHotkey = false;
                    _selectedBin.Hotkey = string.Empty;
                    _configService.Save(false);
                    SyncAllHotkeys();
                    RebuildRightPane();
                    e.Handled = true;
                    return;
                }

                string comboText = GlobalHotkeyManager.FormatHotkey(Keyboard.Modifiers, key);
                if (!string.IsNullOrEmpty(comboText))
                {
                    _isRecordingHotkey = false;
                    _selectedBin.Hotkey = comboText;
                    _configService.Save(false);
                    SyncAllHotkeys();
                    RebuildRightPane();
                }
                
                e.Handled = true;
                return;
            }

            // Ctrl+K or Ctrl+F focuses global search
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control ||
                e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // When a TextBox has focus the shortcut is skipped and the key is left unhandled
                // for the text box.
                if (Keyboard.FocusedElement is not TextBox)
                {
                    _onOpenSearch?.Invoke();
                    e.Handled = true;
                    return;
                }
            }

            // Dismiss drawer flyout overlay on Escape
            if (e.Key == Key.Escape && _flyoutOptionsExpanded && string.IsNullOrEmpty(_editingItemId))
            {
                SetFlyoutOptionsOpen(false);
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// A null bin keeps the current selection, pane and drawer state, and only refreshes and
        /// shows the window.
        /// </summary>
        public void SelectAndFocusBin(BinGroup? bin)
        {
            if (bin != null)
            {
                _selectedBin = bin;
                _activePane = WorkspacePane.Bin;
                _flyoutOptionsExpanded = false;
            }
            RefreshFullUi();
            ShowAndActivateWindow();
        }

        /// <summary>
        /// The drawer flag is set even when bin is null, so this opens the options for whatever bin
        /// is already selected.
        /// </summary>
        public void OpenBinWithFlyoutOptions(BinGroup? bin)
        {
            if (bin != null)
            {
                _selectedBin = bin;
                _activePane = WorkspacePane.Bin;
            }
            _flyoutOptionsExpanded = true;
            RefreshFullUi();
            ShowAndActivateWindow();
        }

        /// <summary>
        /// Unlike OpenBinWithFlyoutOptions, this closes the drawer before refreshing, so the add
        /// action runs against the plain workspace.
        /// </summary>
        public void OpenBinAndPromptAddItem(BinGroup? bin)
        {
            if (bin != null)
            {
                _selectedBin = bin;
                _activePane = WorkspacePane.Bin;
            }
            _flyoutOptionsExpanded = false;
            RefreshFullUi();
            ShowAndActivateWindow();

            // Defer trigger so GUI layout finishes constructing buttons
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_addItemsBtn != null && _selectedBin != null)
                {
                    AddMenuButton_Click(_addItemsBtn, null!);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Closes the drawer first so reopening a bin later does not bring the overlay back.
        /// </summary>
        public void OpenSettingsPane()
        {
            _flyoutOptionsExpanded = false;
            _activePane = WorkspacePane.Settings;
            RefreshFullUi();
            ShowAndActivateWindow();
        }

        /// <summary>
        /// The window is shown before the bin is created. CreateNewBin_Click receives null sender
        /// and args.
        /// </summary>
        public void CreateAndFocusNewBin()
        {
            _flyoutOptionsExpanded = false;
            ShowAndActivateWindow();
            CreateNewBin_Click(null!, null!);
        }

        /// <summary>
        /// Show makes the window visible and restoring from Minimized puts it back on screen.
        /// SetForegroundWindow then uses the window handle, which is non-zero once the window has
        /// been shown, to bring it to the front; Activate follows as the WPF-level activation.
        /// </summary>
        private void ShowAndActivateWindow()
        {
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                Win32Interop.SetForegroundWindow(handle);
            }
            Activate();
        }

        /// <summary>
        /// Rebuilds everything from the current config. Callers use it after selection, pane or
        /// config changes. _updatingUi is true for the whole run and reset in finally even if a
        /// rebuild throws, letting code that reads it tell programmatic control updates from user
        /// input.
        /// </summary>
        public void RefreshFullUi()
        {
            _updatingUi = true;
            try
            {
                // A missing config is treated as an empty bin list, so the sidebar rebuilds empty
                // and the selection ends as null.
                var bins = _configService.Current?.Bins ?? new List<BinGroup>();
                // When the held bin is no longer in the list, it is matched by Id ignoring case,
                // so "Work" finds "work". If no Id matches, the first bin is used, and if the list
                // is empty the selection becomes null.
                if (_selectedBin != null && !bins.Contains(_selectedBin))
                {
                    _selectedBin = bins.FirstOrDefault(b => string.Equals(b.Id, _selectedBin.Id, StringComparison.OrdinalIgnoreCase)) ?? bins.FirstOrDefault();
                }
                else if (_selectedBin == null && bins.Count > 0)
                {
                    _selectedBin = bins[0];
                }

                // The sidebar is rebuilt before the right pane. Both read the reconciled
                // _selectedBin.
                RebuildSidebar();
                RebuildRightPane();

                // Sync theme mode buttons on About/Settings pane
                if (_configService.Current != null)
                {
                    // Each segmented group highlights exactly the one button matching the stored
                    // value; the null checks let this run before those controls exist.
                    var mode = _configService.Current.ThemeMode;
                    if (_themeDarkBtn != null) ApplySegmentVisual(_themeDarkBtn, _themeDarkText!, mode == BinThemeMode.Dark);
                    if (_themeLightBtn != null) ApplySegmentVisual(_themeLightBtn, _themeLightText!, mode == BinThemeMode.Light);
                    if (_themeSystemBtn != null) ApplySegmentVisual(_themeSystemBtn, _themeSystemText!, mode == BinThemeMode.System);

                    var backdrop = _configService.Current.FlyoutBackdrop;
                    if (_backdropAcrylicBtn != null) ApplySegmentVisual(_backdropAcrylicBtn, _backdropAcrylicText!, backdrop == BinBackdropStyle.Acrylic);
                    if (_backdropMicaBtn != null) ApplySegmentVisual(_backdropMicaBtn, _backdropMicaText!, backdrop == BinBackdropStyle.Mica);
                    if (_backdropSolidBtn != null) ApplySegmentVisual(_backdropSolidBtn, _backdropSolidText!, backdrop == BinBackdropStyle.Solid);
                    if (_opacitySlider != null)
                    {
                        _opacitySlider.Value = _configService.Current.FlyoutOpacityPercent;
                        // With Mica the opacity slider is disabled and the label shows "Auto".
                        // Otherwise the label shows the stored percent, for example 85 as "85%".
                        _opacitySlider.IsEnabled = backdrop != BinBackdropStyle.Mica;
                    }
                    if (_opacityValueText != null)
                    {
                        _opacityValueText.Text = backdrop == BinBackdropStyle.Mica
                            ? "Auto"
                            : $"{_configService.Current.FlyoutOpacityPercent}%";
                    }
                    foreach (var tile in _tileIconSizeButtons)
                    {
                        ApplySegmentVisual(tile.Item2, tile.Item3, _configService.Current.TileIconSize == tile.Item1);
                    }
                    if (_explorerContextMenuToggle != null) _explorerContextMenuToggle.IsChecked = _configService.Current.ExplorerContextMenuEnabled;
                    if (_liveWindowThumbnailsToggle != null) _liveWindowThumbnailsToggle.IsChecked = _configService.Current.ShowLiveWindowThumbnails;
                    // The profiles panel is rebuilt on every refresh rather than updated in place.
                    RebuildProfilesPanel();
                    if (_hoverToOpenToggle != null) _hoverToOpenToggle.IsChecked = _configService.Current.HoverToOpenFlyout;

                    if (_globalSearchHotkeyLabel != null && _globalSearchHotkeyBtn != null && _clearGlobalSearchHotkeyBtn != null)
                    {
                        // A whitespace-only shortcut counts as unset. While recording, the label
                        // reads "Press keys..." in the accent colour and the clear button is
                        // hidden, even if a shortcut exists.
                        bool isSet = !string.IsNullOrWhiteSpace(_configService.Current.GlobalSearchHotkey);
                        if (_isRecordingGlobalSearchHotkey)
                        {
                            _globalSearchHotkeyLabel.Text = "Press keys...";
                            _globalSearchHotkeyLabel.Foreground = FluentTheme.AccentBrush;
                            _globalSearchHotkeyBtn.BorderBrush = FluentTheme.AccentBrush;
                        }
                        else
                        {
                            _globalSearchHotkeyLabel.Text = isSet ? _configService.Current.GlobalSearchHotkey : "Set shortcut...";
                            _globalSearchHotkeyLabel.Foreground = isSet ? FluentTheme.TextPrimary : FluentTheme.TextSecondary;
                            _globalSearchHotkeyBtn.BorderBrush = FluentTheme.SurfaceStroke;
                        }
                        _clearGlobalSearchHotkeyBtn.Visibility = isSet && !_isRecordingGlobalSearchHotkey ? Visibility.Visible : Visibility.Collapsed;
                    }

                    // These three toggles use the null-forgiving operator, unlike their
                    // null-checked neighbours, so they must exist once the layout is built.
                    _closeOnLaunchToggle!.IsChecked = _configService.Current.ClosePopupOnLaunch;
                    if (_hideRunningAppsGlobalToggle != null) _hideRunningAppsGlobalToggle.IsChecked = _configService.Current.HideRunningAppsOnTaskbar;
                    _minimizeToTrayToggle!.IsChecked = _configService.Current.MinimizeToTrayOnClose;
                    _startupToggle!.IsChecked = _configService.Current.LaunchAtStartup;
                    if (_showPinGuideToggle != null)
                    {
                        // Inverted mapping: the toggle means "show the pin guide", while the
                        // config stores whether to hide it.
                        _showPinGuideToggle.IsChecked = !_configService.Current.HidePinToTaskbarPrompt;
                    }
                    if (_sendDiagnosticsToggle != null) _sendDiagnosticsToggle.IsChecked = _configService.Current.SendDiagnosticsAndUsage;
                    if (_syncFolderStatusText != null)
                    {
                        // The same folder path is shown in both cases; only the prefix tells a
                        // custom sync folder from local storage, and the reset button is visible
                        // only for a custom one.
                        _syncFolderStatusText.Text = _configService.IsUsingCustomSyncFolder
                            ? $"Synced via: {_configService.AppDataFolder}"
                            : $"Local storage: {_configService.AppDataFolder}";
                    }
                    if (_resetSyncFolderBtn != null)
                    {
                        _resetSyncFolderBtn.Visibility = _configService.IsUsingCustomSyncFolder ? Visibility.Visible : Visibility.Collapsed;
                    }

                    if (_aboutDataFolderPathText != null) _aboutDataFolderPathText.Text = _configService.AppDataFolder;
                }
            }
            finally
            {
                _updatingUi = false;
            }
        }
    }
}
