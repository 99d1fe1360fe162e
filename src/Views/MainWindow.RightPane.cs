/*
 * Refreshes the main window's right-hand workspace so it matches the active pane and, for the Bin
 * pane, the selected bin's settings. RebuildRightPane first switches which pane view is visible,
 * then reads the selected bin and pushes its values into labels, toggles, segmented pills, accent
 * swatches and icon previews, and ends by calling RebuildItemsList. ApplySegmentVisual is the
 * shared helper that styles every segmented pill as selected or not. Many controls are
 * null-checked before use, and text boxes that hold keyboard focus are not overwritten, so a
 * refresh during typing leaves the user's input alone.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Safe to call repeatedly: every visible state is recomputed from _activePane,
        /// _selectedBin and _isRecordingHotkey rather than toggled, so calling it after any change
        /// to the bin or selection brings the whole pane back in line.
        /// </summary>
        private void RebuildRightPane()
        {
            // These three views are set before the early returns, so they are correct whichever
            // pane is active.
            _donateView.Visibility = _activePane == WorkspacePane.Donate ? Visibility.Visible : Visibility.Collapsed;
            _settingsView.Visibility = _activePane == WorkspacePane.Settings ? Visibility.Visible : Visibility.Collapsed;
            _aboutView.Visibility = _activePane == WorkspacePane.About ? Visibility.Visible : Visibility.Collapsed;

            // Any non-Bin pane hides both bin views and collapses the flyout drawer without
            // animation, then skips all per-bin syncing.
            if (_activePane != WorkspacePane.Bin)
            {
                _binWorkspaceView.Visibility = Visibility.Collapsed;
                _emptyBinsView.Visibility = Visibility.Collapsed;
                UpdateFlyoutExpanderVisual(false);
                return;
            }

            // The Bin pane with nothing selected shows the empty-state view instead of the editor.
            if (_selectedBin == null)
            {
                _binWorkspaceView.Visibility = Visibility.Collapsed;
                _emptyBinsView.Visibility = Visibility.Visible;
                UpdateFlyoutExpanderVisual(false);
                return;
            }

            _emptyBinsView.Visibility = Visibility.Collapsed;
            _binWorkspaceView.Visibility = Visibility.Visible;
            _headerBinIcon.Source = _iconService.CreateBinImageSource(_selectedBin);
            
            // Sync title cleanly
            if (_binNameBox.Text != _selectedBin.Name)
            {
                _binNameBox.Text = _selectedBin.Name;
            }

            // Sync layout UI metadata display
            int count = _selectedBin.Items?.Count ?? 0;
            // Examples: 0 gives "0 items", 1 gives "1 item", 5 gives "5 items".
            string meta = count == 1 ? "1 item" : string.Format("{0} items", count);
            
            if (!string.IsNullOrWhiteSpace(_selectedBin.LiveFolderPath))
            {
                string leafName = GetFolderLeafLabel(_selectedBin.LiveFolderPath);
                // With a live folder, 0 items gives "Live folder: Downloads" and 3 items gives "3
                // items  •  Live: Downloads". Recent-files mode without a path adds nothing here,
                // because only LiveFolderPath is tested.
                meta = count == 0 ? "Live folder: " + leafName : meta + "  •  Live: " + leafName;
            }

            // The pinned check is tested before IsEnabledOnTaskbar, so a pinned bin always gets
            // the pinned subtitle even when the flag is also set.
            bool isPinned = ShortcutService.IsBinPinnedOnTaskbar(_selectedBin);
            if (isPinned)
            {
                _binMetaSubtitle.Text = meta + "  •  Pinned on taskbar";
                _binMetaSubtitle.ToolTip = "Taskbar position is saved across restarts and hover window preview is disabled";
            }
            else if (_selectedBin.IsEnabledOnTaskbar)
            {
                _binMetaSubtitle.Text = meta + "  •  On taskbar (unpinned)";
                _binMetaSubtitle.ToolTip = "Right-click this Bin on your taskbar and select 'Pin to taskbar' so Windows saves its location and hides hover previews.";
            }
            else
            {
                _binMetaSubtitle.Text = meta;
                _binMetaSubtitle.ToolTip = null;
            }

            // Cases: neither enabled nor pinned shows only the add button; enabled but not pinned
            // shows only the pin guide; pinned hides both.
            _addToTaskbarBtn.Visibility = (_selectedBin.IsEnabledOnTaskbar || isPinned) ? Visibility.Collapsed : Visibility.Visible;
            _pinGuideBtn.Visibility = (_selectedBin.IsEnabledOnTaskbar && !isPinned) ? Visibility.Visible : Visibility.Collapsed;

            // Sync Icon settings highlighting
            BinIconMode iconMode = _selectedBin.IconMode;
            // All three grid-style modes share the backplate option below, but each has its own
            // pill, so only the pill for the exact mode is highlighted.
            bool isGridActive = iconMode == BinIconMode.GridMosaic || iconMode == BinIconMode.Grid3x3 || iconMode == BinIconMode.FannedStack;
            bool isBadgeActive = iconMode == BinIconMode.BadgeMonogram;
            bool isCustomActive = iconMode == BinIconMode.CustomIcon;

            ApplySegmentVisual(_gridSegmentBtn, _gridSegmentText, iconMode == BinIconMode.GridMosaic);
            
            // Unlike the grid and custom pills, these pills are only styled when they exist.
            if (_grid3x3SegmentBtn != null)
            {
                ApplySegmentVisual(_grid3x3SegmentBtn, _grid3x3SegmentText, iconMode == BinIconMode.Grid3x3);
            }
            
            if (_fannedSegmentBtn != null)
            {
                ApplySegmentVisual(_fannedSegmentBtn, _fannedSegmentText, iconMode == BinIconMode.FannedStack);
            }
            
            if (_badgeSegmentBtn != null)
            {
                ApplySegmentVisual(_badgeSegmentBtn, _badgeSegmentText, isBadgeActive);
            }
            
            ApplySegmentVisual(_customSegmentBtn, _customSegmentText, isCustomActive);

            // Sync badge config values
            if (_badgeTextRowWrapper != null)
            {
                _badgeTextRowWrapper.Visibility = isBadgeActive ? Visibility.Visible : Visibility.Collapsed;
            }
            // A focused box is skipped so a rebuild triggered while typing does not replace the
            // text under the caret.
            if (_badgeTextBox != null && !_badgeTextBox.IsKeyboardFocused)
            {
                _badgeTextBox.Text = _selectedBin.BadgeText ?? string.Empty;
            }

            // Sync mosaic backplate config
            if (_mosaicBackplateRowWrapper != null)
            {
                // The backplate row appears for any of the three grid-style modes.
                _mosaicBackplateRowWrapper.Visibility = isGridActive ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_mosaicBackplateToggle != null)
            {
                _mosaicBackplateToggle.IsChecked = _selectedBin.ShowMosaicBackplate;
            }

            // Sync Accent Color markers
            string binAccentStr = (_selectedBin.AccentColorHex ?? string.Empty).Trim();
            foreach (var item in _accentSwatchItems)
            {
                // Matching is trimmed and case-insensitive, and a null swatch key counts as empty.
                // For example, a bin whose hex is null or whitespace matches the swatch whose key
                // is null or empty. Item2 is the swatch border and Item3 its selection marker.
                bool isItemActive = string.Equals(item.Item1 ?? string.Empty, binAccentStr, StringComparison.OrdinalIgnoreCase);
                item.Item3.Visibility = isItemActive ? Visibility.Visible : Visibility.Collapsed;
                item.Item2.BorderBrush = isItemActive ? FluentTheme.TextPrimary : FluentTheme.SurfaceStroke;
            }

            // Sync Custom source path preview artwork
            _customIconRowWrapper.Visibility = isCustomActive ? Visibility.Visible : Visibility.Collapsed;
            // The preview loads only in custom mode with a non-blank path; otherwise the old image
            // is cleared so a stale icon never lingers.
            if (isCustomActive && !string.IsNullOrWhiteSpace(_selectedBin.CustomIconPath))
            {
                _customIconPreviewImg.Source = _iconService.GetPathImageSource(_selectedBin.CustomIconPath, _selectedBin.CustomIconIndex);
                _customIconPreviewImg.Visibility = Visibility.Visible;
            }
            else
            {
                _customIconPreviewImg.Source = null;
                _customIconPreviewImg.Visibility = Visibility.Collapsed;
            }

            // Sync Global Hotkey state
            if (_hotkeyRecordLabel != null && _hotkeyRecordBtn != null && _clearHotkeyBtn != null)
            {
                bool hasHotkey = !string.IsNullOrWhiteSpace(_selectedBin.Hotkey);
                // While recording, the prompt replaces any stored shortcut, and the clear button
                // stays hidden until recording ends.
                if (_isRecordingHotkey)
                {
                    _hotkeyRecordLabel.Text = "Press keys...";
                    _hotkeyRecordLabel.Foreground = FluentTheme.AccentBrush;
                    _hotkeyRecordBtn.BorderBrush = FluentTheme.AccentBrush;
                }
                else
                {
                    _hotkeyRecordLabel.Text = hasHotkey ? _selectedBin.Hotkey : "Set shortcut...";
                    _hotkeyRecordLabel.Foreground = hasHotkey ? FluentTheme.TextPrimary : FluentTheme.TextSecondary;
                    _hotkeyRecordBtn.BorderBrush = FluentTheme.SurfaceStroke;
                }
                _clearHotkeyBtn.Visibility = (hasHotkey && !_isRecordingHotkey) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Flyout configuration display sync
            _flyoutDrawerSubtitle.Text = _selectedBin.Name;
            // The drawer's visibility is re-applied without the slide-in animation, as on the
            // early returns above; whether it shows depends on _flyoutOptionsExpanded.
            UpdateFlyoutExpanderVisual(false);

            // Sync Layout values
            _columnsValueText.Text = _selectedBin.Columns.ToString();
            // Zero or negative MaxRows means no row limit and is shown as "Auto"; for example, 0
            // gives "Auto" and 4 gives "4".
            _rowsValueText.Text = _selectedBin.MaxRows <= 0 ? "Auto" : _selectedBin.MaxRows.ToString();
            _paddingValueText.Text = string.Format("{0} px", _selectedBin.ItemPadding);

            ApplySegmentVisual(_densityCompactBtn, _densityCompactText, _selectedBin.Density == BinFlyoutDensity.Compact);
            ApplySegmentVisual(_densityNormalBtn, _densityNormalText, _selectedBin.Density == BinFlyoutDensity.Normal);
            ApplySegmentVisual(_densitySpaciousBtn, _densitySpaciousText, _selectedBin.Density == BinFlyoutDensity.Spacious);

            if (_sectionTabsBtn != null && _sectionHeadersBtn != null)
            {
                ApplySegmentVisual(_sectionTabsBtn, _sectionTabsText, _selectedBin.SectionLayout == BinSectionLayout.Tabs);
                ApplySegmentVisual(_sectionHeadersBtn, _sectionHeadersText, _selectedBin.SectionLayout == BinSectionLayout.StackedHeaders);
            }

            // Live Folder Sync
            bool hasLiveFolder = !string.IsNullOrWhiteSpace(_selectedBin.LiveFolderPath) || _selectedBin.LiveFolderRecentMode;
            if (_liveRecentToggle != null)
            {
                _liveRecentToggle.IsChecked = _selectedBin.LiveFolderRecentMode;
            }
            // Skipped while focused, like the badge box, so typing a filter is not overwritten.
            if (_liveFilterTextBox != null && !_liveFilterTextBox.IsKeyboardFocused)
            {
                _liveFilterTextBox.Text = _selectedBin.LiveFolderFilter ?? string.Empty;
            }
            if (_showNotificationBadgesToggle != null)
            {
                _showNotificationBadgesToggle.IsChecked = _selectedBin.ShowNotificationBadges;
            }
            if (_liveFolderBtnLabel != null && _clearLiveFolderBtn != null && _liveFolderDetailsWrapper != null)
            {
                if (hasLiveFolder)
                {
                    // _liveFolderBtn is not part of the null check above, so it must exist
                    // whenever these three controls do.
                    _liveFolderBtnLabel.Text = _selectedBin.LiveFolderRecentMode ? "Recent Files" : GetFolderLeafLabel(_selectedBin.LiveFolderPath);
                    _liveFolderBtnLabel.Foreground = FluentTheme.TextPrimary;
                    _liveFolderBtn.ToolTip = _selectedBin.LiveFolderRecentMode ? "Windows Recent Items" : _selectedBin.LiveFolderPath;
                    _clearLiveFolderBtn.Visibility = Visibility.Visible;
                    _liveFolderDetailsWrapper.Visibility = Visibility.Visible;
                }
                else
                {
                    _liveFolderBtnLabel.Text = "Set folder...";
                    _liveFolderBtnLabel.Foreground = FluentTheme.TextSecondary;
                    _liveFolderBtn.ToolTip = "Dynamically mirror files and subfolders from a live folder (e.g. Downloads or Desktop) inside this Bin";
                    _clearLiveFolderBtn.Visibility = Visibility.Collapsed;
                    _liveFolderDetailsWrapper.Visibility = Visibility.Collapsed;
                }

                // The sort pills are styled whether or not a live folder is set, even though their
                // wrapper may be collapsed.
                ApplySegmentVisual(_liveSortNewestBtn, _liveSortNewestText, _selectedBin.LiveFolderSort == LiveFolderSortOrder.NewestFirst);
                ApplySegmentVisual(_liveSortNameBtn, _liveSortNameText, _selectedBin.LiveFolderSort == LiveFolderSortOrder.NameAscending);
                ApplySegmentVisual(_liveSortTypeBtn, _liveSortTypeText, _selectedBin.LiveFolderSort == LiveFolderSortOrder.TypeThenName);

                if (_liveMaxItemsValueText != null)
                {
                    // Only the displayed value is clamped to 1..48: a stored 0 shows as 1 and 60
                    // shows as 48, while the bin keeps its stored number.
                    int maxVal = Math.Max(1, Math.Min(48, _selectedBin.LiveFolderMaxItems));
                    _liveMaxItemsValueText.Text = maxVal.ToString();
                }
            }

            // A set flyout icon swaps the placeholder glyph for a preview and offers "Change..."
            // and clear; a blank path restores the placeholder and hides the clear button.
            if (!string.IsNullOrWhiteSpace(_selectedBin.FlyoutIconPath))
            {
                _flyoutIconPreviewImg.Source = _iconService.GetPathImageSource(_selectedBin.FlyoutIconPath, _selectedBin.FlyoutIconIndex);
                _flyoutIconPreviewImg.Visibility = Visibility.Visible;
                _flyoutIconPlaceholderGlyph.Visibility = Visibility.Collapsed;
                _flyoutIconBtnLabel.Text = "Change...";
                _clearFlyoutIconBtn.Visibility = Visibility.Visible;
            }
            else
            {
                _flyoutIconPreviewImg.Source = null;
                _flyoutIconPreviewImg.Visibility = Visibility.Collapsed;
                _flyoutIconPlaceholderGlyph.Visibility = Visibility.Visible;
                _flyoutIconBtnLabel.Text = "Set icon...";
                _clearFlyoutIconBtn.Visibility = Visibility.Collapsed;
            }

            _showTitleToggle.IsChecked = _selectedBin.ShowFlyoutTitle;
            if (_showLaunchAllToggle != null)
            {
                _showLaunchAllToggle.IsChecked = _selectedBin.ShowFlyoutLaunchAllButton;
            }
            _showAddToggle.IsChecked = _selectedBin.ShowFlyoutAddButton;
            _showEditToggle.IsChecked = _selectedBin.ShowFlyoutEditButton;
            if (_hideRunningAppsBinToggle != null)
            {
                _hideRunningAppsBinToggle.IsChecked = _selectedBin.HideRunningAppsOnTaskbar;
            }
            if (_floatOpenAppsToggle != null)
            {
                _floatOpenAppsToggle.IsChecked = _selectedBin.FloatOpenAppsFirst;
            }

            // The item list is rebuilt last, after every setting above has been applied.
            RebuildItemsList();
        }

        /// <summary>
        /// Styles one segmented pill. Active pills get the selected background and a semibold
        /// primary label; inactive pills are transparent with a muted label. A TextBlock stored in
        /// the pill's Tag is treated as a check indicator and recoloured with the accent brush when
        /// active; any other Tag, or none, is ignored.
        /// </summary>
        private static void ApplySegmentVisual(Border pill, TextBlock label, bool active)
        {
            pill.Background = active ? FluentTheme.CardSelectedBg : Brushes.Transparent;
            label.Foreground = active ? FluentTheme.TextPrimary : FluentTheme.TextMuted;
            label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            
            var checkIndicator = pill.Tag as TextBlock;
            if (checkIndicator != null)
            {
                checkIndicator.Foreground = active ? FluentTheme.AccentBrush : FluentTheme.TextMuted;
            }
        }
    }
}
