/*
 * Event handlers and helpers on the main window that create, configure, reorder and delete bins,
 * build the live-folder banner card, and export shortcuts and backups. Most editors follow one
 * pattern: return when _selectedBin is null or the value is unchanged, write the new value onto
 * the bin, then call SaveAndSyncSelectedBin. That call gets true after changes to items, icon
 * mode, accent visuals or the live-folder source, and false for layout and header tweaks. Toggle
 * handlers also return early while _updatingUi is set. Bin creation and deletion save through
 * _configService directly, resync the jump list and call RefreshFullUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a tinted card in the bin's accent colour with three parts: a folder icon, two
        /// lines of text, and Open, Configure and Disconnect buttons. Nothing is read from disk
        /// while the card is built; only the Open click checks that the folder exists.
        /// </summary>
        private Border BuildLiveFolderBannerCard(BinGroup bin)
        {
            // In Recent mode the stored LiveFolderPath is ignored and the Windows Recent folder is
            // shown. Otherwise environment variables are expanded after trimming, so "
            // %USERPROFILE%\Downloads " becomes the full profile path; a null path becomes an
            // empty string.
            string expandedFolder = bin.LiveFolderRecentMode ? Environment.GetFolderPath(Environment.SpecialFolder.Recent) : Environment.ExpandEnvironmentVariables((bin.LiveFolderPath ?? string.Empty).Trim());
            string displayFolder = bin.LiveFolderRecentMode ? "Windows Recent Files" : GetFolderLeafLabel(expandedFolder);
            // Any sort value other than NewestFirst or TypeThenName falls through to the "Name
            // A–Z" label.
            string sortLabel = bin.LiveFolderSort == LiveFolderSortOrder.NewestFirst ? "Newest first" : (bin.LiveFolderSort == LiveFolderSortOrder.TypeThenName ? "Type & name" : "Name A–Z");
            // The filter part is only appended when a non-blank filter is set. Otherwise the
            // detail line ends right after the sort label in parentheses.
            string filterLabel = !string.IsNullOrWhiteSpace(bin.LiveFolderFilter) ? "  •  Filter: " + bin.LiveFolderFilter.Trim() : string.Empty;

            var border = new Border
            {
                Background = FluentTheme.GetTintedPillBgBrush(bin.AccentColorHex, 24),
                BorderBrush = FluentTheme.GetEffectiveAccentBrush(bin.AccentColorHex),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            // The icon and button columns size to their content, and the middle star column takes
            // the remaining width. This leaves room for the long path line to be cut with an
            // ellipsis instead of pushing the buttons out.
            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = FluentTheme.CreateFluentIcon("\uE8F4", 16, FluentTheme.GetEffectiveAccentBrush(bin.AccentColorHex));
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            Grid.SetColumn(icon, 0);
            rowGrid.Children.Add(icon);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = "Smart Live Folder: " + displayFolder,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary
            });
            // Math.Max only affects the label: a stored LiveFolderMaxItems of 0 reads "Up to 1
            // items" while the bin keeps 0.
            textStack.Children.Add(new TextBlock
            {
                Text = string.Format("{0}  •  Up to {1} items ({2}){3}", expandedFolder, Math.Max(1, bin.LiveFolderMaxItems), sortLabel, filterLabel),
                FontSize = 11.5,
                Foreground = FluentTheme.TextMuted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 10, 0)
            });
            Grid.SetColumn(textStack, 1);
            rowGrid.Children.Add(textStack);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var open = FluentTheme.CreateButton("Open", padding: new Thickness(10, 4, 10, 4), iconGlyph: "\uE8A7");
            open.Margin = new Thickness(0, 0, 6, 0);
            // Explorer is only launched when the expanded folder still exists. Any exception from
            // Process.Start is swallowed, so the click never surfaces an error.
            open.Click += delegate {
                try
                {
                    if (Directory.Exists(expandedFolder))
                        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + expandedFolder + "\"", UseShellExecute = true });
                }
                catch { }
            };
            actions.Children.Add(open);

            var edit = FluentTheme.CreateIconButton("\uE713", "Configure Smart Live Folder", false, 28, 11.5);
            // Configuring reuses the flyout options panel rather than opening a separate dialog.
            edit.Click += delegate { SetFlyoutOptionsOpen(true); };
            actions.Children.Add(edit);

            var remove = FluentTheme.CreateIconButton("\uE711", "Disconnect live folder", false, 28, 10.5);
            // Disconnecting clears both the path and Recent mode so neither source stays active,
            // then saves with a visual rebuild.
            remove.Click += delegate {
                bin.LiveFolderPath = string.Empty;
                bin.LiveFolderRecentMode = false;
                SaveAndSyncSelectedBin(true);
            };
            actions.Children.Add(remove);

            Grid.SetColumn(actions, 2);
            rowGrid.Children.Add(actions);

            border.Child = rowGrid;
            return border;
        }

        /// <summary>
        /// Opens a menu below the anchor with four choices: an empty bin, three preset live-folder
        /// bins (Downloads, Desktop, Documents), and a custom folder picker. The empty choice calls
        /// CreateNewBin_Click with null arguments, which is fine because that handler never reads
        /// them.
        /// </summary>
        private void OpenNewBinPresetMenu(FrameworkElement anchor)
        {
            var popup = FluentTheme.CreateDarkContextMenu();
            popup.PlacementTarget = anchor;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            popup.Items.Add(FluentTheme.CreateMenuItem("Empty Bin", delegate { CreateNewBin_Click(null, null); }, iconGlyph: "\uE710"));
            popup.Items.Add(FluentTheme.CreateMenuSeparator());

            // Downloads is found by joining the user profile with "Downloads", since
            // Environment.SpecialFolder has no Downloads entry.
            popup.Items.Add(FluentTheme.CreateMenuItem("Downloads Smart Bin (Live)", delegate { CreateSmartFolderBin("Downloads", GetDownloadsFolderPath(), "#06B6D4", LiveFolderSortOrder.NewestFirst); }, iconGlyph: "\uE896"));
            popup.Items.Add(FluentTheme.CreateMenuItem("Desktop Smart Bin (Live)", delegate { CreateSmartFolderBin("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "#3B82F6", LiveFolderSortOrder.NewestFirst); }, iconGlyph: "\uE8FC"));
            popup.Items.Add(FluentTheme.CreateMenuItem("Documents Smart Bin (Live)", delegate { CreateSmartFolderBin("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "#8B5CF6", LiveFolderSortOrder.NewestFirst); }, iconGlyph: "\uE8A5"));
            // The Forms folder dialog is disposed by the using block. Cancelling or getting a
            // blank path creates nothing, and the new bin is named after the folder's last
            // segment.
            popup.Items.Add(FluentTheme.CreateMenuItem("Custom Live Folder Bin...", delegate {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "Choose a folder to create a Smart Live Bin";
                    fbd.ShowNewFolderButton = false;
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                    {
                        CreateSmartFolderBin(GetFolderLeafLabel(fbd.SelectedPath), fbd.SelectedPath, "#10B981", LiveFolderSortOrder.NewestFirst);
                    }
                }
            }, iconGlyph: "\uE8F4"));

            popup.IsOpen = true;
        }

        /// <summary>
        /// Creates a live-folder bin and makes it the selection. It does nothing when the path is
        /// blank or no configuration is loaded. The Id is the first 10 of the 32 hex digits of a
        /// hyphen-free GUID. Fixed defaults are 4 columns, 12 live items and a mosaic with a
        /// backplate; the bin starts off the taskbar and copies the global hide-running-apps
        /// setting.
        /// </summary>
        private void CreateSmartFolderBin(string name, string folderPath, string accentHex, LiveFolderSortOrder sortOrder)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || _configService.Current == null) return;

            var newBin = new BinGroup
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                Name = string.IsNullOrWhiteSpace(name) ? "Smart Bin" : name,
                IconMode = BinIconMode.GridMosaic,
                ShowMosaicBackplate = true,
                AccentColorHex = accentHex ?? string.Empty,
                Columns = 4,
                LiveFolderPath = folderPath,
                LiveFolderMaxItems = 12,
                LiveFolderSort = sortOrder,
                IsEnabledOnTaskbar = false,
                HideRunningAppsOnTaskbar = _configService.Current?.HideRunningAppsOnTaskbar ?? false
            };

            // The new bin is selected and the Bin pane activated before RefreshFullUi, so the
            // rebuilt window opens on it; the jump list is synced after the save.
            _configService.Current.Bins.Add(newBin);
            _activePane = WorkspacePane.Bin;
            _selectedBin = newBin;

            _configService.Save();
            JumpListService.SyncManagerJumpList(_configService, _iconService);
            RefreshFullUi();
        }

        /// <summary>
        /// Accent values are trimmed and a null becomes an empty string. The comparison ignores
        /// case, so switching "#06b6d4" to "#06B6D4" changes nothing and saves nothing. A visual
        /// rebuild is only requested when the backplate or badge monogram actually shows the
        /// accent; running windows are resynced either way.
        /// </summary>
        private void SetBinAccentColor(string hex)
        {
            if (_selectedBin == null) return;
            string normalized = (hex ?? string.Empty).Trim();
            if (string.Equals(_selectedBin.AccentColorHex ?? string.Empty, normalized, StringComparison.OrdinalIgnoreCase)) return;

            _selectedBin.AccentColorHex = normalized;
            bool rebuildVisual = _selectedBin.ShowMosaicBackplate || _selectedBin.IconMode == BinIconMode.BadgeMonogram;
            SaveAndSyncSelectedBin(rebuildVisual);
            _runningAppsManager?.SyncRunningWindows();
        }

        /// <summary>
        /// Writes and saves only when the layout actually changes.
        /// </summary>
        private void SetSectionLayout(BinSectionLayout layout)
        {
            if (_selectedBin == null || _selectedBin.SectionLayout == layout) return;
            _selectedBin.SectionLayout = layout;
            SaveAndSyncSelectedBin(false);
        }

        private void FloatOpenAppsToggle_Changed(object sender, RoutedEventArgs e)
        {
            // The bin is only touched when the toggle's state differs from the stored flag; an
            // indeterminate toggle counts as unchecked.
            if (_updatingUi || _selectedBin == null || _floatOpenAppsToggle == null) return;
            bool enabled = _floatOpenAppsToggle.IsChecked == true;
            if (_selectedBin.FloatOpenAppsFirst == enabled) return;
            
            _selectedBin.FloatOpenAppsFirst = enabled;
            SaveAndSyncSelectedBin(false);
        }

        /// <summary>
        /// Offers the same three preset folders as the new-bin menu plus a picker, each applied to
        /// the selected bin. The handler needs a FrameworkElement sender as the menu anchor and
        /// returns without one.
        /// </summary>
        private void LiveFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null || !(sender is FrameworkElement anchor)) return;

            var popup = FluentTheme.CreateDarkContextMenu();
            popup.PlacementTarget = anchor;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            popup.Items.Add(FluentTheme.CreateMenuItem("Downloads", delegate { ApplyLiveFolderSmartConfig(GetDownloadsFolderPath()); }, iconGlyph: "\uE896"));
            popup.Items.Add(FluentTheme.CreateMenuItem("Desktop", delegate { ApplyLiveFolderSmartConfig(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }, iconGlyph: "\uE8FC"));
            popup.Items.Add(FluentTheme.CreateMenuItem("Documents", delegate { ApplyLiveFolderSmartConfig(Environment.GetFolderPath(Environment.SpecialFolder.Personal)); }, iconGlyph: "\uE8A5"));
            popup.Items.Add(FluentTheme.CreateMenuSeparator());
            popup.Items.Add(FluentTheme.CreateMenuItem("Choose folder...", delegate {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "Choose a folder whose files & subfolders should appear live inside this Bin";
                    fbd.ShowNewFolderButton = false;
                    // The picker starts at the current live folder only when that folder still
                    // exists.
                    if (!string.IsNullOrWhiteSpace(_selectedBin.LiveFolderPath) && Directory.Exists(_selectedBin.LiveFolderPath))
                        fbd.SelectedPath = _selectedBin.LiveFolderPath;

                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                        ApplyLiveFolderSmartConfig(fbd.SelectedPath);
                }
            }, iconGlyph: "\uE8B7"));

            popup.IsOpen = true;
        }

        /// <summary>
        /// A sort change passes true because the set of shown files can change, not just a layout
        /// value.
        /// </summary>
        private void SetLiveFolderSort(LiveFolderSortOrder sort)
        {
            if (_selectedBin == null || _selectedBin.LiveFolderSort == sort) return;
            _selectedBin.LiveFolderSort = sort;
            SaveAndSyncSelectedBin(true);
        }

        /// <summary>
        /// Keeps the live item count within 4 to 48. A missing or zero value is treated as 12.
        /// Examples: stored 0 with delta +4 stores 16; stored 48 with +4 stays 48 and returns
        /// without saving; stored 60 with -4 clamps to 48 and then stores 44.
        /// </summary>
        private void AdjustLiveMaxItems(int delta)
        {
            if (_selectedBin == null) return;
            int current = Math.Max(4, Math.Min(48, _selectedBin.LiveFolderMaxItems > 0 ? _selectedBin.LiveFolderMaxItems : 12));
            int next = Math.Max(4, Math.Min(48, current + delta));
            if (next == _selectedBin.LiveFolderMaxItems) return;
            _selectedBin.LiveFolderMaxItems = next;
            SaveAndSyncSelectedBin(false);
        }

        /// <summary>
        /// Trailing separators are trimmed first so "C:\Users\A\Downloads\" yields "Downloads".
        /// When Path.GetFileName returns nothing, the trimmed path itself is used, and a blank
        /// input gives "Folder".
        /// </summary>
        private static string GetFolderLeafLabel(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "Folder";
            string trimmed = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string leaf = Path.GetFileName(trimmed);
            return string.IsNullOrWhiteSpace(leaf) ? trimmed : leaf;
        }

        private static string GetDownloadsFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Names the bin from the current count plus one, so with three bins the new one is "Bin
        /// 4". Focus and select-all happen after RefreshFullUi, so the name box already holds the
        /// new name and typing replaces it at once.
        /// </summary>
        private void CreateNewBin_Click(object sender, RoutedEventArgs e)
        {
            int nextIndex = (_configService.Current?.Bins?.Count ?? 0) + 1;
            var newBin = new BinGroup
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                Name = $"Bin {nextIndex}",
                IconMode = BinIconMode.GridMosaic,
                Columns = 4,
                IsEnabledOnTaskbar = false,
                HideRunningAppsOnTaskbar = _configService.Current?.HideRunningAppsOnTaskbar ?? false
            };
            _configService.Current.Bins.Add(newBin);
            _activePane = WorkspacePane.Bin;
            _selectedBin = newBin;

            _configService.Save();
            JumpListService.SyncManagerJumpList(_configService, _iconService);
            RefreshFullUi();
            _binNameBox.Focus();
            _binNameBox.SelectAll();
        }

        /// <summary>
        /// Needs confirmation first; the dialog states that nothing on disk is removed.
        /// </summary>
        private void DeleteSelectedBin_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            if (!ContentDialogWindow.ShowConfirm(
                    this,
                    "Delete \"" + _selectedBin.Name + "\"?",
                    "This removes the Bin from Bins. Your apps, folders, and shortcuts on disk will not be affected.",
                    "Delete",
                    "Cancel",
                    true))
            {
                return;
            }

            var bin = _selectedBin;
            // The bin is disabled and passed to RefreshBin before it leaves the list, so the
            // taskbar manager handles it while it is still a configured bin. Selection then falls
            // to the first remaining bin, or null when none are left.
            bin.IsEnabledOnTaskbar = false;
            _taskbarManager.RefreshBin(bin);
            _configService.Current!.Bins.Remove(bin);
            _selectedBin = _configService.Current.Bins.FirstOrDefault();
            _configService.Save();
            JumpListService.SyncManagerJumpList(_configService, _iconService);
            _runningAppsManager?.SyncRunningWindows();
            RefreshFullUi();
        }

        /// <summary>
        /// Names are trimmed. A blank or whitespace-only name is ignored and the bin keeps its old
        /// name. This path saves and refreshes the taskbar and sidebar directly instead of calling
        /// SaveAndSyncSelectedBin.
        /// </summary>
        private void BinNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingUi || _selectedBin == null)
            {
                return;
            }

            var newName = (_binNameBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(newName) && newName != _selectedBin.Name)
            {
                _selectedBin.Name = newName;
                _flyoutDrawerSubtitle.Text = newName;
                _configService.Save();
                _taskbarManager.RefreshBin(_selectedBin);
                RebuildSidebar();
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the picker opens in two cases: choosing CustomIcon
        /// when no icon path is set, or choosing CustomIcon again while already in that mode.
        /// Cancelling with no path leaves the mode as it was; cancelling with an existing path
        /// keeps that icon and still applies CustomIcon.
        /// </summary>
        private void SetIconMode(BinIconMode mode)
        {
            if (_selectedBin == null)
            {
                return;
            }

            if (mode == BinIconMode.CustomIcon &&
                string.IsNullOrWhiteSpace(_selectedBin.CustomIconPath) ||
                (mode == BinIconMode.CustomIcon && _selectedBin!.IconMode == BinIconMode.CustomIcon))
            {
                var picker = new IconPickerWindow(_iconService, _selectedBin.CustomIconPath, _selectedBin.CustomIconIndex, false, "Choose Taskbar Icon", "No Icon", "\uE711")
                {
                    Owner = this
                };
                if (picker.ShowDialog() == true)
                {
                    _selectedBin.CustomIconPath = picker.SelectedIconPath;
                    _selectedBin.CustomIconIndex = picker.SelectedIconIndex;
                }
                else if (string.IsNullOrWhiteSpace(_selectedBin.CustomIconPath))
                {
                    return;
                }
            }

            _selectedBin.IconMode = mode;
            SaveAndSyncSelectedBin(true);
        }

        /// <summary>
        /// Unlike SetIconMode, the mode switches to CustomIcon only when the picker is confirmed;
        /// cancelling changes nothing.
        /// </summary>
        private void ChooseCustomIcon_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            var picker = new IconPickerWindow(_iconService, _selectedBin.CustomIconPath, _selectedBin.CustomIconIndex, false, "Choose Taskbar Icon", "No Icon", "\uE711")
            {
                Owner = this
            };

            if (picker.ShowDialog() == true)
            {
                _selectedBin.CustomIconPath = picker.SelectedIconPath;
                _selectedBin.CustomIconIndex = picker.SelectedIconIndex;
                _selectedBin.IconMode = BinIconMode.CustomIcon;
                SaveAndSyncSelectedBin(true);
            }
        }

        /// <summary>
        /// Sets only the flyout header icon, so IconMode is left alone and no visual rebuild is
        /// requested.
        /// </summary>
        private void ChooseFlyoutIcon_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            var picker = new IconPickerWindow(_iconService, _selectedBin.FlyoutIconPath, _selectedBin.FlyoutIconIndex, !string.IsNullOrWhiteSpace(_selectedBin.FlyoutIconPath), "Choose Bin Flyout Icon", "No Icon", "\uE711")
            {
                Owner = this
            };
                
            if (picker.ShowDialog() == true)
            {
                _selectedBin.FlyoutIconPath = picker.SelectedIconPath;
                _selectedBin.FlyoutIconIndex = picker.SelectedIconIndex;
                SaveAndSyncSelectedBin(false);
            }
        }

        /// <summary>
        /// Columns stay within 1 to 10; at 10 a +1 gives 10 again and nothing is saved.
        /// </summary>
        private void AdjustColumns(int delta)
        {
            if (_selectedBin == null)
            {
                return;
            }

            int nextValue = Math.Max(1, Math.Min(10, _selectedBin.Columns + delta));
            if (nextValue != _selectedBin.Columns)
            {
                _selectedBin.Columns = nextValue;
                SaveAndSyncSelectedBin(false);
            }
        }

        /// <summary>
        /// MaxRows is clamped to 0 through 12 and only saved when the value moves.
        /// </summary>
        private void AdjustMaxRows(int delta)
        {
            if (_selectedBin == null)
            {
                return;
            }

            int nextValue = Math.Max(0, Math.Min(12, _selectedBin.MaxRows + delta));
            if (nextValue != _selectedBin.MaxRows)
            {
                _selectedBin.MaxRows = nextValue;
                SaveAndSyncSelectedBin(false);
            }
        }

        private void SetDensity(BinFlyoutDensity density)
        {
            if (_selectedBin == null || _selectedBin.Density == density)
            {
                return;
            }

            _selectedBin.Density = density;
            SaveAndSyncSelectedBin(false);
        }

        /// <summary>
        /// Item padding is clamped to 0 through 20, saved only on change.
        /// </summary>
        private void AdjustItemPadding(int delta)
        {
            if (_selectedBin == null)
            {
                return;
            }

            int nextValue = Math.Max(0, Math.Min(20, _selectedBin.ItemPadding + delta));
            if (nextValue != _selectedBin.ItemPadding)
            {
                _selectedBin.ItemPadding = nextValue;
                SaveAndSyncSelectedBin(false);
            }
        }

        /// <summary>
        /// Shared by all header toggles, so every flag is re-read whatever control fired. The
        /// launch-all toggle is null-checked and its flag is left as stored when that control does
        /// not exist.
        /// </summary>
        private void FlyoutHeaderVisibility_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingUi || _selectedBin == null)
            {
                return;
            }

            _selectedBin.ShowFlyoutTitle = _showTitleToggle.IsChecked == true;
            if (_showLaunchAllToggle != null)
                _selectedBin.ShowFlyoutLaunchAllButton = _showLaunchAllToggle.IsChecked == true;
            _selectedBin.ShowFlyoutAddButton = _showAddToggle.IsChecked == true;
            _selectedBin.ShowFlyoutEditButton = _showEditToggle.IsChecked == true;
            SaveAndSyncSelectedBin(false);
        }

        /// <summary>
        /// Sets the flag on this bin, then updates the global default only when all bins agree.
        /// Example: with three bins all checked the global flag becomes true; if one differs the
        /// global value is left as it was. It saves directly and passes the new state to the
        /// running-window sync.
        /// </summary>
        private void HideRunningAppsBin_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingUi || _selectedBin == null)
            {
                return;
            }

            var isChecked = _hideRunningAppsBinToggle.IsChecked == true;
            _selectedBin.HideRunningAppsOnTaskbar = isChecked;

            var allBins = _configService.Current?.Bins;
            if (_configService.Current != null && allBins != null && allBins.Count > 0)
            {
                if (allBins.All(b => b.HideRunningAppsOnTaskbar))
                {
                    _configService.Current.HideRunningAppsOnTaskbar = true;
                }
                else if (allBins.All(b => !b.HideRunningAppsOnTaskbar))
                {
                    _configService.Current.HideRunningAppsOnTaskbar = false;
                }
            }

            _configService.Save();
            _runningAppsManager?.SyncRunningWindows(isChecked);
            RefreshFullUi();
        }

        private void MosaicBackplate_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingUi || _selectedBin == null || _mosaicBackplateToggle == null)
            {
                return;
            }

            // The backplate changes the icon image, hence the rebuild flag.
            _selectedBin.ShowMosaicBackplate = _mosaicBackplateToggle.IsChecked == true;
            SaveAndSyncSelectedBin(true);
        }

        /// <summary>
        /// Moves one item to the end of another bin. Nothing happens for a null or identical bin or
        /// an out-of-range index. A target with a null item list gets a new list. Both IconRevision
        /// counters are bumped, and both taskbar entries and any open popup showing either bin are
        /// refreshed.
        /// </summary>
        private void MoveItemToAnotherBin(BinGroup sourceBin, int itemIndex, BinGroup targetBin)
        {
            if (sourceBin == null || targetBin == null || ReferenceEquals(sourceBin, targetBin))
                return;
            if (sourceBin.Items == null || itemIndex < 0 || itemIndex >= sourceBin.Items.Count)
                return;

            var movedItem = sourceBin.Items[itemIndex];
            sourceBin.Items.RemoveAt(itemIndex);
            if (targetBin.Items == null)
                targetBin.Items = new List<BinItem>();
            targetBin.Items.Add(movedItem);

            sourceBin.IconRevision++;
            targetBin.IconRevision++;
            _configService.Save();
            _taskbarManager.RefreshBin(sourceBin);
            _taskbarManager.RefreshBin(targetBin);
            _runningAppsManager?.SyncRunningWindows();
            _popupWindow.RefreshIfShowing(sourceBin);
            _popupWindow.RefreshIfShowing(targetBin);
            RefreshFullUi();
        }

        /// <summary>
        /// Removes the item, then inserts it at toIndex in the shortened list. So [A,B,C] moving 0
        /// to 2 gives [B,C,A]. Both indexes must be below the current count.
        /// </summary>
        private void MoveSelectedBinItem(int fromIndex, int toIndex)
        {
            if (_selectedBin == null ||
                fromIndex < 0 ||
                toIndex < 0 ||
                fromIndex >= _selectedBin.Items.Count ||
                toIndex >= _selectedBin.Items.Count)
            {
                return;
            }

            var item = _selectedBin.Items[fromIndex];
            _selectedBin.Items.RemoveAt(fromIndex);
            _selectedBin.Items.Insert(toIndex, item);
            SaveAndSyncSelectedBin(true);
        }

        private void AddFromStartMenu_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            var picker = new StartMenuPickerWindow(_iconService)
            {
                Owner = this
            };

            if (picker.ShowDialog() == true && picker.SelectedApps.Count > 0)
            {
                foreach (var app in picker.SelectedApps)
                {
                    // An app is treated as packaged when either the picker flags it or its
                    // shortcut path passes BinItem.IsPackagedApp. The picker's display name then
                    // replaces whatever name the item factory chose.
                    BinItem newItem = app.IsPackagedApp || BinItem.IsPackagedApp(app.ShortcutPath) 
                        ? BinItem.FromPackagedApp(app.ShortcutPath, app.Name) 
                        : BinItem.FromPath(app.ShortcutPath);
                    newItem.Name = app.Name;
                    _selectedBin.Items.Add(newItem);
                }

                SaveAndSyncSelectedBin(true);
            }
        }

        private void AddAppOrShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            // DereferenceLinks is false, so selected .lnk files are returned as the shortcuts
            // themselves, not their targets.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Applications, Shortcuts, or Files",
                Multiselect = true,
                DereferenceLinks = false,
                Filter = "Applications & Shortcuts (*.exe;*.lnk;*.url;*.bat;*.cmd)|*.exe;*.lnk;*.url;*.bat;*.cmd|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
            {
                AddPathsToSelectedBin(dialog.FileNames);
            }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderDialog.Description = "Choose a folder to add to this Bin";
                folderDialog.ShowNewFolderButton = false;

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                {
                    AddPathsToSelectedBin(new[] { folderDialog.SelectedPath });
                }
            }
        }

        private void AddUrl_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            var dialog = new AddUrlDialogWindow(_iconService) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // The bin is captured before saving so the favicon fetch updates the bin that got
                // the item even if the selection changes meanwhile. The fetch only runs when the
                // dialog gave no custom icon.
                var targetBin = _selectedBin;
                var newItem = BinItem.FromUrl(dialog.NormalizedUrl, dialog.DisplayName, dialog.CustomIconPath, dialog.CustomIconIndex);
                targetBin.Items.Add(newItem);
                SaveAndSyncSelectedBin(true);

                if (string.IsNullOrWhiteSpace(newItem.CustomIconPath))
                {
                    FetchFaviconAndRefresh(targetBin, newItem);
                }
            }
        }

        /// <summary>
        /// Paths that are neither an existing file nor an existing folder are skipped silently. A
        /// single save happens at the end, and only if at least one item was added.
        /// </summary>
        private void AddPathsToSelectedBin(IEnumerable<string> paths)
        {
            if (_selectedBin == null || paths == null)
            {
                return;
            }

            bool addedItem = false;
            foreach (var path in paths)
            {
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    continue;
                }

                _selectedBin.Items.Add(BinItem.FromPath(path));
                addedItem = true;
            }

            if (addedItem)
            {
                SaveAndSyncSelectedBin(true);
            }
        }

        private void OpenPopupPreview()
        {
            if (_selectedBin == null)
            {
                return;
            }

            // The preview opens at the current mouse position instead of a taskbar anchor, hence
            // anchorBottom false.
            Win32Interop.GetCursorPos(out var cursorPos);
            _popupWindow.ShowForBin(_selectedBin, new System.Drawing.Point(cursorPos.X, cursorPos.Y), anchorBottom: false);
        }

        private void ExportShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null)
            {
                return;
            }

            try
            {
                // The bin's .ico file is written before the shortcut that points to it. Explorer
                // then opens with the new shortcut selected. Any exception from these steps is
                // shown in a message dialog instead of propagating.
                var iconPath = _iconService.EnsureBinIcoFile(_selectedBin);
                var shortcutPath = ShortcutService.CreateBinShortcut(_selectedBin, iconPath, _configService.ShortcutsFolder);
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + shortcutPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ContentDialogWindow.ShowMessage(this, "Export Shortcut", "Failed to create shortcut:\n" + ex.Message, "OK");
            }
        }

        private void SetAppTheme(BinThemeMode mode)
        {
            // Returns when no configuration is loaded or the theme is unchanged. The theme is
            // applied together with the current backdrop and opacity before saving.
            if (_configService.Current == null || _configService.Current.ThemeMode == mode)
            {
                return;
            }

            _configService.Current.ThemeMode = mode;
            FluentTheme.ApplyTheme(mode, _configService.Current.FlyoutBackdrop, _configService.Current.FlyoutOpacityPercent);
            _configService.Save();
            RefreshFullUi();
        }

        private void ExportBinsBackup_Click(object sender, RoutedEventArgs e)
        {
            // The default file name carries the current date in yyyy-MM-dd form. Either the .bins
            // or .zip filter can be chosen.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Bins Backup Archive",
                Filter = "Bins Backup Archive (*.bins)|*.bins|ZIP Archive (*.zip)|*.zip",
                DefaultExt = ".bins",
                FileName = $"Bins-Backup-{DateTime.Now:yyyy-MM-dd}.bins"
            };

            if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FileName))
            {
                // Success or failure comes back as a bool with the reason in the out parameter,
                // and each outcome shows its own dialog.
                if (BackupSyncService.ExportBackupArchive(_configService, dialog.FileName, out var error))
                {
                    ContentDialogWindow.ShowMessage(this, "Backup Exported", $"Saved your Bins configuration and custom icons to:\n{dialog.FileName}", "OK");
                }
                else
                {
                    ContentDialogWindow.ShowMessage(this, "Backup Failed", $"Could not create backup archive:\n{error}", "OK");
                }
            }
        }
    }
}
