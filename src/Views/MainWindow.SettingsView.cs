/*
 * Builds the settings page as one scrolling column of section headers and cards, and returns it
 * hidden. Most rows go through CreateSettingsCard, which puts an icon, a title with a description,
 * and one control on the right. Rows that need content under the header are laid out by hand with
 * the same card styling: profiles, backup and the sync folder. Many created controls are stored in
 * window fields, so building this view again replaces what those fields point at. Handlers either
 * pass the choice to shared window methods such as SetAppTheme, SetFlyoutBackdrop, SetTileIconSize
 * and GlobalSetting_Changed, or write to _configService.Current and save it directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Models;
using WinBins.Services;
using WPoint = System.Windows.Point;

namespace WinBins.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Creates a new control tree on every call. The segment buttons, slider, toggles, hotkey
        /// controls and sync status text are assigned to fields as a side effect. Only the returned
        /// ScrollViewer is placed anywhere by this method, so the caller decides where the page
        /// lives.
        /// </summary>
        private ScrollViewer BuildSettingsView()
        {
            // Horizontal scrolling is disabled so the cards are measured at the viewport width and
            // their descriptions wrap instead of growing sideways. The page starts collapsed and
            // stays hidden until its Visibility is changed.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Visibility = Visibility.Collapsed
            };

            // The outer margin applies once around the whole column, so individual cards only need
            // their own bottom spacing of 6.
            var stack = new StackPanel { Margin = new Thickness(32, 26, 32, 24) };

            stack.Children.Add(new TextBlock
            {
                Text = "Settings",
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // ── APPEARANCE ──
            stack.Children.Add(CreateSettingsSectionHeader("Appearance", true));

            // This bordered track holds a horizontal row of segment buttons. The same border
            // settings are repeated below for the backdrop and icon-size selectors.
            var themeBorder = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2)
            };
            var themeStack = new StackPanel { Orientation = Orientation.Horizontal };

            // Each segment button is stored in a field and hands back its label through the out
            // parameter, which also lands in a field. A click does nothing except call SetAppTheme
            // with the mode captured in its lambda.
            _themeDarkBtn = CreateSegmentOption(null, "Dark", out _themeDarkText, () => SetAppTheme(BinThemeMode.Dark));
            _themeLightBtn = CreateSegmentOption(null, "Light", out _themeLightText, () => SetAppTheme(BinThemeMode.Light));
            _themeSystemBtn = CreateSegmentOption(null, "System", out _themeSystemText, () => SetAppTheme(BinThemeMode.System));

            // Children are added in display order, so this order sets the left-to-right order of
            // the segments.
            themeStack.Children.Add(_themeDarkBtn);
            themeStack.Children.Add(_themeLightBtn);
            themeStack.Children.Add(_themeSystemBtn);
            themeBorder.Child = themeStack;
            // The segmented track becomes the right-hand control of the card. CreateSettingsCard
            // centers it vertically next to the wrapping description.
            stack.Children.Add(CreateSettingsCard("\uE790", "App theme", "Choose Dark, Light, or follow your Windows 11 system color mode", themeBorder));

            var backdropBorder = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2)
            };
            var backdropStack = new StackPanel { Orientation = Orientation.Horizontal };

            // These work the same way as the theme segments, but the clicks call SetFlyoutBackdrop
            // with one of the three backdrop styles.
            _backdropAcrylicBtn = CreateSegmentOption(null, "Acrylic", out _backdropAcrylicText, () => SetFlyoutBackdrop(BinBackdropStyle.Acrylic));
            _backdropMicaBtn = CreateSegmentOption(null, "Mica", out _backdropMicaText, () => SetFlyoutBackdrop(BinBackdropStyle.Mica));
            _backdropSolidBtn = CreateSegmentOption(null, "Solid", out _backdropSolidText, () => SetFlyoutBackdrop(BinBackdropStyle.Solid));

            backdropStack.Children.Add(_backdropAcrylicBtn);
            backdropStack.Children.Add(_backdropMicaBtn);
            backdropStack.Children.Add(_backdropSolidBtn);
            backdropBorder.Child = backdropStack;
            stack.Children.Add(CreateSettingsCard("\uE81E", "Flyout backdrop material", "Choose between translucent Acrylic blur, subtle Windows 11 Mica, or a Solid background", backdropBorder));

            var opacityStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The slider is given a fixed width so the percentage label beside it keeps a stable
            // position. The label's starting text "82%" matches the 82 passed here. Within this
            // method the label is changed only by the ValueChanged handler, so if this number
            // changes the label text should change with it.
            _opacitySlider = FluentTheme.CreateSlider(15, 100, 82, 5);
            _opacitySlider.Width = 140;
            // Every value change writes the rounded percentage into the config, updates the label,
            // reapplies the theme and saves. Dragging the slider therefore saves once for each
            // change event.
            _opacitySlider.ValueChanged += (_, __) =>
            {
                // The _updatingUi check lets code set the slider's value without that change being
                // written back and saved. The handler does nothing if no config is loaded.
                if (_updatingUi || _configService.Current == null) return;
                // The slider value is a double, so it is rounded to a whole percent before it is
                // stored. For example, 82.6 becomes 83. Math.Round defaults to rounding halves to
                // even, so 82.5 becomes 82.
                int value = (int)Math.Round(_opacitySlider.Value);
                _configService.Current.FlyoutOpacityPercent = value;
                // The label is created after this handler is attached, so the null check covers a
                // value change that arrives before the label exists.
                if (_opacityValueText != null) _opacityValueText.Text = $"{value}%";
                // The theme is reapplied using the stored theme mode and backdrop, so only the
                // opacity changes here. The backdrop segments rely on whatever SetFlyoutBackdrop
                // does.
                FluentTheme.ApplyTheme(_configService.Current.ThemeMode, _configService.Current.FlyoutBackdrop, value);
                _configService.Save(false);
            };

            _opacityValueText = new TextBlock
            {
                Text = "82%",
                FontSize = 12.5,
                Foreground = FluentTheme.TextSecondary,
                Width = 38,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            opacityStack.Children.Add(_opacitySlider);
            opacityStack.Children.Add(_opacityValueText);

            stack.Children.Add(CreateSettingsCard("\uE706", "Flyout transparency", "Adjust background opacity for Acrylic frosted blur and Solid glass flyouts (15%–100%)", opacityStack));

            // The list is cleared before it is filled, so building the view again does not leave
            // tuples that point at buttons from an older tree.
            _tileIconSizeButtons.Clear();
            var iconSizeBorder = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2)
            };
            var iconSizeStack = new StackPanel { Orientation = Orientation.Horizontal };
            // These are the sizes offered as segments. The card text names 32 as the default.
            int[] sizeOptions = { 24, 32, 40, 48 };
            foreach (var sz in sizeOptions)
            {
                // The lambda captures a local copy, so each button passes its own size to
                // SetTileIconSize.
                int capturedSz = sz;
                var btn = CreateSegmentOption(null, $"{sz}px", out TextBlock txt, () => SetTileIconSize(capturedSz));
                // Each tuple keeps the size together with its button and text. This lets a stored
                // size be matched back to the segment that shows it.
                _tileIconSizeButtons.Add(Tuple.Create(sz, btn, txt));
                iconSizeStack.Children.Add(btn);
            }
            iconSizeBorder.Child = iconSizeStack;
            stack.Children.Add(CreateSettingsCard("\uE740", "Flyout tile icon size", "Scale icon size inside Bin flyouts (default 32px)", iconSizeBorder));

            stack.Children.Add(CreateSettingsSectionHeader("Bin Profiles", false));
            // The profiles card is built by hand rather than through CreateSettingsCard, because
            // it needs a header row with an area under it instead of one right-hand control.
            var profilesOuter = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 14, 16, 12),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var profilesStack = new StackPanel();
            var pHeaderGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            pHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var pIcon = FluentTheme.CreateFluentIcon("\uE77B", 16, FluentTheme.TextSecondary);
            // MarginProperty here resolves through the window's own FrameworkElement inheritance.
            // SetValue applies it to whatever element CreateFluentIcon returns, whatever that
            // element's exact type is.
            pIcon.SetValue(MarginProperty, new Thickness(0, 0, 14, 0));
            Grid.SetColumn(pIcon, 0);
            pHeaderGrid.Children.Add(pIcon);
            var pStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            pStack.Children.Add(new TextBlock { Text = "Taskbar Bin profiles (Work, Dev, Gaming...)", FontSize = 13.5, Foreground = FluentTheme.TextPrimary, TextWrapping = TextWrapping.Wrap });
            pStack.Children.Add(new TextBlock { Text = "Switch which Bins are active on the taskbar with 1 click or from the system tray", FontSize = 12, Foreground = FluentTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(pStack, 1);
            pHeaderGrid.Children.Add(pStack);
            profilesStack.Children.Add(pHeaderGrid);

            // The wrap panel starts empty and is kept in a field. Its left margin of 30 equals the
            // 16-pixel icon plus its 14-pixel right margin, so the profile content lines up under
            // the header text. The backup buttons below use the same offset.
            _profilesWrapPanel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(30, 0, 0, 6) };
            profilesStack.Children.Add(_profilesWrapPanel);

            var saveProfileBtn = FluentTheme.CreateButton("Save current as Profile...", false, false, false, new Thickness(11, 6, 12, 6), iconGlyph: "\uE74E");
            saveProfileBtn.HorizontalAlignment = HorizontalAlignment.Left;
            saveProfileBtn.Margin = new Thickness(30, 2, 0, 2);
            // The new button is wired to a named handler here and not stored in a field.
            saveProfileBtn.Click += SaveCurrentAsProfile_Click;
            profilesStack.Children.Add(saveProfileBtn);

            profilesOuter.Child = profilesStack;
            stack.Children.Add(profilesOuter);

            stack.Children.Add(CreateSettingsSectionHeader("Behavior", false));

            var globalSearchStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var openSearchNowBtn = FluentTheme.CreateButton("Search now", false, false, false, new Thickness(10, 5, 11, 5), iconGlyph: "\uE721");
            openSearchNowBtn.Margin = new Thickness(0, 0, 8, 0);
            // The null-conditional call means the button does nothing if no search callback has
            // been supplied.
            openSearchNowBtn.Click += (_, __) => _onOpenSearch?.Invoke();
            globalSearchStack.Children.Add(openSearchNowBtn);

            // The label is created with a starting text and set as the button's content, so the
            // shortcut text can be changed through the field without replacing the button's
            // content.
            _globalSearchHotkeyLabel = new TextBlock { Text = "Ctrl+Alt+Space", FontSize = 12, Foreground = FluentTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
            _globalSearchHotkeyBtn = FluentTheme.CreateButton("", false, false, false, new Thickness(10, 5, 10, 5));
            _globalSearchHotkeyBtn.Content = _globalSearchHotkeyLabel;
            _globalSearchHotkeyBtn.ToolTip = "Click and press a global shortcut to toggle Cross-Bin Search from anywhere";
            // Each click flips recording mode on or off, so a second click cancels recording. The
            // whole UI is refreshed in both cases. The window takes focus only when recording
            // starts, so the next key presses go to the window.
            _globalSearchHotkeyBtn.Click += (_, __) =>
            {
                _isRecordingGlobalSearchHotkey = !_isRecordingGlobalSearchHotkey;
                RefreshFullUi();
                if (_isRecordingGlobalSearchHotkey) this.Focus();
            };
            globalSearchStack.Children.Add(_globalSearchHotkeyBtn);

            _clearGlobalSearchHotkeyBtn = FluentTheme.CreateIconButton("\uE711", "Clear global search shortcut", false, 28, 10);
            _clearGlobalSearchHotkeyBtn.Margin = new Thickness(6, 0, 0, 0);
            // Clearing works only when a config is loaded. It also ends any recording in progress.
            _clearGlobalSearchHotkeyBtn.Click += (_, __) =>
            {
                if (_configService.Current != null)
                {
                    _isRecordingGlobalSearchHotkey = false;
                    // The shortcut is stored as an empty string and saved before SyncAllHotkeys
                    // and RefreshFullUi run. Both of those calls therefore run with the cleared
                    // value already in place.
                    _configService.Current.GlobalSearchHotkey = string.Empty;
                    _configService.Save(false);
                    SyncAllHotkeys();
                    RefreshFullUi();
                }
            };
            globalSearchStack.Children.Add(_clearGlobalSearchHotkeyBtn);

            stack.Children.Add(CreateSettingsCard("\uE721", "Global cross-bin search", "Search and launch items across all Bins and Smart Live Folders with a system-wide shortcut", globalSearchStack));

            // Every toggle on this page sends both Checked and Unchecked to the same
            // GlobalSetting_Changed handler. Either direction of a change goes through that one
            // method.
            _hoverToOpenToggle = FluentTheme.CreateToggleCheckBox();
            _hoverToOpenToggle.Checked += GlobalSetting_Changed;
            _hoverToOpenToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uE8B0", "Hover to open flyout", "Automatically pop open a Bin's flyout when hovering your cursor over its taskbar icon", _hoverToOpenToggle));

            // Some toggles are created with (null, true) and others with the default arguments.
            // The rest of the wiring is the same.
            _liveWindowThumbnailsToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _liveWindowThumbnailsToggle.Checked += GlobalSetting_Changed;
            _liveWindowThumbnailsToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uE7FB", "Live DWM window thumbnails", "Show live Windows 11 preview thumbnails instead of a compact list when hovering over a Bin with open apps", _liveWindowThumbnailsToggle));

            _closeOnLaunchToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _closeOnLaunchToggle.Checked += GlobalSetting_Changed;
            _closeOnLaunchToggle.Unchecked += GlobalSetting_Changed;
            // Like the other toggles, this one is only placed in a card. What each toggle changes
            // is decided by GlobalSetting_Changed.
            stack.Children.Add(CreateSettingsCard("\uE8A7", "Close popup after launching", "Automatically dismiss the Bin flyout when you open an item. Turn off to keep the Bin open and on top across launches.", _closeOnLaunchToggle));

            _hideRunningAppsGlobalToggle = FluentTheme.CreateToggleCheckBox();
            _hideRunningAppsGlobalToggle.Checked += GlobalSetting_Changed;
            _hideRunningAppsGlobalToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uECAA", "Keep open apps inside their Bin", "Prevent apps in a Bin from appearing separately on the taskbar when opened", _hideRunningAppsGlobalToggle));

            _minimizeToTrayToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _minimizeToTrayToggle.Checked += GlobalSetting_Changed;
            _minimizeToTrayToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uE75B", "Keep running in system tray", "Keep taskbar Bins active in the background when closing this window", _minimizeToTrayToggle));

            _startupToggle = FluentTheme.CreateToggleCheckBox();
            _startupToggle.Checked += GlobalSetting_Changed;
            _startupToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uE7E8", "Launch at Windows startup", "Start Bins silently in the system tray when you sign in", _startupToggle));

            _explorerContextMenuToggle = FluentTheme.CreateToggleCheckBox();
            _explorerContextMenuToggle.Checked += GlobalSetting_Changed;
            _explorerContextMenuToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uEC50", "File Explorer \"Add to Bin\" context menu", "Add a right-click menu entry in File Explorer to send any app, file, or folder directly to a Bin", _explorerContextMenuToggle));

            _showPinGuideToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _showPinGuideToggle.Checked += GlobalSetting_Changed;
            _showPinGuideToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uE718", "Show taskbar pinning guide", "Show instructions for locking taskbar location and hiding hover previews when adding a Bin", _showPinGuideToggle));

            // ── BACKUP & SYNC ──
            stack.Children.Add(CreateSettingsSectionHeader("Backup & Sync", false));
            // The backup card uses the same hand-built header layout as the profiles card, with a
            // wrap panel of buttons under it.
            var backupOuter = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 14, 16, 12),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var backupStack = new StackPanel();
            var bHeaderGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            bHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bIcon = FluentTheme.CreateFluentIcon("\uE896", 16, FluentTheme.TextSecondary);
            bIcon.SetValue(MarginProperty, new Thickness(0, 0, 14, 0));
            Grid.SetColumn(bIcon, 0);
            bHeaderGrid.Children.Add(bIcon);
            var bStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            bStack.Children.Add(new TextBlock { Text = "Backup & restore configuration", FontSize = 13.5, Foreground = FluentTheme.TextPrimary, TextWrapping = TextWrapping.Wrap });
            bStack.Children.Add(new TextBlock { Text = "Export all Bins, settings, and custom icons to a portable .bins archive, import a backup, or restore an automatic snapshot", FontSize = 12, Foreground = FluentTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(bStack, 1);
            bHeaderGrid.Children.Add(bStack);
            backupStack.Children.Add(bHeaderGrid);

            // A WrapPanel lets the three buttons move onto a new line when the window is narrow.
            // The bottom margin of 4 on each button spaces the rows when that happens.
            var backupButtonsStack = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(30, 0, 0, 0) };
            var exportBackupBtn = FluentTheme.CreateButton("Export .bins...", false, false, false, new Thickness(11, 6, 12, 6), iconGlyph: "\uEDE1");
            exportBackupBtn.Margin = new Thickness(0, 0, 8, 4);
            exportBackupBtn.Click += ExportBinsBackup_Click;
            backupButtonsStack.Children.Add(exportBackupBtn);

            var importBackupBtn = FluentTheme.CreateButton("Import .bins...", false, false, false, new Thickness(11, 6, 12, 6), iconGlyph: "\uE896");
            importBackupBtn.Margin = new Thickness(0, 0, 8, 4);
            importBackupBtn.Click += ImportBinsBackup_Click;
            backupButtonsStack.Children.Add(importBackupBtn);

            // Unlike the export and import buttons, this one has no right margin because it is
            // last in the row.
            var restoreAutoBtn = FluentTheme.CreateButton("Auto-backups...", false, false, false, new Thickness(11, 6, 12, 6), iconGlyph: "\uE81C");
            restoreAutoBtn.Margin = new Thickness(0, 0, 0, 4);
            restoreAutoBtn.ToolTip = "Restore one of the last 5 automatic configuration snapshots";
            restoreAutoBtn.Click += RestoreAutoBackup_Click;
            backupButtonsStack.Children.Add(restoreAutoBtn);

            backupStack.Children.Add(backupButtonsStack);
            backupOuter.Child = backupStack;
            stack.Children.Add(backupOuter);

            // ── SYNC ──
            var syncBorder = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // This grid repeats CreateSettingsCard's Auto, Star, Auto columns. It is built by hand
            // so that the status text and the reset button can be kept in fields.
            var syncGrid = new Grid();
            syncGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            syncGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            syncGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var syncIcon = FluentTheme.CreateFluentIcon("\uE753", 16, FluentTheme.TextSecondary);
            syncIcon.SetValue(MarginProperty, new Thickness(0, 0, 14, 0));
            Grid.SetColumn(syncIcon, 0);
            syncGrid.Children.Add(syncIcon);

            var syncStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            syncStack.Children.Add(new TextBlock { Text = "Cloud sync folder (OneDrive / Dropbox)", FontSize = 13.5, Foreground = FluentTheme.TextPrimary });
            // The status text reads _configService.AppDataFolder once, when the view is built. It
            // is stored in a field so it can be changed later.
            _syncFolderStatusText = new TextBlock { Text = "Local storage: " + _configService.AppDataFolder, FontSize = 12, Foreground = FluentTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 16, 0) };
            syncStack.Children.Add(_syncFolderStatusText);
            Grid.SetColumn(syncStack, 1);
            syncGrid.Children.Add(syncStack);

            var syncButtonsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var chooseSyncBtn = FluentTheme.CreateButton("Choose folder...", false, false, false, new Thickness(11, 6, 12, 6), iconGlyph: "\uE8B7");
            chooseSyncBtn.Click += ChooseSyncFolder_Click;
            syncButtonsStack.Children.Add(chooseSyncBtn);

            _resetSyncFolderBtn = FluentTheme.CreateButton("Reset", false, false, false, new Thickness(10, 6, 11, 6));
            _resetSyncFolderBtn.Margin = new Thickness(8, 0, 0, 0);
            // The reset button starts collapsed. Nothing in this method makes it visible.
            _resetSyncFolderBtn.Visibility = Visibility.Collapsed;
            _resetSyncFolderBtn.Click += ResetSyncFolder_Click;
            syncButtonsStack.Children.Add(_resetSyncFolderBtn);

            Grid.SetColumn(syncButtonsStack, 2);
            syncGrid.Children.Add(syncButtonsStack);

            syncBorder.Child = syncGrid;
            stack.Children.Add(syncBorder);

            stack.Children.Add(CreateSettingsSectionHeader("Privacy", false));
            // This toggle is wired the same way as the behavior toggles, so its change also goes
            // through GlobalSetting_Changed.
            _sendDiagnosticsToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _sendDiagnosticsToggle.Checked += GlobalSetting_Changed;
            _sendDiagnosticsToggle.Unchecked += GlobalSetting_Changed;
            stack.Children.Add(CreateSettingsCard("\uE9D9", "Send diagnostics & usage", "Share anonymous daily/weekly usage, app version, feature adoption, and error counts to help improve Bins. No personal data, file paths, or app names are ever collected.", _sendDiagnosticsToggle));

            // The column becomes the scroll viewer's content only after every section has been
            // added to it.
            scroll.Content = stack;
            return scroll;
        }

        /// <summary>
        /// Returns one bordered card whose grid has three columns. The icon and the right-hand
        /// control take only the width they need, and the title and description fill the remaining
        /// width and wrap. The 16-pixel right margin on both text blocks keeps them from touching
        /// the control. Because rightControl is added as a child here, it must not already belong
        /// to another panel, or WPF throws.
        /// </summary>
        private Border CreateSettingsCard(string glyph, string title, string description, UIElement rightControl)
        {
            var outer = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The icon is given a 14-pixel right margin, which together with its 16-pixel size
            // gives the 30-pixel text offset used by the hand-built cards.
            var icon = FluentTheme.CreateFluentIcon(glyph, 16, FluentTheme.TextSecondary);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 14, 0));
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13.5,
                Foreground = FluentTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 16, 0)
            });
            textStack.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 12,
                Foreground = FluentTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 16, 0)
            });
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // The parameter is typed as UIElement, which has no VerticalAlignment property. The
            // value is set through FrameworkElement's dependency property instead, which takes
            // effect on any FrameworkElement passed in.
            rightControl.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            Grid.SetColumn(rightControl, 2);
            grid.Children.Add(rightControl);

            outer.Child = grid;
            return outer;
        }
    }
}
