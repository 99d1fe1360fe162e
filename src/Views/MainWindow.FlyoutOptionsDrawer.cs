/*
 * Builds the Flyout options drawer: a full-size overlay grid that starts collapsed and holds a
 * dimming backdrop with a right-aligned card stacked on top. The card has a header with a title,
 * an empty subtitle and a close button, then a divider, then a scrolling list of four grouped
 * sections: Appearance, Layout, Smart folder and Flyout header. Most controls are kept in fields
 * so other code can fill them in for the selected bin. Their handlers write the new value into
 * _selectedBin and then call SaveAndSyncSelectedBin or the config service. Handlers that check
 * _updatingUi return early while that flag is set, so values pushed into the controls by code are
 * not written back to the bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the drawer tree and returns its root, filling a large set of fields along the
        /// way. Those fields stay null until this runs, so it must run before any code reads them.
        /// Each call creates new controls, replaces the fields and clears _accentSwatchItems, so
        /// only the latest drawer stays wired to them.
        /// </summary>
        private Grid BuildFlyoutOptionsDrawerOverlay()
        {
            // The host has no row or column definitions, so the backdrop and the card share one
            // cell. Children added later draw on top, which puts the card above the backdrop.
            Grid drawerHost = new Grid { Visibility = Visibility.Collapsed };

            // The backdrop fills the whole host with a translucent brush. Only its top-left corner
            // is rounded.
            Border backdrop = new Border { Background = FluentTheme.BrushFromHex("#30000000"), CornerRadius = new CornerRadius(8, 0, 0, 0) };
            // Clicking the backdrop, which is anywhere outside the card, closes the drawer.
            // Marking the event handled stops it from bubbling on to the host grid and the window.
            backdrop.MouseLeftButtonDown += (s, e) =>
            {
                SetFlyoutOptionsOpen(false);
                e.Handled = true;
            };
            drawerHost.Children.Add(backdrop);

            // This transform is held in a field and also set as the card's RenderTransform.
            // Changing its X or Y moves the card without a layout pass. It starts at 0,0, so the
            // card sits where layout puts it.
            _flyoutDrawerTranslate = new TranslateTransform(0, 0);

            // The card has a fixed width of 356, is pinned to the right edge and stretches to full
            // height inside a 12-unit margin on the top, right and bottom.
            _flyoutOptionsCard = new Border
            {
                Width = 356,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, 12, 12, 12),
                Background = FluentTheme.FlyoutBg,
                BorderBrush = FluentTheme.SubtleBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                RenderTransform = _flyoutDrawerTranslate,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 26, ShadowDepth = 6, Direction = 180, Opacity = 0.48 }
            };
            // The card is a sibling of the backdrop, so its clicks never reach the backdrop
            // handler. Marking them handled stops them from bubbling further up to the host grid
            // and the window.
            _flyoutOptionsCard.MouseLeftButtonDown += (s, e) => { e.Handled = true; };

            // Three rows: an auto-sized header, an auto-sized divider and a star row. The star row
            // takes all the remaining height, so only the settings list scrolls and the header
            // stays fixed.
            Grid drawerGrid = new Grid();
            drawerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            drawerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            drawerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // LastChildFill makes the last child take whatever width is left. Because the close
            // button is docked right and added first, the title stack fills the space to its left.
            // Reversing the order of adding them would break that layout.
            DockPanel headerDock = new DockPanel { Margin = new Thickness(18, 12, 12, 10), LastChildFill = true };
            Button closeBtn = FluentTheme.CreateIconButton("\uE711", "Close Flyout options", false, 28, 11);
            closeBtn.VerticalAlignment = VerticalAlignment.Center;
            // Both the close button and the backdrop go through SetFlyoutOptionsOpen(false), so
            // closing follows one path.
            closeBtn.Click += (_, __) => SetFlyoutOptionsOpen(false);
            DockPanel.SetDock(closeBtn, Dock.Right);
            headerDock.Children.Add(closeBtn);

            StackPanel titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock { Text = "Flyout options", FontFamily = FluentTheme.DisplayFont, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = FluentTheme.TextPrimary });
            // The subtitle gets no text here, so it stays empty until other code sets it.
            // CharacterEllipsis trims long text to fit the card width.
            _flyoutDrawerSubtitle = new TextBlock { FontSize = 11.5, Foreground = FluentTheme.TextMuted, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            titleStack.Children.Add(_flyoutDrawerSubtitle);
            headerDock.Children.Add(titleStack);
            Grid.SetRow(headerDock, 0);
            drawerGrid.Children.Add(headerDock);

            Border topDivider = CreateSettingsRowDivider();
            Grid.SetRow(topDivider, 1);
            drawerGrid.Children.Add(topDivider);

            // Disabling the horizontal scroll bar limits the content to the card's width, so rows
            // lay out against 356 minus borders and padding instead of growing sideways.
            ScrollViewer drawerScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(14, 10, 14, 12)
            };

            StackPanel drawerStack = new StackPanel();

            // ----- Appearance group -----
            drawerStack.Children.Add(CreateDrawerSectionLabel("Appearance", true));
            // The Appearance, Layout and Smart folder groups pass false here, while the Flyout
            // header group passes true.
            Border appearanceGroup = CreateDrawerGroupCard(false);
            StackPanel appearanceRows = new StackPanel();

            // The track is the rounded background shared by all five icon-mode segments. Its
            // 2-unit padding insets the segment buttons from the border.
            Border iconModeTrack = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2),
                ToolTip = "Taskbar button icon style"
            };
            StackPanel iconModeSegmented = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Each segment comes from CreateSegmentOption. The out parameter returns its text
            // block so selection styling can be applied later through the matching field. The
            // callback calls SetIconMode with the matching BinIconMode, for example 3×3 maps to
            // Grid3x3.
            _gridSegmentBtn = CreateSegmentOption(null, "2×2", out _gridSegmentText, () => SetIconMode(BinIconMode.GridMosaic));
            _grid3x3SegmentBtn = CreateSegmentOption(null, "3×3", out _grid3x3SegmentText, () => SetIconMode(BinIconMode.Grid3x3));
            _fannedSegmentBtn = CreateSegmentOption(null, "Stack", out _fannedSegmentText, () => SetIconMode(BinIconMode.FannedStack));
            _badgeSegmentBtn = CreateSegmentOption(null, "Badge", out _badgeSegmentText, () => SetIconMode(BinIconMode.BadgeMonogram));
            _customSegmentBtn = CreateSegmentOption(null, "Custom", out _customSegmentText, () => SetIconMode(BinIconMode.CustomIcon));

            // The order in which children are added is the left-to-right order of the segments.
            iconModeSegmented.Children.Add(_gridSegmentBtn);
            iconModeSegmented.Children.Add(_grid3x3SegmentBtn);
            iconModeSegmented.Children.Add(_fannedSegmentBtn);
            iconModeSegmented.Children.Add(_badgeSegmentBtn);
            iconModeSegmented.Children.Add(_customSegmentBtn);
            iconModeTrack.Child = iconModeSegmented;

            // Unlike the other settings, this one puts its label above the control instead of
            // using CreateFlyoutSettingRow. That leaves the full card width for the five segments.
            StackPanel iconModeRowWrapper = new StackPanel { Margin = new Thickness(12, 9, 12, 9) };
            iconModeRowWrapper.Children.Add(new TextBlock { Text = "Bin icon", FontSize = 12.5, Foreground = FluentTheme.TextPrimary, Margin = new Thickness(0, 0, 0, 7) });
            // With left alignment the track sizes to its segments instead of stretching across the
            // whole row.
            iconModeTrack.HorizontalAlignment = HorizontalAlignment.Left;
            iconModeRowWrapper.Children.Add(iconModeTrack);
            appearanceRows.Children.Add(iconModeRowWrapper);

            // The badge text row starts collapsed and carries its own leading divider, so hiding
            // it also hides that divider.
            _badgeTextRowWrapper = new StackPanel { Visibility = Visibility.Collapsed };
            _badgeTextRowWrapper.Children.Add(CreateSettingsRowDivider());
            _badgeTextBox = FluentTheme.CreateTextBox("", "Emoji or 1-3 letters");
            _badgeTextBox.Width = 140;
            _badgeTextBox.FontSize = 12.5;
            // TextChanged fires on every keystroke, so each character typed saves the bin and asks
            // for a taskbar redraw. A null Text is stored as an empty string.
            _badgeTextBox.TextChanged += (_, __) =>
            {
                // This guard skips writes while the UI is being filled by code and when no bin is
                // selected.
                if (_updatingUi || _selectedBin == null) return;
                _selectedBin.BadgeText = _badgeTextBox.Text ?? string.Empty;
                SaveAndSyncSelectedBin(redrawTaskbar: true);
            };
            _badgeTextRowWrapper.Children.Add(CreateFlyoutSettingRow("Badge text", _badgeTextBox));
            appearanceRows.Children.Add(_badgeTextRowWrapper);

            _mosaicBackplateRowWrapper = new StackPanel();
            _mosaicBackplateRowWrapper.Children.Add(CreateSettingsRowDivider());
            // The backplate toggle sends both Checked and Unchecked to one handler, which reads
            // the new state. Its row wrapper starts visible, unlike the badge row.
            _mosaicBackplateToggle = FluentTheme.CreateToggleCheckBox(null, false);
            _mosaicBackplateToggle.ToolTip = "Render a subtle frosted rounded squircle backplate behind the 2x2 taskbar mosaic icon";
            _mosaicBackplateToggle.Checked += MosaicBackplate_Changed;
            _mosaicBackplateToggle.Unchecked += MosaicBackplate_Changed;
            _mosaicBackplateRowWrapper.Children.Add(CreateFlyoutSettingRow("Icon backplate", _mosaicBackplateToggle));
            appearanceRows.Children.Add(_mosaicBackplateRowWrapper);

            appearanceRows.Children.Add(CreateSettingsRowDivider());

            // Clearing first means the list only holds swatches from this build. Otherwise old
            // borders that are no longer shown would stay in it.
            _accentSwatchItems.Clear();
            StackPanel accentSwatches = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each preset is a (label, hex) pair. A null or empty hex marks the system-accent
            // swatch, which uses the theme accent brush instead of a parsed colour.
            foreach (Tuple<string, string> preset in FluentTheme.PresetBinAccents)
            {
                string label = preset.Item1;
                string hex = preset.Item2;
                // For a preset with an empty hex, isSystem is true. That swatch gets AccentBrush
                // as its fill, AccentInkBrush for its check mark and the tooltip "Default system
                // accent". Every other preset gets its parsed colour, a white check and a tooltip
                // of the label with the hex in brackets.
                bool isSystem = string.IsNullOrEmpty(hex);

                // The check glyph starts collapsed. Code that reads _accentSwatchItems can show it
                // on the swatch that matches the bin's accent.
                TextBlock swCheck = new TextBlock
                {
                    Text = "\uE73E",
                    FontFamily = FluentTheme.IconFont,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = isSystem ? FluentTheme.AccentInkBrush : Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed
                };

                // Each swatch is an 18×18 circle, since its corner radius of 9 is half its size.
                // The left margin is taken from the number of swatches already added. The first
                // swatch gets 0 and each later one gets 4, so there is spacing between swatches
                // but none before the first.
                Border sw = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = isSystem ? FluentTheme.AccentBrush : FluentTheme.BrushFromHex(hex),
                    BorderBrush = FluentTheme.SurfaceStroke,
                    BorderThickness = new Thickness(1.5),
                    Margin = new Thickness(_accentSwatchItems.Count == 0 ? 0 : 4, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = isSystem ? "Default system accent" : label + " (" + hex + ")",
                    Child = swCheck
                };
                // The handler passes this swatch's hex to SetBinAccentColor on mouse-up. For the
                // system swatch that hex is null or empty.
                string capturedHex = hex;
                sw.MouseLeftButtonUp += (_, __) => SetBinAccentColor(capturedHex);
                // Each entry records (hex, border, check glyph), so selection code can match a
                // bin's accent string to a swatch and toggle its check.
                _accentSwatchItems.Add(Tuple.Create(hex, sw, swCheck));
                accentSwatches.Children.Add(sw);
            }
            appearanceRows.Children.Add(CreateFlyoutSettingRow("Accent tint", accentSwatches));

            // The custom icon row starts collapsed and, like the badge row, brings its own
            // divider.
            _customIconRowWrapper = new StackPanel { Visibility = Visibility.Collapsed };
            _customIconRowWrapper.Children.Add(CreateSettingsRowDivider());
            StackPanel customIconPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The preview image starts collapsed and is 15×15. High-quality bitmap scaling keeps
            // downscaled icons smooth at that size.
            _customIconPreviewImg = new Image { Width = 15, Height = 15, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(_customIconPreviewImg, BitmapScalingMode.HighQuality);
            customIconPanel.Children.Add(_customIconPreviewImg);
            customIconPanel.Children.Add(new TextBlock { Text = "Choose...", FontSize = 12, Foreground = FluentTheme.TextSecondary, VerticalAlignment = VerticalAlignment.Center });
            // The button is created with empty text, and its content is then replaced by the
            // preview-plus-label panel.
            _changeCustomIconBtn = FluentTheme.CreateButton("", false, false, false, new Thickness(10, 4, 10, 4));
            _changeCustomIconBtn.Content = customIconPanel;
            _changeCustomIconBtn.ToolTip = "Pick a custom taskbar icon for this Bin";
            _changeCustomIconBtn.Click += ChooseCustomIcon_Click;
            _customIconRowWrapper.Children.Add(CreateFlyoutSettingRow("Custom icon", _changeCustomIconBtn));
            appearanceRows.Children.Add(_customIconRowWrapper);

            appearanceRows.Children.Add(CreateSettingsRowDivider());
            StackPanel flyoutIconPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            StackPanel flyoutIconLabelPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The header-icon button holds both a preview image, which starts collapsed, and a
            // placeholder glyph, which starts visible. The two share one slot, and other code can
            // switch which one shows.
            _flyoutIconPreviewImg = new Image { Width = 15, Height = 15, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(_flyoutIconPreviewImg, BitmapScalingMode.HighQuality);
            flyoutIconLabelPanel.Children.Add(_flyoutIconPreviewImg);
            _flyoutIconPlaceholderGlyph = new TextBlock
            {
                Text = "\uEB9F",
                FontFamily = FluentTheme.IconFont,
                FontSize = 12,
                Foreground = FluentTheme.TextMuted,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            flyoutIconLabelPanel.Children.Add(_flyoutIconPlaceholderGlyph);
            _flyoutIconBtnLabel = new TextBlock { Text = "Set icon...", FontSize = 12, Foreground = FluentTheme.TextSecondary, VerticalAlignment = VerticalAlignment.Center };
            flyoutIconLabelPanel.Children.Add(_flyoutIconBtnLabel);
            Button flyoutIconBtn = FluentTheme.CreateButton("", false, false, false, new Thickness(10, 4, 10, 4));
            flyoutIconBtn.Content = flyoutIconLabelPanel;
            flyoutIconBtn.ToolTip = "Choose an optional icon shown before the Bin name in the flyout";
            flyoutIconBtn.Click += ChooseFlyoutIcon_Click;
            flyoutIconPanel.Children.Add(flyoutIconBtn);
            _clearFlyoutIconBtn = FluentTheme.CreateIconButton("\uE711", "Remove header icon", false, 26, 10);
            _clearFlyoutIconBtn.Margin = new Thickness(6, 0, 0, 0);
            // Clearing the header icon empties its path, resets the index to 0 and saves with
            // redrawTaskbar false. This handler does not check _updatingUi because it only runs
            // from a click.
            _clearFlyoutIconBtn.Click += (_, __) =>
            {
                if (_selectedBin != null)
                {
                    _selectedBin.FlyoutIconPath = string.Empty;
                    _selectedBin.FlyoutIconIndex = 0;
                    SaveAndSyncSelectedBin(redrawTaskbar: false);
                }
            };
            flyoutIconPanel.Children.Add(_clearFlyoutIconBtn);
            appearanceRows.Children.Add(CreateFlyoutSettingRow("Header icon", flyoutIconPanel));

            appearanceRows.Children.Add(CreateSettingsRowDivider());
            // The keep-open-apps toggle sends both state changes to HideRunningAppsBin_Changed.
            _hideRunningAppsBinToggle = FluentTheme.CreateToggleCheckBox(null, false);
            _hideRunningAppsBinToggle.ToolTip = "Prevent apps in this Bin from appearing separately on the taskbar when opened";
            _hideRunningAppsBinToggle.Checked += HideRunningAppsBin_Changed;
            _hideRunningAppsBinToggle.Unchecked += HideRunningAppsBin_Changed;
            Grid keepOpenAppsRow = CreateFlyoutSettingRow("Keep open apps in Bin", _hideRunningAppsBinToggle);
            // The tooltip is set on both the toggle and its whole row, so hovering over the label
            // shows it too.
            keepOpenAppsRow.ToolTip = "Prevent apps in this Bin from appearing separately on the taskbar when opened";
            appearanceRows.Children.Add(keepOpenAppsRow);

            appearanceRows.Children.Add(CreateSettingsRowDivider());
            StackPanel hotkeyPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _hotkeyRecordLabel = new TextBlock { Text = "Set shortcut...", FontSize = 12, Foreground = FluentTheme.TextSecondary, VerticalAlignment = VerticalAlignment.Center };
            _hotkeyRecordBtn = FluentTheme.CreateButton("", false, false, false, new Thickness(10, 4, 10, 4));
            _hotkeyRecordBtn.Content = _hotkeyRecordLabel;
            _hotkeyRecordBtn.ToolTip = "Click and press a key combination (e.g. Alt+1 or Ctrl+Shift+B) to toggle this Bin anywhere";
            // Each click flips recording on or off and then rebuilds the right pane. When
            // recording has just started, Focus() moves keyboard focus to the window so the next
            // key combination goes there. Focus is taken after the rebuild.
            _hotkeyRecordBtn.Click += (_, __) =>
            {
                _isRecordingHotkey = !_isRecordingHotkey;
                RebuildRightPane();
                if (_isRecordingHotkey)
                {
                    Focus();
                }
            };
            hotkeyPanel.Children.Add(_hotkeyRecordBtn);
            _clearHotkeyBtn = FluentTheme.CreateIconButton("\uE711", "Clear shortcut key", false, 26, 10);
            _clearHotkeyBtn.Margin = new Thickness(6, 0, 0, 0);
            // Clearing the shortcut stops any recording in progress, empties the bin's Hotkey and
            // saves through _configService.Save(false) instead of SaveAndSyncSelectedBin. It then
            // calls SyncAllHotkeys and rebuilds the right pane.
            _clearHotkeyBtn.Click += (_, __) =>
            {
                if (_selectedBin != null)
                {
                    _isRecordingHotkey = false;
                    _selectedBin.Hotkey = string.Empty;
                    _configService.Save(false);
                    SyncAllHotkeys();
                    RebuildRightPane();
                }
            };
            hotkeyPanel.Children.Add(_clearHotkeyBtn);
            appearanceRows.Children.Add(CreateFlyoutSettingRow("Shortcut key", hotkeyPanel));
            appearanceGroup.Child = appearanceRows;
            drawerStack.Children.Add(appearanceGroup);

            // ----- Layout group -----
            drawerStack.Children.Add(CreateDrawerSectionLabel("Layout", false));
            Border layoutGroup = CreateDrawerGroupCard(false);
            StackPanel layoutRows = new StackPanel();

            // The density track has the same look as the icon-mode track but no tooltip.
            Border densityTrack = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2)
            };
            StackPanel densitySegmented = new StackPanel { Orientation = Orientation.Horizontal };

            // The three density segments call SetDensity with Compact, Normal or Spacious.
            _densityCompactBtn = CreateSegmentOption(null, "Compact", out _densityCompactText, () => SetDensity(BinFlyoutDensity.Compact));
            _densityNormalBtn = CreateSegmentOption(null, "Normal", out _densityNormalText, () => SetDensity(BinFlyoutDensity.Normal));
            _densitySpaciousBtn = CreateSegmentOption(null, "Spacious", out _densitySpaciousText, () => SetDensity(BinFlyoutDensity.Spacious));

            densitySegmented.Children.Add(_densityCompactBtn);
            densitySegmented.Children.Add(_densityNormalBtn);
            densitySegmented.Children.Add(_densitySpaciousBtn);
            densityTrack.Child = densitySegmented;
            layoutRows.Children.Add(CreateFlyoutSettingRow("Size", densityTrack));

            layoutRows.Children.Add(CreateSettingsRowDivider());
            // Each stepper returns its value text block through an out parameter, so the shown
            // number can be updated elsewhere. Columns and rows step by 1 in each direction.
            layoutRows.Children.Add(CreateFlyoutSettingRow("Columns", CreateBareStepper("columns", out _columnsValueText, () => AdjustColumns(-1), () => AdjustColumns(1), 32)));
            layoutRows.Children.Add(CreateSettingsRowDivider());
            layoutRows.Children.Add(CreateFlyoutSettingRow("Rows", CreateBareStepper("rows", out _rowsValueText, () => AdjustMaxRows(-1), () => AdjustMaxRows(1), 40)));
            layoutRows.Children.Add(CreateSettingsRowDivider());
            // Padding steps by 2 per click, so two clicks up from 8 pass through 10 and reach 12,
            // assuming the adjuster allows it.
            layoutRows.Children.Add(CreateFlyoutSettingRow("Padding", CreateBareStepper("padding", out _paddingValueText, () => AdjustItemPadding(-2), () => AdjustItemPadding(2), 42)));
            layoutRows.Children.Add(CreateSettingsRowDivider());

            Border sectionLayoutTrack = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2),
                ToolTip = "Display item categories as pill tabs or stacked headers in the flyout"
            };
            StackPanel sectionLayoutSeg = new StackPanel { Orientation = Orientation.Horizontal };
            // Tabs maps to BinSectionLayout.Tabs and Headers maps to StackedHeaders.
            _sectionTabsBtn = CreateSegmentOption(null, "Tabs", out _sectionTabsText, () => SetSectionLayout(BinSectionLayout.Tabs));
            _sectionHeadersBtn = CreateSegmentOption(null, "Headers", out _sectionHeadersText, () => SetSectionLayout(BinSectionLayout.StackedHeaders));
            sectionLayoutSeg.Children.Add(_sectionTabsBtn);
            sectionLayoutSeg.Children.Add(_sectionHeadersBtn);
            sectionLayoutTrack.Child = sectionLayoutSeg;
            layoutRows.Children.Add(CreateFlyoutSettingRow("Categories", sectionLayoutTrack));

            layoutRows.Children.Add(CreateSettingsRowDivider());
            // The float-open-apps toggle sends both states to FloatOpenAppsToggle_Changed, and its
            // row repeats the toggle's tooltip.
            _floatOpenAppsToggle = FluentTheme.CreateToggleCheckBox(null, false);
            _floatOpenAppsToggle.ToolTip = "Automatically show currently open apps at the top of the Bin flyout";
            _floatOpenAppsToggle.Checked += FloatOpenAppsToggle_Changed;
            _floatOpenAppsToggle.Unchecked += FloatOpenAppsToggle_Changed;
            Grid floatRow = CreateFlyoutSettingRow("Float open apps first", _floatOpenAppsToggle);
            floatRow.ToolTip = "Automatically show currently open apps at the top of the Bin flyout";
            layoutRows.Children.Add(floatRow);

            layoutGroup.Child = layoutRows;
            drawerStack.Children.Add(layoutGroup);

            // ----- Smart folder group -----
            drawerStack.Children.Add(CreateDrawerSectionLabel("Smart folder (Live)", false));
            Border smartFolderGroup = CreateDrawerGroupCard(false);
            StackPanel smartFolderRows = new StackPanel();

            StackPanel liveFolderPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            StackPanel liveFolderLabelPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            liveFolderLabelPanel.Children.Add(new TextBlock { Text = "\uE8B7", FontFamily = FluentTheme.IconFont, FontSize = 12, Foreground = FluentTheme.TextSecondary, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            // MaxWidth 132 with ellipsis trimming stops a long folder name from widening the
            // button and pushing the clear button off the card.
            _liveFolderBtnLabel = new TextBlock { Text = "Set folder...", FontSize = 12, MaxWidth = 132, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = FluentTheme.TextSecondary, VerticalAlignment = VerticalAlignment.Center };
            liveFolderLabelPanel.Children.Add(_liveFolderBtnLabel);
            _liveFolderBtn = FluentTheme.CreateButton("", false, false, false, new Thickness(10, 4, 10, 4));
            _liveFolderBtn.Content = liveFolderLabelPanel;
            _liveFolderBtn.ToolTip = "Dynamically mirror files and subfolders from a live folder (e.g. Downloads or Desktop) inside this Bin";
            _liveFolderBtn.Click += LiveFolderButton_Click;
            liveFolderPanel.Children.Add(_liveFolderBtn);
            _clearLiveFolderBtn = FluentTheme.CreateIconButton("\uE711", "Clear live folder", false, 26, 10);
            _clearLiveFolderBtn.Margin = new Thickness(6, 0, 0, 0);
            // Clearing resets both the folder path and Recent mode, so neither live source stays
            // set on the bin. It then saves with a taskbar redraw.
            _clearLiveFolderBtn.Click += (_, __) =>
            {
                if (_selectedBin != null)
                {
                    _selectedBin.LiveFolderPath = string.Empty;
                    _selectedBin.LiveFolderRecentMode = false;
                    SaveAndSyncSelectedBin(redrawTaskbar: true);
                }
            };
            liveFolderPanel.Children.Add(_clearLiveFolderBtn);
            smartFolderRows.Children.Add(CreateFlyoutSettingRow("Live folder", liveFolderPanel));

            smartFolderRows.Children.Add(CreateSettingsRowDivider());
            _liveRecentToggle = FluentTheme.CreateToggleCheckBox(null, false);
            _liveRecentToggle.ToolTip = "Mirror your Windows Recent Items instead of a specific folder";
            // Checked and Unchecked each set LiveFolderRecentMode directly and save with a redraw,
            // behind the same _updatingUi and null-bin guard.
            _liveRecentToggle.Checked += (_, __) =>
            {
                if (_updatingUi || _selectedBin == null) return;
                _selectedBin.LiveFolderRecentMode = true;
                SaveAndSyncSelectedBin(redrawTaskbar: true);
            };
            _liveRecentToggle.Unchecked += (_, __) =>
            {
                if (_updatingUi || _selectedBin == null) return;
                _selectedBin.LiveFolderRecentMode = false;
                SaveAndSyncSelectedBin(redrawTaskbar: true);
            };
            smartFolderRows.Children.Add(CreateFlyoutSettingRow("Windows Recent Files", _liveRecentToggle));

            // The filter, sort and max-items rows live in one wrapper that starts collapsed and
            // begins with its own divider, so all of them can be shown or hidden together.
            _liveFolderDetailsWrapper = new StackPanel { Visibility = Visibility.Collapsed };
            _liveFolderDetailsWrapper.Children.Add(CreateSettingsRowDivider());

            _liveFilterTextBox = FluentTheme.CreateTextBox("", "e.g. *.pdf;*.docx");
            _liveFilterTextBox.Width = 148;
            _liveFilterTextBox.FontSize = 12;
            _liveFilterTextBox.ToolTip = "Optional extension filter (semicolon-separated, e.g. *.pdf;*.png). Leave blank for all files.";
            // When focus leaves the box, the filter is committed trimmed and saved only if it
            // differs by ordinal comparison from the stored value, with null treated as empty. For
            // example, with "*.pdf" stored, typing " *.pdf " trims to an equal string and nothing
            // is saved.
            _liveFilterTextBox.LostKeyboardFocus += (_, __) =>
            {
                if (_updatingUi || _selectedBin == null) return;
                string filter = (_liveFilterTextBox.Text ?? string.Empty).Trim();
                if (!string.Equals(filter, _selectedBin.LiveFolderFilter ?? string.Empty, StringComparison.Ordinal))
                {
                    _selectedBin.LiveFolderFilter = filter;
                    SaveAndSyncSelectedBin(redrawTaskbar: true);
                }
            };
            // Enter commits the trimmed text and saves right away, without comparing it to the
            // stored value. Marking the key handled stops Return from being processed further.
            _liveFilterTextBox.KeyDown += (s, ke) =>
            {
                if (ke.Key == Key.Return && _selectedBin != null)
                {
                    _selectedBin.LiveFolderFilter = (_liveFilterTextBox.Text ?? string.Empty).Trim();
                    SaveAndSyncSelectedBin(redrawTaskbar: true);
                    ke.Handled = true;
                }
            };
            _liveFolderDetailsWrapper.Children.Add(CreateFlyoutSettingRow("File filter", _liveFilterTextBox));

            _liveFolderDetailsWrapper.Children.Add(CreateSettingsRowDivider());
            Border liveSortTrack = new Border
            {
                Background = FluentTheme.SegmentedTrackBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2)
            };
            StackPanel liveSortSegmented = new StackPanel { Orientation = Orientation.Horizontal };
            // The sort segments call SetLiveFolderSort with NewestFirst, NameAscending or
            // TypeThenName.
            _liveSortNewestBtn = CreateSegmentOption(null, "Newest", out _liveSortNewestText, () => SetLiveFolderSort(LiveFolderSortOrder.NewestFirst));
            _liveSortNameBtn = CreateSegmentOption(null, "Name", out _liveSortNameText, () => SetLiveFolderSort(LiveFolderSortOrder.NameAscending));
            _liveSortTypeBtn = CreateSegmentOption(null, "Type", out _liveSortTypeText, () => SetLiveFolderSort(LiveFolderSortOrder.TypeThenName));
            liveSortSegmented.Children.Add(_liveSortNewestBtn);
            liveSortSegmented.Children.Add(_liveSortNameBtn);
            liveSortSegmented.Children.Add(_liveSortTypeBtn);
            liveSortTrack.Child = liveSortSegmented;
            _liveFolderDetailsWrapper.Children.Add(CreateFlyoutSettingRow("Sort by", liveSortTrack));

            _liveFolderDetailsWrapper.Children.Add(CreateSettingsRowDivider());
            // The max items stepper moves in steps of 4 per click, rather than the steps of 1 or 2
            // used by the layout steppers.
            _liveFolderDetailsWrapper.Children.Add(CreateFlyoutSettingRow("Max items", CreateBareStepper("live items", out _liveMaxItemsValueText, () => AdjustLiveMaxItems(-4), () => AdjustLiveMaxItems(4), 38)));

            smartFolderRows.Children.Add(_liveFolderDetailsWrapper);
            smartFolderGroup.Child = smartFolderRows;
            drawerStack.Children.Add(smartFolderGroup);

            // ----- Flyout header group -----
            drawerStack.Children.Add(CreateDrawerSectionLabel("Flyout header", false));
            // Only this last group passes true to CreateDrawerGroupCard.
            Border headerGroup = CreateDrawerGroupCard(true);
            StackPanel headerRows = new StackPanel();

            // The title, add and edit toggles start checked, while launch-all starts unchecked.
            // All four header toggles share FlyoutHeaderVisibility_Changed for both states.
            _showTitleToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _showTitleToggle.Checked += FlyoutHeaderVisibility_Changed;
            _showTitleToggle.Unchecked += FlyoutHeaderVisibility_Changed;
            headerRows.Children.Add(CreateFlyoutSettingRow("Title", _showTitleToggle));

            headerRows.Children.Add(CreateSettingsRowDivider());
            _showLaunchAllToggle = FluentTheme.CreateToggleCheckBox(null, false);
            _showLaunchAllToggle.ToolTip = "Show a one-click Launch All button in the Bin flyout header to open all apps in this Bin at once";
            _showLaunchAllToggle.Checked += FlyoutHeaderVisibility_Changed;
            _showLaunchAllToggle.Unchecked += FlyoutHeaderVisibility_Changed;
            headerRows.Children.Add(CreateFlyoutSettingRow("Launch all button", _showLaunchAllToggle));

            headerRows.Children.Add(CreateSettingsRowDivider());
            _showAddToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _showAddToggle.Checked += FlyoutHeaderVisibility_Changed;
            _showAddToggle.Unchecked += FlyoutHeaderVisibility_Changed;
            headerRows.Children.Add(CreateFlyoutSettingRow("Add button", _showAddToggle));

            headerRows.Children.Add(CreateSettingsRowDivider());
            _showEditToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _showEditToggle.Checked += FlyoutHeaderVisibility_Changed;
            _showEditToggle.Unchecked += FlyoutHeaderVisibility_Changed;
            headerRows.Children.Add(CreateFlyoutSettingRow("Edit button", _showEditToggle));

            headerRows.Children.Add(CreateSettingsRowDivider());
            // The notification badge toggle starts checked. Each of its handlers sets
            // ShowNotificationBadges and saves with a positional false, the same value passed by
            // name as redrawTaskbar elsewhere.
            _showNotificationBadgesToggle = FluentTheme.CreateToggleCheckBox(null, true);
            _showNotificationBadgesToggle.ToolTip = "Show unread notification counts parsed from running app titles on tiles and taskbar dots";
            _showNotificationBadgesToggle.Checked += (_, __) =>
            {
                if (_updatingUi || _selectedBin == null) return;
                _selectedBin.ShowNotificationBadges = true;
                SaveAndSyncSelectedBin(false);
            };
            _showNotificationBadgesToggle.Unchecked += (_, __) =>
            {
                if (_updatingUi || _selectedBin == null) return;
                _selectedBin.ShowNotificationBadges = false;
                SaveAndSyncSelectedBin(false);
            };
            headerRows.Children.Add(CreateFlyoutSettingRow("Notification badges", _showNotificationBadgesToggle));

            headerGroup.Child = headerRows;
            drawerStack.Children.Add(headerGroup);

            // The scroll viewer goes into the star row (row 2), and the finished grid becomes the
            // card's only child.
            drawerScroll.Content = drawerStack;
            Grid.SetRow(drawerScroll, 2);
            drawerGrid.Children.Add(drawerScroll);
            _flyoutOptionsCard.Child = drawerGrid;

            // The card is added after the backdrop so it draws above it. The host is returned
            // still collapsed, so the drawer is hidden until something makes it visible.
            drawerHost.Children.Add(_flyoutOptionsCard);
            return drawerHost;
        }
    }
}
