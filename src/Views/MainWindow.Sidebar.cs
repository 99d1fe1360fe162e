/*
 * Builds the main window's sidebar list of bins as clickable, draggable rows and opens a
 * right-click menu for each bin. RebuildSidebar clears the panel and creates one row per
 * configured bin, with an accent bar, an icon, the name and an optional taskbar badge. The row's
 * event handlers select the bin, reorder bins by dragging, move an item from the selected bin into
 * another bin, or add dropped files and folders. Selection and editing state live in window fields
 * shared with the rest of the partial class, such as _activePane, _selectedBin, _editingItemId and
 * the hotkey-recording flags. Most actions set these fields, save the configuration and then call
 * RefreshFullUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rows are rebuilt from scratch on every call. Each row's handlers capture the bin, its
        /// index and its selection state as they were at build time, so a row only reflects a new
        /// selection after the next rebuild.
        /// </summary>
        private void RebuildSidebar()
        {
            // Clearing first removes the old rows along with their handlers; without it, rows
            // would pile up on every rebuild.
            _binsListPanel.Children.Clear();

            // When a config is loaded, bins is the live config list rather than a copy, so the
            // drop handler's reordering changes the configuration directly. With no config, no
            // rows are built, but the footer nav state is still applied.
            List<BinGroup> bins = _configService.Current?.Bins ?? new List<BinGroup>();
            for (int b = 0; b < bins.Count; b++)
            {
                BinGroup bin = bins[b];
                // Copied into a per-iteration local so each row's lambdas keep their own position.
                // This index is both the drag payload and the insert position when reordering.
                int capturedBinIdx = b;
                // A row counts as selected only while the Bin pane is active and the Ids match
                // ignoring case. For example, with the Settings pane open, no row is highlighted
                // even though _selectedBin still holds a bin.
                bool isSelected = _activePane == WorkspacePane.Bin
                    && _selectedBin != null
                    && string.Equals(bin.Id, _selectedBin.Id, StringComparison.OrdinalIgnoreCase);

                Border row = new Border
                {
                    Background = isSelected ? FluentTheme.CardSelectedBg : Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(0, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 2),
                    Cursor = Cursors.Hand,
                    AllowDrop = true
                };

                // Grid: accent bar | icon | name | taskbar badge
                Grid grid = new Grid();
                // Column 0 is a fixed 10px slot for the 3px accent bar plus a gap. The star-width
                // name column takes the remaining space, so long names are trimmed with an
                // ellipsis while the icon and badge keep their auto widths.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The bar is Hidden rather than Collapsed on unselected rows, so it keeps its
                // layout slot.
                Border accentBar = new Border
                {
                    Width = 3,
                    Height = 16,
                    CornerRadius = new CornerRadius(1.5),
                    Background = FluentTheme.GetEffectiveAccentBrush(bin.AccentColorHex),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = isSelected ? Visibility.Visible : Visibility.Hidden
                };
                Grid.SetColumn(accentBar, 0);
                grid.Children.Add(accentBar);

                Image sidebarIcon = new Image
                {
                    Width = 22,
                    Height = 22,
                    Source = _iconService.CreateBinImageSource(bin),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The 22px icon is scaled down from a larger source with high-quality sampling,
                // which avoids jagged edges.
                RenderOptions.SetBitmapScalingMode(sidebarIcon, BitmapScalingMode.HighQuality);
                Grid.SetColumn(sidebarIcon, 1);
                grid.Children.Add(sidebarIcon);

                TextBlock nameTextBlock = new TextBlock
                {
                    Text = bin.Name,
                    FontSize = 13,
                    FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = FluentTheme.TextPrimary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(nameTextBlock, 2);
                grid.Children.Add(nameTextBlock);

                // The badge appears when the bin is enabled on the taskbar or already pinned.
                // Pinned bins use the accent brush and the "Pinned on Taskbar" tooltip; enabled
                // but unpinned bins get a muted icon.
                bool isPinnedOnTaskbar = ShortcutService.IsBinPinnedOnTaskbar(bin);

                if (bin.IsEnabledOnTaskbar || isPinnedOnTaskbar)
                {
                    UIElement taskbarIcon = FluentTheme.CreateFluentIcon(
                           "\uE718", 10.5,
                           isPinnedOnTaskbar ? FluentTheme.AccentBrush : FluentTheme.TextMuted);
                    // The icon is typed only as UIElement, so its margin and tooltip are set
                    // through FrameworkElement's dependency properties instead of property
                    // setters.
                    taskbarIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
                    taskbarIcon.SetValue(FrameworkElement.ToolTipProperty,
                        isPinnedOnTaskbar ? "Pinned on Taskbar" : "On Taskbar");
                    Grid.SetColumn(taskbarIcon, 3);
                    grid.Children.Add(taskbarIcon);
                }

                row.Child = grid;

                // ── Drag state  ────────────────────────────────────────────
                Point? dragStart = null;
                // dragStart records where the press began, and dragged lets the mouse-up after a
                // completed drag be ignored, so a drag is not also treated as a click.
                bool dragged = false;

                // Hover tinting applies only to unselected rows. Leaving the row also clears any
                // border left by a drag-over highlight.
                row.MouseEnter += (_, __) => { if (!isSelected) row.Background = FluentTheme.SubtleHoverBg; };
                row.MouseLeave += (_, __) => { if (!isSelected) row.Background = Brushes.Transparent; row.BorderBrush = Brushes.Transparent; };

                row.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    // This is a tunnelling Preview event, so the start point is recorded before
                    // the icon or text inside the row see the press.
                    dragStart = e.GetPosition(this);
                    dragged = false;
                };

                row.MouseMove += (s, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed && dragStart.HasValue)
                    {
                        Point cur = e.GetPosition(this);
                        // A drag starts once the pointer moves more than 7px on either axis; for
                        // example, going from (100,50) to (104,58) starts one because Y changed by
                        // 8. dragStart is cleared before DoDragDrop, which blocks until the drop
                        // ends, so further moves cannot start a second drag.
                        if (Math.Abs(cur.X - dragStart.Value.X) > 7 || Math.Abs(cur.Y - dragStart.Value.Y) > 7)
                        {
                            dragged = true;
                            dragStart = null;
                            DragDrop.DoDragDrop(
                                row, new DataObject(ManagerBinDragFormat, capturedBinIdx), DragDropEffects.Move);
                        }
                    }
                };

                row.MouseLeftButtonUp += (_, __) =>
                {
                    dragStart = null;
                    // After a drag, the following mouse-up is swallowed once and does not select
                    // the bin. A real click stops hotkey recording and item editing before
                    // switching to this bin.
                    if (dragged) { dragged = false; return; }
                    _isRecordingHotkey = false;
                    _isRecordingGlobalSearchHotkey = false;
                    _editingItemId = null;
                    _activePane = WorkspacePane.Bin;
                    _selectedBin = bin;
                    RefreshFullUi();
                };

                row.MouseRightButtonUp += (s, e) =>
                {
                    _isRecordingHotkey = false;
                    _isRecordingGlobalSearchHotkey = false;
                    _editingItemId = null;
                    _activePane = WorkspacePane.Bin;
                    _selectedBin = bin;
                    RefreshFullUi();
                    // A right-click selects the bin the same way a left click does, then opens its
                    // menu. Marking the event handled stops it from bubbling further.
                    OpenSidebarBinContextMenu(row, bin);
                    e.Handled = true;
                };

                // ── Drop targets ──────────────────────────────────────────
                row.DragOver += (s, e) =>
                {
                    // Three payloads are accepted. Reordering shows None over the row's own
                    // position. An item drag is accepted only when a different bin is selected,
                    // because the item index refers to the selected bin's list. File drops show
                    // Copy. Any other data returns without setting Handled.
                    if (e.Data.GetDataPresent(ManagerBinDragFormat))
                    {
                        int from = (int)e.Data.GetData(ManagerBinDragFormat);
                        if (from != capturedBinIdx)
                        {
                            e.Effects = DragDropEffects.Move;
                            row.BorderBrush = FluentTheme.AccentBrush;
                        }
                        else e.Effects = DragDropEffects.None;
                    }
                    else if (e.Data.GetDataPresent(ManagerItemDragFormat) &&
                             _selectedBin != null && !ReferenceEquals(_selectedBin, bin))
                    {
                        e.Effects = DragDropEffects.Move;
                        row.BorderBrush = FluentTheme.AccentBrush;
                        row.Background = FluentTheme.CardSelectedBg;
                    }
                    else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    {
                        e.Effects = DragDropEffects.Copy;
                        row.BorderBrush = FluentTheme.AccentBrush;
                    }
                    else return;
                    e.Handled = true;
                };

                row.DragLeave += (s, e) =>
                {
                    row.BorderBrush = Brushes.Transparent;
                    // Restores the colours using the selection state captured when the row was
                    // built.
                    row.Background = isSelected ? FluentTheme.CardSelectedBg : Brushes.Transparent;
                };

                row.Drop += (s, e) =>
                {
                    row.BorderBrush = Brushes.Transparent;
                    if (e.Data.GetDataPresent(ManagerBinDragFormat))
                    {
                        int from = (int)e.Data.GetData(ManagerBinDragFormat);
                        // The moved bin takes over the target row's position. With A,B,C,D,
                        // dropping index 0 on row 2 removes A to give B,C,D, then inserts it at 2,
                        // giving B,C,A,D. Dropping index 3 on row 1 gives A,D,B,C.
                        if (from >= 0 && from < bins.Count && from != capturedBinIdx)
                        {
                            BinGroup moved = bins[from];
                            bins.RemoveAt(from);
                            bins.Insert(capturedBinIdx, moved);
                            // The configuration is saved before the jump list is synced, so the
                            // jump list follows the new order. The refresh then gives the rebuilt
                            // rows fresh indices, since the captured ones are now out of date.
                            _configService.Save(false);
                            JumpListService.SyncManagerJumpList(_configService, _iconService);
                            RefreshFullUi();
                        }
                        e.Handled = true;
                    }
                    else if (e.Data.GetDataPresent(ManagerItemDragFormat) &&
                             _selectedBin != null && !ReferenceEquals(_selectedBin, bin))
                    {
                        int fromIdx = (int)e.Data.GetData(ManagerItemDragFormat);
                        // The payload is the item's index within the currently selected bin, which
                        // is the source; this row's bin is the destination.
                        MoveItemToAnotherBin(_selectedBin, fromIdx, bin);
                        e.Handled = true;
                    }
                    else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    {
                        string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                        if (dropped != null && dropped.Length > 0)
                        {
                            bool added = false;
                            foreach (string p in dropped)
                                if (System.IO.File.Exists(p) || System.IO.Directory.Exists(p)) { bin.Items.Add(BinItem.FromPath(p)); added = true; }
                            if (added)
                            {
                                // The icon revision is bumped before saving, and then the taskbar
                                // entry, running-window grouping and any open popup for this bin
                                // are refreshed before the sidebar is rebuilt.
                                bin.IconRevision++;
                                _configService.Save(false);
                                _taskbarManager.RefreshBin(bin);
                                _runningAppsManager?.SyncRunningWindows(false);
                                _popupWindow.RefreshIfShowing(bin);
                                RefreshFullUi();
                            }
                            e.Handled = true;
                        }
                    }
                };

                _binsListPanel.Children.Add(row);
            }

            // Each footer row is highlighted only when its pane is active, so at most one of the
            // three is marked.
            ApplyFooterNavState(_donateNavRow, _donateNavPill, _activePane == WorkspacePane.Donate);
            ApplyFooterNavState(_settingsNavRow, _settingsNavPill, _activePane == WorkspacePane.Settings);
            ApplyFooterNavState(_aboutNavRow, _aboutNavPill, _activePane == WorkspacePane.About);
        }

        /// <summary>
        /// Builds a new menu on each call and places it at the mouse pointer. A null bin opens
        /// nothing.
        /// </summary>
        private void OpenSidebarBinContextMenu(FrameworkElement anchor, BinGroup bin)
        {
            if (bin == null) return;
            ContextMenu menu = FluentTheme.CreateDarkContextMenu();
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            // "Open workspace" — launches every item that's included in Open All.
            int openAllCount = (bin.Items ?? new List<BinItem>())
                .Count(it => it != null && it.IncludeInOpenAll && !BinItem.IsSystemCommand(it.TargetPath));
            if (openAllCount > 0)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem(
                    $"Open workspace ({openAllCount} items)",
                    () => LauncherService.LaunchBinWorkspaceAsync(bin, _runningAppsManager),
                    iconGlyph: "\uE8A7"));
                menu.Items.Add(FluentTheme.CreateMenuSeparator());
            }

            menu.Items.Add(FluentTheme.CreateMenuItem("Preview flyout", () =>
            {
                // Several actions set _selectedBin first, because the methods they call afterwards
                // receive no bin argument and find the bin through that field.
                _selectedBin = bin;
                OpenPopupPreview();
            }, iconGlyph: "\uE8A7"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Flyout options...", () =>
            {
                _selectedBin = bin;
                _activePane = WorkspacePane.Bin;
                SetFlyoutOptionsOpen(true);
                RefreshFullUi();
            }, iconGlyph: "\uE9E9"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Add item...", () =>
            {
                OpenBinAndPromptAddItem(bin);
            }, iconGlyph: "\uE710"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Rename Bin", () =>
            {
                _selectedBin = bin;
                _activePane = WorkspacePane.Bin;
                // Renaming collapses flyout options and refreshes before focusing, so the name box
                // is on screen. The null-conditional calls cover the case where no name box
                // exists.
                _flyoutOptionsExpanded = false;
                RefreshFullUi();
                _binNameBox?.Focus();
                _binNameBox?.SelectAll();
            }, iconGlyph: "\uE70F"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Change taskbar icon...", () =>
            {
                _selectedBin = bin;
                ChooseCustomIcon_Click(null, null);
            }, iconGlyph: "\uEB9F"));
            menu.Items.Add(FluentTheme.CreateMenuSeparator());

            // Chooses one of three taskbar branches. A pinned bin only gets instructions, since
            // unpinning is done from the taskbar itself. An enabled but unpinned bin gets the pin
            // guide and a removal option. Otherwise the bin can be added, after which the guide is
            // shown without forcing it.
            bool isPinned = ShortcutService.IsBinPinnedOnTaskbar(bin);
            if (isPinned)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Unpin from taskbar...", () =>
                {
                    ContentDialogWindow.ShowMessage(this, "Pinned on Taskbar",
                        $"To remove \"{bin.Name}\" from the taskbar, right-click its icon on your Windows 11 Taskbar and select \"Unpin from taskbar\".",
                        "Got it");
                }, iconGlyph: "\uE77A"));
            }
            else if (bin.IsEnabledOnTaskbar)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("How to pin & lock position...", () =>
                {
                    ShowTaskbarPinGuide(bin, forceShow: true);
                }, iconGlyph: "\uE718"));
                menu.Items.Add(FluentTheme.CreateMenuItem("Remove from taskbar", () =>
                {
                    _selectedBin = bin;
                    bin.IsEnabledOnTaskbar = false;
                    SaveAndSyncSelectedBin(false);
                }, iconGlyph: "\uE77A"));
            }
            else
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Add to taskbar", () =>
                {
                    _selectedBin = bin;
                    bin.IsEnabledOnTaskbar = true;
                    SaveAndSyncSelectedBin(false);
                    ShowTaskbarPinGuide(bin, forceShow: false);
                }, iconGlyph: "\uE718"));
            }

            // The label names the state the toggle switches to, not the current one.
            string hideRunningLabel = bin.HideRunningAppsOnTaskbar ? "Show open apps separately on taskbar" : "Keep open apps inside Bin";
            menu.Items.Add(FluentTheme.CreateMenuItem(hideRunningLabel, () =>
            {
                bin.HideRunningAppsOnTaskbar = !bin.HideRunningAppsOnTaskbar;
                var allBins = _configService.Current?.Bins;
                if (_configService.Current != null && allBins != null && allBins.Count > 0)
                {
                    // The global flag changes only when every bin agrees. For example, with three
                    // bins where two hide and one shows, the global value stays as it was.
                    if (allBins.All(b => b.HideRunningAppsOnTaskbar))
                        _configService.Current.HideRunningAppsOnTaskbar = true;
                    else if (allBins.All(b => !b.HideRunningAppsOnTaskbar))
                        _configService.Current.HideRunningAppsOnTaskbar = false;
                }
                // The configuration is saved first, then running windows are regrouped using this
                // bin's new setting, and finally the UI is refreshed.
                _configService.Save();
                _runningAppsManager?.SyncRunningWindows(bin.HideRunningAppsOnTaskbar);
                RefreshFullUi();
            }, iconGlyph: "\uECAA"));

            menu.Items.Add(FluentTheme.CreateMenuItem("Export shortcut (.lnk)", () =>
            {
                _selectedBin = bin;
                ExportShortcut_Click(null, null);
            }, iconGlyph: "\uE8A7"));

            menu.Items.Add(FluentTheme.CreateMenuSeparator());
            // Delete is marked as a danger item and placed after its own separator, away from the
            // everyday actions.
            menu.Items.Add(FluentTheme.CreateMenuItem("Delete Bin", () =>
            {
                _selectedBin = bin;
                DeleteSelectedBin_Click(null, null);
            }, isDanger: true, iconGlyph: "\uE74D"));

            menu.IsOpen = true;
        }

        /// <summary>
        /// Either element may be null, in which case it is skipped. Hidden rather than Collapsed
        /// keeps the pill's space, so the footer layout does not shift when the active pane
        /// changes.
        /// </summary>
        private static void ApplyFooterNavState(Border row, Border pill, bool active)
        {
            if (row != null)
                row.Background = active ? FluentTheme.CardSelectedBg : Brushes.Transparent;
            if (pill != null)
                pill.Visibility = active ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
