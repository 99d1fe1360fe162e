/*
 * Builds and manages the item rows for the bin selected in the manager window. RebuildItemsList
 * clears the panel and rebuilds it from _selectedBin each time. It adds, in order, an optional
 * live-folder banner, a health banner for broken or duplicate targets, and then either an
 * empty-state card or one row per item. _editingItemId is the shared state that picks which row
 * renders as an inline rename editor: BeginInlineItemRename sets it and rebuilds, and the editor's
 * commit and cancel paths clear it. The icon and URL dialogs change the item in place and persist
 * through SaveAndSyncSelectedBin. A URL edit can start a favicon fetch, whose callback runs on the
 * window's dispatcher before it touches the item or any view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Recreates every row from scratch, so the item and index captured by each row's handlers
        /// refer to the list as it was during this build; any reorder, rename or removal should end
        /// in another rebuild so those captures stay in step.
        /// </summary>
        private void RebuildItemsList()
        {
            // Clearing before the null check means deselecting a bin leaves an empty panel rather
            // than stale rows.
            _itemsListPanel.Children.Clear();

            if (_selectedBin == null) return;

            // A null Items list is treated as empty, so the banners and the empty-state card still
            // render without a null check further down.
            var items = _selectedBin.Items ?? new List<BinItem>();
            // Either a non-blank folder path or recent mode counts as live-folder backed; for
            // example, an empty path with LiveFolderRecentMode true still shows the banner.
            bool hasLiveFolder = !string.IsNullOrWhiteSpace(_selectedBin.LiveFolderPath) || _selectedBin.LiveFolderRecentMode;

            if (hasLiveFolder)
            {
                _itemsListPanel.Children.Add(BuildLiveFolderBannerCard(_selectedBin));
            }

            // Case-insensitive so Contains lookups below match ids regardless of casing, the same
            // rule used for _editingItemId.
            var brokenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (LauncherService.IsItemTargetBroken(item, _configService.Current))
                {
                    brokenIds.Add(item.Id);
                }
            }
            var duplicateIds = LauncherService.FindDuplicateItemIds(_selectedBin);

            // The health banner appears only when at least one item is broken or duplicated, and
            // always sits after the live-folder banner.
            if (brokenIds.Count > 0 || duplicateIds.Count > 0)
            {
                _itemsListPanel.Children.Add(BuildHealthCheckBannerCard(brokenIds, duplicateIds));
            }

            if (items.Count == 0)
            {
                // A live-folder bin with no items shows only its banner, with no "Empty Bin" card
                // under it.
                if (hasLiveFolder) return;

                var emptyCard = new Border
                {
                    Background = FluentTheme.CardBg,
                    BorderBrush = FluentTheme.CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(24, 48, 24, 48)
                };

                var emptyStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                emptyStack.Children.Add(FluentTheme.CreateFluentIcon("\uE710", 20, FluentTheme.TextMuted)); // Add
                emptyStack.Children.Add(new TextBlock
                {
                    Text = "Empty Bin",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = FluentTheme.TextSecondary,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 4)
                });
                emptyStack.Children.Add(new TextBlock
                {
                    Text = "Drag apps, folders, shortcuts, or URLs here, or click Add.",
                    FontSize = 12.5,
                    Foreground = FluentTheme.TextMuted,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                emptyCard.Child = emptyStack;
                _itemsListPanel.Children.Add(emptyCard);
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Copying the loop counter gives each row's lambdas their own index; capturing i
                // directly would leave every handler seeing the final value of the loop.
                int index = i;
                // A null or empty _editingItemId means no row is in edit mode; otherwise only the
                // row whose id matches, ignoring case, renders as an editor.
                bool isEditing = !string.IsNullOrEmpty(_editingItemId) &&
                                 string.Equals(_editingItemId, item.Id, StringComparison.OrdinalIgnoreCase);

                // The row being edited uses selected colours, tighter vertical padding (5 instead
                // of 8) to fit the text box, and AllowDrop false so a reorder drag cannot land on
                // it.
                var row = new Border
                {
                    Background = isEditing ? FluentTheme.CardSelectedBg : FluentTheme.CardBg,
                    BorderBrush = isEditing ? FluentTheme.AccentBrush : FluentTheme.CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(14, isEditing ? 5 : 8, 10, isEditing ? 5 : 8),
                    Margin = new Thickness(0, 0, 0, 4),
                    AllowDrop = !isEditing,
                    ToolTip = item.TargetPath
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Icon
                var iconImg = new Image
                {
                    Width = 26,
                    Height = 26,
                    Source = _iconService.GetItemImageSource(item),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // High-quality scaling keeps icons of other native sizes smooth when drawn at 26
                // by 26.
                RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
                var iconButtonTile = new Border
                {
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(3),
                    Margin = new Thickness(-3, 0, 9, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand,
                    ToolTip = "Click to change item icon",
                    Child = iconImg
                };
                iconButtonTile.MouseEnter += (_, __) => iconButtonTile.Background = FluentTheme.SubtleHoverBg;
                iconButtonTile.MouseLeave += (_, __) => iconButtonTile.Background = Brushes.Transparent;
                // Marking the press handled stops it bubbling to the row's MouseLeftButtonDown, so
                // double-clicking the icon does not launch the item.
                iconButtonTile.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
                // The picker opens on release, keeping the press and release pair inside the tile.
                iconButtonTile.MouseLeftButtonUp += (s, e) => { ChooseItemIcon(item); e.Handled = true; };
                Grid.SetColumn(iconButtonTile, 0);
                grid.Children.Add(iconButtonTile);

                if (isEditing)
                {
                    // Inline rename editor.
                    bool editFinished = false;
                    var editBox = FluentTheme.CreateTextBox(item.Name, "Display name in Bins...");
                    editBox.Margin = new Thickness(0, 0, 8, 0);
                    editBox.VerticalAlignment = VerticalAlignment.Center;

                    Action commitEdit = () =>
                    {
                        if (editFinished) return;
                        editFinished = true;
                        // Cleared before saving or rebuilding so the next build renders this row
                        // normally instead of reopening the editor.
                        _editingItemId = null;
                        string newName = (editBox.Text ?? string.Empty).Trim();
                        // Blank or unchanged names skip the save; the check is ordinal, so "notes"
                        // to "Notes" saves, while "   " keeps the old name.
                        if (!string.IsNullOrEmpty(newName) &&
                            !string.Equals(newName, item.Name, StringComparison.Ordinal))
                        {
                            item.Name = newName;
                            // A rename needs no icon redraw; the rebuild needed to leave edit mode
                            // comes from this save path.
                            SaveAndSyncSelectedBin(false);
                        }
                        else
                        {
                            // Nothing to persist, but a rebuild is still needed to swap the editor
                            // back to a normal row.
                            RebuildItemsList();
                        }
                    };
                    Action cancelEdit = () =>
                    {
                        if (editFinished) return;
                        editFinished = true;
                        _editingItemId = null;
                        RebuildItemsList();
                    };

                    editBox.KeyDown += (s, e) =>
                    {
                        if (e.Key == Key.Return)
                        {
                            commitEdit();
                            e.Handled = true;
                        }
                        else if (e.Key == Key.Escape)
                        {
                            cancelEdit();
                            e.Handled = true;
                        }
                    };
                    var editActions = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Button saveEditButton = FluentTheme.CreateIconButton("\uE73E", "Save name", false, 28, 12); // Accept
                    // Not focusable, so clicking it leaves keyboard focus in the text box and
                    // commits exactly once through the click.
                    saveEditButton.Focusable = false;
                    saveEditButton.Click += (_, __) => commitEdit();
                    editActions.Children.Add(saveEditButton);
                    Button cancelEditButton = FluentTheme.CreateIconButton("\uE711", "Cancel", false, 28, 11); // Cancel
                    // If this button could take focus, LostKeyboardFocus would commit first and
                    // the flag would then turn the cancel click into a no-op, saving the edit
                    // instead of discarding it.
                    cancelEditButton.Focusable = false;
                    cancelEditButton.Click += (_, __) => cancelEdit();
                    editActions.Children.Add(cancelEditButton);
                    // Clicking anywhere that takes focus away counts as accepting the new name.
                    editBox.LostKeyboardFocus += (_, __) => commitEdit();
                    // Focus is deferred to Loaded because the box is not yet in the visual tree
                    // while the list is being rebuilt.
                    editBox.Loaded += (_, __) =>
                    {
                        editBox.Focus();
                        editBox.SelectAll();
                    };

                    Grid.SetColumn(editBox, 1);
                    grid.Children.Add(editBox);
                    Grid.SetColumn(editActions, 2);
                    grid.Children.Add(editActions);

                    row.Child = grid;
                    _itemsListPanel.Children.Add(row);
                    // An editing row gets no badges, action buttons, drag or launch handlers.
                    continue;
                }

                // Center Text
                var textStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // MaxWidth with an ellipsis keeps long names from pushing the badges and status
                // markers out of the row.
                var nameText = new TextBlock
                {
                    Text = item.Name,
                    FontSize = 13.5,
                    MaxWidth = 240,
                    Foreground = FluentTheme.TextPrimary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                textStack.Children.Add(nameText);

                // Broken takes precedence: an item that is both missing and duplicated shows only
                // the Missing badge and the Relocate button.
                bool isBroken = brokenIds.Contains(item.Id);
                bool isDuplicate = duplicateIds.Contains(item.Id);

                if (isBroken)
                {
                    var brokenBadge = new Border
                    {
                        Background = FluentTheme.BrushFromHex("#2AE81123"),
                        BorderBrush = FluentTheme.DangerBrush,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "Target file or folder no longer exists. Click Relocate to update its path.",
                        Child = new TextBlock
                        {
                            Text = "Missing",
                            FontSize = 10.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = FluentTheme.DangerBrush
                        }
                    };
                    textStack.Children.Add(brokenBadge);

                    Button relocateBrokenBtn = FluentTheme.CreateButton("Relocate...", false, true, false, new Thickness(7, 1, 7, 1));
                    relocateBrokenBtn.FontSize = 11.0;
                    relocateBrokenBtn.Margin = new Thickness(4, 0, 0, 0);
                    var capturedBrokenItem = item;
                    relocateBrokenBtn.Click += (s, e) =>
                    {
                        // Handled so the click does not also reach row-level mouse handlers.
                        e.Handled = true;
                        RelocateBrokenItem(capturedBrokenItem);
                    };
                    textStack.Children.Add(relocateBrokenBtn);
                }
                else if (isDuplicate)
                {
                    var duplicateBadge = new Border
                    {
                        Background = FluentTheme.BrushFromHex("#2AF59E0B"),
                        BorderBrush = FluentTheme.BrushFromHex("#F59E0B"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "Duplicate target already exists in this Bin",
                        Child = new TextBlock
                        {
                            Text = "Duplicate",
                            FontSize = 10.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = FluentTheme.BrushFromHex("#F59E0B")
                        }
                    };
                    textStack.Children.Add(duplicateBadge);
                }

                // With no running-apps manager the count is 0 and no dot is drawn; one window
                // gives the singular tooltip, and three give "Running (3 open windows)".
                var runningWindows = _runningAppsManager?.GetRunningWindowsForItem(item);
                int runningCount = runningWindows?.Count ?? 0;
                if (runningCount > 0)
                {
                    var runningDot = new Border
                    {
                        Width = 7,
                        Height = 7,
                        CornerRadius = new CornerRadius(3.5),
                        Background = FluentTheme.SuccessBrush,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = runningCount == 1
                            ? "Running (1 open window)"
                            : $"Running ({runningCount} open windows)"
                    };
                    textStack.Children.Add(runningDot);
                }

                if (item.RunAsAdmin)
                {
                    var adminIcon = FluentTheme.CreateFluentIcon("\uEA18", 11.5, FluentTheme.BrushFromHex("#F59E0B")); // ShieldAccept
                    adminIcon.SetValue(MarginProperty, new Thickness(7, 0, 0, 0));
                    adminIcon.SetValue(ToolTipProperty, "Always run as administrator");
                    textStack.Children.Add(adminIcon);
                }

                if (!string.IsNullOrWhiteSpace(item.Section))
                {
                    var sectionBadge = new Border
                    {
                        Background = FluentTheme.GetTintedPillBgBrush(_selectedBin.AccentColorHex, 36),
                        BorderBrush = FluentTheme.SurfaceStroke,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 1, 6, 1.5),
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = item.Section.Trim(),
                            FontSize = 10.5,
                            Foreground = FluentTheme.TextSecondary
                        }
                    };
                    textStack.Children.Add(sectionBadge);
                }

                Grid.SetColumn(textStack, 1);
                grid.Children.Add(textStack);

                // Actions
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = 0.0
                };

                Button renameBtn = FluentTheme.CreateIconButton("\uE70F", "Rename in Bin");
                renameBtn.Click += (_, __) => BeginInlineItemRename(item);
                actions.Children.Add(renameBtn);

                Button changeIconBtn = FluentTheme.CreateIconButton("\uEB9F", "Change icon");
                changeIconBtn.Click += (_, __) => ChooseItemIcon(item);
                actions.Children.Add(changeIconBtn);

                Button propertiesBtn = FluentTheme.CreateIconButton("\uE713", "Item properties");
                propertiesBtn.Click += (_, __) => OpenItemProperties(item);
                actions.Children.Add(propertiesBtn);

                Button upBtn = FluentTheme.CreateIconButton("\uE74A", "Move up");
                // Up is disabled on the first row and Down on the last; with three items, index 0
                // cannot move up and index 2 cannot move down.
                upBtn.IsEnabled = index > 0;
                upBtn.Click += (_, __) => MoveSelectedBinItem(index, index - 1);
                actions.Children.Add(upBtn);

                Button downBtn = FluentTheme.CreateIconButton("\uE74B", "Move down");
                downBtn.IsEnabled = index < items.Count - 1;
                downBtn.Click += (_, __) => MoveSelectedBinItem(index, index + 1);
                actions.Children.Add(downBtn);

                Button itemMoreBtn = FluentTheme.CreateIconButton("\uE712", "More", false, 28, iconSize: 12);
                itemMoreBtn.Click += (_, __) => OpenItemContextMenu(itemMoreBtn, item, index);
                actions.Children.Add(itemMoreBtn);

                Button removeBtn = FluentTheme.CreateIconButton("\uE711", "Remove", true, 28, 11);
                removeBtn.Click += (_, __) =>
                {
                    // Removes by the index captured when this row was built, which assumes the
                    // list has not been reordered since the last rebuild.
                    _selectedBin.Items.RemoveAt(index);
                    // Passes true, unlike the rename path, where the existing comment says a
                    // rename needs no icon redraw.
                    SaveAndSyncSelectedBin(true);
                };
                actions.Children.Add(removeBtn);

                Grid.SetColumn(actions, 2);
                grid.Children.Add(actions);

                row.Child = grid;

                // Where the left press started, in window coordinates; null means no drag is armed
                // for this row.
                Point? itemDragStart = null;
                row.MouseEnter += (_, __) =>
                {
                    row.Background = FluentTheme.CardHoverBg;
                    // Hover is the only thing that makes the action buttons visible.
                    actions.Opacity = 1.0;
                };
                row.MouseLeave += (_, __) =>
                {
                    row.Background = FluentTheme.CardBg;
                    // Also resets the border, which DragOver may have switched to the accent
                    // brush.
                    row.BorderBrush = FluentTheme.CardBorder;
                    actions.Opacity = 0.0;
                };
                row.MouseRightButtonUp += (s, e) =>
                {
                    OpenItemContextMenu(row, item, index);
                    e.Handled = true;
                };
                row.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    // The action buttons (rename, icon, remove, ...) must be clickable:
                    // don't arm a row drag when the press originates on a button.
                    DependencyObject src = e.OriginalSource as DependencyObject;
                    if (src != null)
                    {
                        // Walks up from the element under the pointer as far as the row; any
                        // Button on the way cancels arming, so a press on an action button never
                        // starts a drag.
                        for (DependencyObject cur = src; cur != null && cur != row; cur = VisualTreeHelper.GetParent(cur))
                        {
                            if (cur is Button)
                            {
                                itemDragStart = null;
                                return;
                            }
                        }
                    }
                    // Measured against the window, the same reference MouseMove uses, so the
                    // distance check compares like with like.
                    itemDragStart = e.GetPosition(this);
                };
                row.MouseMove += (s, e) =>
                {
                    // Dragging a row re-orders the Bin's manual item order.
                    if (e.LeftButton == MouseButtonState.Pressed && itemDragStart != null)
                    {
                        Point p = e.GetPosition(this);
                        // Seven pixels on either axis starts the drag: a press at (100,50) moved
                        // to (104,58) has a Y difference of 8 and begins a move.
                        if (Math.Abs(p.X - itemDragStart.Value.X) > 7 ||
                            Math.Abs(p.Y - itemDragStart.Value.Y) > 7)
                        {
                            // Disarmed before DoDragDrop, which blocks until the drop ends, so the
                            // drag cannot start a second time from the same press.
                            itemDragStart = null;
                            // The payload is only the source index under the internal format, so
                            // only rows of this list accept it.
                            DataObject data = new DataObject(ManagerItemDragFormat, index);
                            DragDrop.DoDragDrop(row, data, DragDropEffects.Move);
                        }
                    }
                };
                row.MouseLeftButtonUp += (_, __) => itemDragStart = null;
                // Double-clicking a row launches the item.
                row.MouseLeftButtonDown += (s, e) =>
                {
                    // The second click of a double-click disarms any pending drag, so slight
                    // movement after launching does not start a reorder.
                    if (e.ClickCount == 2)
                    {
                        itemDragStart = null;
                        LauncherService.LaunchItem(item);
                        e.Handled = true;
                    }
                };
                row.DragOver += (s, e) =>
                {
                    // Only the internal reorder format is handled here; other data such as files
                    // or URLs is left unhandled for outer drop handlers.
                    if (e.Data.GetDataPresent(ManagerItemDragFormat))
                    {
                        int sourceIndex = (int)e.Data.GetData(ManagerItemDragFormat);
                        // Hovering a row over itself shows no highlight and a None effect, because
                        // dropping there would change nothing.
                        if (sourceIndex != index)
                        {
                            e.Effects = DragDropEffects.Move;
                            row.BorderBrush = FluentTheme.AccentBrush;
                            row.Background = FluentTheme.CardSelectedBg;
                        }
                        else
                        {
                            e.Effects = DragDropEffects.None;
                        }
                        e.Handled = true;
                    }
                };
                row.DragLeave += (s, e) =>
                {
                    row.BorderBrush = FluentTheme.CardBorder;
                    row.Background = FluentTheme.CardBg;
                };
                row.Drop += (s, e) =>
                {
                    // The highlight is reset before checking the payload, so the row returns to
                    // normal even when the drop is ignored.
                    row.BorderBrush = FluentTheme.CardBorder;
                    row.Background = FluentTheme.CardBg;
                    if (e.Data.GetDataPresent(ManagerItemDragFormat))
                    {
                        int sourceIndex = (int)e.Data.GetData(ManagerItemDragFormat);
                        if (sourceIndex != index)
                        {
                            // Moves the dragged item to this row's position; dragging row 4 onto
                            // row 1 calls MoveSelectedBinItem(4, 1).
                            MoveSelectedBinItem(sourceIndex, index);
                        }
                        e.Handled = true;
                    }
                };

                _itemsListPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Only one row can be in edit mode at a time, since a single id is stored; a new call
        /// replaces whichever row was editing before.
        /// </summary>
        private void BeginInlineItemRename(BinItem item)
        {
            if (item == null) return;
            _editingItemId = item.Id;
            RebuildItemsList();
        }

        private void ChooseItemIcon(BinItem item)
        {
            if (item == null || _selectedBin == null) return;

            // The dialog receives the current custom icon and whether one is set, a non-blank
            // path, so it can offer the reset button.
            var dlg = new IconPickerWindow(_iconService, item.CustomIconPath, item.CustomIconIndex, !string.IsNullOrWhiteSpace(item.CustomIconPath), "Choose Icon — " + item.Name, "Reset Default Icon", "\uE777")
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                // A null selection, such as after a reset, is stored as an empty string, which the
                // whitespace checks in this class treat as having no custom icon.
                item.CustomIconPath = dlg.SelectedIconPath ?? string.Empty;
                item.CustomIconIndex = dlg.SelectedIconIndex;
                SaveAndSyncSelectedBin(true);
            }
        }

        private void EditUrlItem(BinItem item)
        {
            if (item == null || _selectedBin == null) return;

            // The old target is saved before the dialog runs, so the new URL can be compared with
            // it afterwards.
            string oldTarget = item.TargetPath;
            var dlg = new AddUrlDialogWindow(_iconService, item.TargetPath, item.Name, item.CustomIconPath, item.CustomIconIndex)
            {
                Owner = this
            };
            
            if (dlg.ShowDialog() == true)
            {
                // Case-insensitive, so changing only the letter case of a URL is not treated as a
                // new target and does not trigger a favicon fetch.
                bool urlChanged = !string.Equals(oldTarget, dlg.NormalizedUrl, StringComparison.OrdinalIgnoreCase);

                item.TargetPath = dlg.NormalizedUrl;
                item.Name = dlg.DisplayName;
                // Kind is forced to WebUrl whatever it was before the edit.
                item.Kind = BinItemKind.WebUrl;
                item.CustomIconPath = dlg.CustomIconPath ?? string.Empty;
                item.CustomIconIndex = dlg.CustomIconIndex;

                // Saved first; the favicon, if any, arrives later through its own callback and
                // save.
                SaveAndSyncSelectedBin(true);

                // Fetch favicon if the URL changed and no custom icon is set
                if (string.IsNullOrWhiteSpace(item.CustomIconPath) && urlChanged)
                {
                    // Passes the bin that owns the item now, so the callback refreshes that bin
                    // even if the selection has changed by the time the fetch finishes.
                    FetchFaviconAndRefresh(_selectedBin, item);
                }
            }
        }

        /// <summary>
        /// Returns immediately; the work happens in the callback the icon service invokes with the
        /// path of the saved PNG.
        /// </summary>
        private void FetchFaviconAndRefresh(BinGroup owningBin, BinItem item)
        {
            if (owningBin == null || item == null) return;

            _iconService.TryFetchWebsiteFaviconAsync(item, (savedPngPath) =>
            {
                // The item and all views are touched only inside the dispatcher callback, so they
                // are changed on the window's own thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only update if there is still no custom icon set by user
                    if (string.IsNullOrWhiteSpace(item.CustomIconPath) && File.Exists(savedPngPath))
                    {
                        item.CustomIconPath = savedPngPath;
                        item.CustomIconIndex = 0;
                        // The bin's revision counter is bumped along with the new icon path.
                        owningBin.IconRevision++;
                        _configService.Save(false);
                        // The taskbar and popup are refreshed for the owning bin, which may differ
                        // from _selectedBin by now.
                        _taskbarManager.RefreshBin(owningBin);
                        _popupWindow.RefreshIfShowing(owningBin);

                        RefreshFullUi();
                    }
                }));
            });
        }
    }
}
