/*
 * Builds the pop-up menus, the taskbar pin guide and the health-check banner for the main window's
 * bin editor, and handles the actions those menus start. Each menu is created fresh on every
 * click, anchored below the clicked element and opened at once. Its commands are closures that
 * capture the item, its index or a bin, and they act on the shared _selectedBin and _configService
 * state. Changes made directly in these methods are followed by SaveAndSyncSelectedBin, so the
 * edited bin is persisted and refreshed after each command. A single pin-guide dialog is tracked
 * in _activePinGuideDialog and reused while it stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the right-click menu for one tile. index must be the item's position in
        /// _selectedBin.Items when a command runs, because Move and Remove act by position rather
        /// than by the item reference. Which entries appear depends on how the item is classified,
        /// whether it has a custom icon or a changed name, and whether other bins exist.
        /// </summary>
        private void OpenItemContextMenu(FrameworkElement anchor, BinItem item, int index)
        {
            ContextMenu menu = FluentTheme.CreateDarkContextMenu();
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // A system command takes priority over the other kinds: the web and packaged tests run
            // only when the item is not a system command. Each test accepts either the stored Kind
            // or a match on the target path. When an item counts as both web and packaged, the web
            // branch below wins because it is tested first.
            bool isSys = item.Kind == BinItemKind.SystemCommand || BinItem.IsSystemCommand(item.TargetPath);
            bool isWeb = !isSys && (item.Kind == BinItemKind.WebUrl || BinItem.IsWebUrl(item.TargetPath));
            bool isPackaged = !isSys && (item.Kind == BinItemKind.PackagedApp || BinItem.IsPackagedApp(item.TargetPath));
            // A null path becomes an empty string and environment variables are expanded, so a
            // target such as %USERPROFILE%\Docs is checked on disk as a real path.
            string expandedPath = Environment.ExpandEnvironmentVariables((item.TargetPath ?? string.Empty).Trim());
            // An item counts as a folder when its Kind says so, even if the path is gone, or when
            // the expanded path exists as a directory.
            bool isFolder = !isSys && (item.Kind == BinItemKind.Folder || (!string.IsNullOrEmpty(expandedPath) && Directory.Exists(expandedPath)));

            if (isSys)
            {
                // Only the "recyclebin" key gets an extra entry, and the key is compared without
                // regard to case. This is the same key that the System & Utility submenu passes
                // when it adds a Recycle Bin tile.
                string sysAction = BinItem.GetSystemActionKey(item.TargetPath);
                menu.Items.Add(FluentTheme.CreateMenuItem("Execute", () =>
                {
                    LauncherService.LaunchItem(item);
                }, false, "\uE768"));

                if (string.Equals(sysAction, "recyclebin", StringComparison.OrdinalIgnoreCase))
                {
                    menu.Items.Add(FluentTheme.CreateMenuItem("Empty Recycle Bin", () =>
                    {
                        // Passes this window's handle to the interop call and then saves and syncs
                        // the selected bin.
                        WinBins.Interop.Win32Interop.EmptyRecycleBin(new System.Windows.Interop.WindowInteropHelper(this).Handle, false);
                        SaveAndSyncSelectedBin();
                    }, false, "\uE74D"));
                }
            }
            else if (isWeb)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Open in browser", () => LauncherService.LaunchItem(item), false, "\uE774"));
                menu.Items.Add(FluentTheme.CreateMenuItem("Edit URL...", () => EditUrlItem(item), false, "\uE71B"));
                menu.Items.Add(FluentTheme.CreateMenuItem("Copy URL", () =>
                {
                    // Clipboard errors are swallowed, so a failed copy does nothing instead of
                    // raising out of the menu handler.
                    try { Clipboard.SetText(item.TargetPath ?? string.Empty); }
                    catch { }
                }, false, "\uE8C8"));
            }
            else
            {
                // Directory.Exists is checked again because isFolder can be true from Kind alone
                // while the folder is missing. Peek is offered only for a folder that is really
                // there.
                if (isFolder && Directory.Exists(expandedPath))
                {
                    var peekSub = new MenuItem
                    {
                        Header = "Peek folder",
                        Style = FluentTheme.CreateWin11MenuItemStyle(),
                        Icon = new TextBlock { Text = "\uE8B7", FontFamily = FluentTheme.IconFont, FontSize = 13.5, Foreground = FluentTheme.TextSecondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    };
                    // The placeholder child makes WPF treat this entry as a submenu and raise
                    // SubmenuOpened. The real listing is loaded on the first open, and the
                    // populated flag keeps later opens from loading it again.
                    peekSub.Items.Add(new MenuItem { Header = "Loading..." });
                    bool populated = false;
                    peekSub.SubmenuOpened += (_, __) =>
                    {
                        if (!populated)
                        {
                            populated = true;
                            BinPopupWindow.PopulateFolderPeekMenu(peekSub, expandedPath, _iconService, null, 0);
                        }
                    };
                    menu.Items.Add(peekSub);
                }

                menu.Items.Add(FluentTheme.CreateMenuItem("Open", () => LauncherService.LaunchItem(item), false, "\uE8A7"));

                // Run as administrator is hidden for folders and packaged apps, and Open file
                // location is hidden only for packaged apps. The system and web branches show
                // neither entry.
                if (!isFolder && !isPackaged)
                {
                    menu.Items.Add(FluentTheme.CreateMenuItem("Run as administrator", () => LauncherService.LaunchItem(item, true), false, "\uE7EF"));
                }
                if (!isPackaged)
                {
                    menu.Items.Add(FluentTheme.CreateMenuItem("Open file location", () => LauncherService.OpenItemLocation(item), false, "\uE8B7"));
                }
            }

            menu.Items.Add(FluentTheme.CreateMenuSeparator());
            // Rename, Change icon and Properties appear for every kind of item.
            menu.Items.Add(FluentTheme.CreateMenuItem("Rename", () => BeginInlineItemRename(item), false, "\uE70F"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Change icon...", () => ChooseItemIcon(item), false, "\uEB9F"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Properties...", () => OpenItemProperties(item), false, "\uE713"));

            // Category / Tab submenu
            if (_selectedBin != null)
            {
                var catSub = new MenuItem
                {
                    Header = "Category / Tab",
                    Style = FluentTheme.CreateWin11MenuItemStyle(),
                    Icon = FluentTheme.CreateFluentIcon("\uE8EC", 13.5, FluentTheme.TextSecondary)
                };

                // A null, empty or whitespace section counts as General. The check mark is written
                // into the header text instead of being set with IsChecked.
                bool isGeneral = string.IsNullOrWhiteSpace(item.Section);
                catSub.Items.Add(FluentTheme.CreateMenuItem(isGeneral ? "✓ General (Default)" : "General (Default)", () =>
                {
                    item.Section = string.Empty;
                    SaveAndSyncSelectedBin(false);
                }, false, null));

                // Category names are collected from the bin's items, trimmed, deduplicated without
                // regard to case (keeping the first spelling found) and sorted by current culture.
                // For example, sections "Work", " work " and "Games" give the list "Games",
                // "Work".
                var existingSections = (_selectedBin.Items ?? new List<BinItem>())
                    .Where(it => it != null && !string.IsNullOrWhiteSpace(it.Section))
                    .Select(it => it.Section.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                foreach (string catName in existingSections)
                {
                    string capturedCat = catName;
                    // The item's section is trimmed before the comparison, so an item stored as "
                    // Work " still shows the check mark on "Work".
                    bool checkCat = string.Equals((item.Section ?? string.Empty).Trim(), capturedCat, StringComparison.OrdinalIgnoreCase);
                    catSub.Items.Add(FluentTheme.CreateMenuItem((checkCat ? "✓ " : "") + capturedCat, () =>
                    {
                        // Choosing an entry stores the listed spelling. An item whose section is
                        // "work" moves to "Work" if that spelling was the one collected first.
                        item.Section = capturedCat;
                        SaveAndSyncSelectedBin(false);
                    }, false, null));
                }

                catSub.Items.Add(FluentTheme.CreateMenuSeparator());
                // No name can be typed into this menu, so new categories are created through the
                // properties dialog.
                catSub.Items.Add(FluentTheme.CreateMenuItem("New / edit category...", () => OpenItemProperties(item), false, "\uE710"));
                menu.Items.Add(catSub);
            }

            // The bins listed are all configured bins except the selected one, compared by
            // reference. With no selected bin the filter returns an empty list, and when the
            // config or its bin list is null the result is null. In both cases the Move submenu is
            // left out.
            var otherBins = _configService.Current?.Bins?.Where(b => _selectedBin != null && !ReferenceEquals(b, _selectedBin)).ToList();
            if (otherBins != null && otherBins.Count > 0)
            {
                var moveSub = new MenuItem
                {
                    Header = "Move to Bin",
                    Style = FluentTheme.CreateWin11MenuItemStyle(),
                    Icon = new TextBlock { Text = "\uE8DE", FontFamily = FluentTheme.IconFont, FontSize = 13.5, Foreground = FluentTheme.TextSecondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                foreach (var destBin in otherBins)
                {
                    // Each entry captures its own destination bin for its click handler.
                    var capturedDest = destBin;
                    moveSub.Items.Add(FluentTheme.CreateMenuItem(capturedDest.Name, () =>
                    {
                        // The list is non-empty only when _selectedBin was non-null at build time,
                        // which is what the null-forgiving operator relies on.
                        MoveItemToAnotherBin(_selectedBin!, index, capturedDest);
                    }));
                }
                menu.Items.Add(moveSub);
            }

            // Only one of the icon entries is shown: Reset when a custom icon path is set,
            // otherwise Fetch for web items.
            if (!string.IsNullOrWhiteSpace(item.CustomIconPath))
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Reset default icon", () =>
                {
                    // Clearing the path and setting the index to 0 puts the item back on its
                    // default icon.
                    item.CustomIconPath = string.Empty;
                    item.CustomIconIndex = 0;
                    SaveAndSyncSelectedBin();
                }, false, "\uE777"));
            }
            else if (isWeb)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Fetch website icon", () => FetchFaviconAndRefresh(_selectedBin!, item), false, "\uE774"));
            }

            // Reset default name appears only when a name can be derived and the current name
            // differs from it exactly, including case. A tile named "notepad" whose derived name
            // is "Notepad" still gets the entry.
            string defaultName = BinItem.DeriveDisplayName(item.TargetPath);
            if (!string.IsNullOrWhiteSpace(defaultName) && !string.Equals(item.Name, defaultName, StringComparison.Ordinal))
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Reset default name", () =>
                {
                    item.Name = defaultName;
                    SaveAndSyncSelectedBin(false);
                }, false, "\uE777"));
            }

            menu.Items.Add(FluentTheme.CreateMenuItem("Remove", () =>
            {
                // Removes by the index captured when the menu was built, not by item reference.
                _selectedBin?.Items.RemoveAt(index);
                SaveAndSyncSelectedBin();
            }, true, "\uE74D"));

            // Setting IsOpen shows the menu right away below PlacementTarget.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Does nothing when no bin is selected or the bin is already enabled on the taskbar, so
        /// the guide appears only when the bin changes from disabled to enabled.
        /// </summary>
        private void AddToTaskbar_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null) return;
            if (_selectedBin.IsEnabledOnTaskbar) return;

            _selectedBin.IsEnabledOnTaskbar = true;
            SaveAndSyncSelectedBin(false);

            // forceShow is false, so the guide can still be suppressed by the user's preference or
            // because the bin is already pinned.
            ShowTaskbarPinGuide(_selectedBin, forceShow: false);
        }

        /// <summary>
        /// Shows the guide for pinning a bin, or reuses the open one. Unless forceShow is set, it
        /// returns early when the user has hidden the prompt or the bin is already pinned. Only one
        /// guide is kept open at a time.
        /// </summary>
        private void ShowTaskbarPinGuide(BinGroup bin, bool forceShow)
        {
            if (bin == null) return;

            if (!forceShow)
            {
                if (_configService.Current?.HidePinToTaskbarPrompt == true)
                {
                    return;
                }

                if (ShortcutService.IsBinPinnedOnTaskbar(bin))
                {
                    return;
                }
            }

            // If a guide is already loaded, it is switched to the requested bin and brought
            // forward instead of opening a second window.
            if (_activePinGuideDialog != null && _activePinGuideDialog.IsLoaded)
            {
                _activePinGuideDialog.UpdateForBin(bin);
                _activePinGuideDialog.Activate();
                return;
            }

            // Owner is set only while the main window is visible, because WPF rejects an owner
            // window that has not been shown. When there is no owner, the dialog is centered on
            // the screen instead.
            var dlg = new TaskbarPinGuideDialog(_configService, _iconService, _taskbarManager, bin)
            {
                Owner = this.IsVisible ? this : null,
                WindowStartupLocation = this.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };

            // Keeps the settings toggle in step with the dialog's "don't show again" choice. The
            // toggle shows the inverse of HidePinToTaskbarPrompt, and _updatingUi is raised around
            // the assignment and cleared in finally even if the assignment throws.
            dlg.SuppressionPreferenceChanged += () =>
            {
                if (_showPinGuideToggle != null && _configService.Current != null)
                {
                    _updatingUi = true;
                    try { _showPinGuideToggle.IsChecked = !_configService.Current.HidePinToTaskbarPrompt; } finally { _updatingUi = false; }
                }
            };

            dlg.Closed += (_, __) =>
            {
                // The field is cleared only if it still points to this dialog, so closing an older
                // dialog never clears a newer one.
                if (_activePinGuideDialog == dlg)
                {
                    _activePinGuideDialog = null;
                }
            };

            _activePinGuideDialog = dlg;
            // Show is modeless, so the main window stays usable while the guide is open.
            dlg.Show();
        }

        /// <summary>
        /// Builds the selected bin's "more" menu. It does nothing unless a bin is selected and the
        /// sender is a FrameworkElement that can anchor the menu.
        /// </summary>
        private void BinMoreMenu_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null || !(sender is FrameworkElement anchor)) return;

            ContextMenu menu = FluentTheme.CreateDarkContextMenu();
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // Counts the items flagged for Open All, leaving out system commands. For example,
            // three flagged apps plus a flagged Lock PC tile give "Open workspace (3 items)". The
            // entry and its separator appear only when the count is above zero.
            int openAllCount = (_selectedBin.Items ?? new List<BinItem>()).Count(it => it != null && it.IncludeInOpenAll && !BinItem.IsSystemCommand(it.TargetPath));

            if (openAllCount > 0)
            {
                // The bin is captured when the menu is built, so the workspace launch targets that
                // bin even if the selection changes before the click. The other entries read
                // _selectedBin when they are clicked.
                BinGroup targetBin = _selectedBin;
                menu.Items.Add(FluentTheme.CreateMenuItem($"Open workspace ({openAllCount} items)", () => LauncherService.LaunchBinWorkspaceAsync(targetBin, _runningAppsManager), false, "\uE8A7"));
                menu.Items.Add(FluentTheme.CreateMenuSeparator());
            }

            // There are three cases. A pinned bin only gets an explanatory message and no state
            // change. A bin that is enabled but not pinned gets the guide and a remove entry. Any
            // other bin gets Add, which enables it and then offers the guide.
            bool isPinned = ShortcutService.IsBinPinnedOnTaskbar(_selectedBin);

            if (isPinned)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Unpin from Taskbar...", () =>
                {
                    ContentDialogWindow.ShowMessage(this, "Pinned on Taskbar", $"To remove \"{_selectedBin.Name}\" from the taskbar, right-click its icon on your Windows 11 Taskbar and select \"Unpin from taskbar\".", "Got it");
                }, false, "\uE77A"));
            }
            else if (_selectedBin.IsEnabledOnTaskbar)
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("How to Pin & Lock Position...", () => ShowTaskbarPinGuide(_selectedBin, forceShow: true), false, "\uE718"));
                menu.Items.Add(FluentTheme.CreateMenuItem("Remove from Taskbar", () =>
                {
                    _selectedBin.IsEnabledOnTaskbar = false;
                    SaveAndSyncSelectedBin(false);
                }, false, "\uE77A"));
            }
            else
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Add to Taskbar", () =>
                {
                    _selectedBin.IsEnabledOnTaskbar = true;
                    SaveAndSyncSelectedBin(false);
                    ShowTaskbarPinGuide(_selectedBin, forceShow: false);
                }, false, "\uE718"));
            }

            // Reuses the existing click handlers and passes null for the sender and the event
            // arguments.
            menu.Items.Add(FluentTheme.CreateMenuItem("Set Flyout Icon...", () => ChooseFlyoutIcon_Click(null, null), false, "\uEB9F"));
            // Remove Flyout Icon appears only when an icon path is set, and it resets the index to
            // 0 along with the path.
            if (!string.IsNullOrWhiteSpace(_selectedBin.FlyoutIconPath))
            {
                menu.Items.Add(FluentTheme.CreateMenuItem("Remove Flyout Icon", () =>
                {
                    _selectedBin.FlyoutIconPath = string.Empty;
                    _selectedBin.FlyoutIconIndex = 0;
                    SaveAndSyncSelectedBin(false);
                }, false, "\uE711"));
            }

            menu.Items.Add(FluentTheme.CreateMenuItem("Export Shortcut (.lnk)", () => ExportShortcut_Click(null, null), false, "\uE8A7"));

            menu.Items.Add(FluentTheme.CreateMenuSeparator());
            menu.Items.Add(FluentTheme.CreateMenuItem("Delete Bin", () => DeleteSelectedBin_Click(null, null), true, "\uE74D"));

            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds the Add menu for the selected bin. Most entries hand off to the existing add
        /// handlers, and the two submenus are built again each time the menu opens.
        /// </summary>
        private void AddMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBin == null || !(sender is FrameworkElement anchor)) return;

            ContextMenu menu = FluentTheme.CreateDarkContextMenu();
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            menu.Items.Add(FluentTheme.CreateMenuItem("Installed / Store App...", () => AddFromStartMenu_Click(null, null), false, "\uE737"));
            menu.Items.Add(FluentTheme.CreateMenuItem("App or Shortcut...", () => AddAppOrShortcut_Click(null, null), false, "\uE7C3"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Folder...", () => AddFolder_Click(null, null), false, "\uE8B7"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Website / URL...", () => AddUrl_Click(null, null), false, "\uE774"));
            menu.Items.Add(FluentTheme.CreateMenuItem("Quick Text Snippet...", () => AddSnippet_Click(), false, "\uE8C8"));
            menu.Items.Add(BuildSubBinSubmenu());

            menu.Items.Add(FluentTheme.CreateMenuSeparator());
            menu.Items.Add(BuildSystemActionsSubmenu());

            menu.Items.Add(FluentTheme.CreateMenuItem("Smart Live Folder...", () => SetFlyoutOptionsOpen(true), false, "\uE8F4"));

            menu.IsOpen = true;
        }

        /// <summary>
        /// Lists every other bin as a target for a nested sub-bin tile. Here bins are compared by
        /// Id without regard to case, unlike the reference comparison in the Move menu, and null
        /// entries are skipped. With no other bins, one disabled placeholder entry is shown
        /// instead.
        /// </summary>
        private MenuItem BuildSubBinSubmenu()
        {
            var parent = new MenuItem
            {
                Header = "Nested Sub-Bin",
                Style = FluentTheme.CreateWin11MenuItemStyle(),
                Icon = FluentTheme.CreateFluentIcon("\uE8B7", 13.5, FluentTheme.TextSecondary)
            };
            var others = (_configService.Current?.Bins ?? new List<BinGroup>())
                .Where(b => b != null && !string.Equals(b.Id, _selectedBin?.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (others.Count == 0)
            {
                var empty = FluentTheme.CreateMenuItem("Create another Bin first", () => { }, false);
                empty.IsEnabled = false;
                parent.Items.Add(empty);
                return parent;
            }
            foreach (var bin in others)
            {
                var captured = bin;
                parent.Items.Add(FluentTheme.CreateMenuItem(captured.Name, () =>
                {
                    // The selection is checked again at click time because it may have been
                    // cleared after the menu was built.
                    if (_selectedBin == null) return;
                    // The tile stores the target bin's Id and its Name as they were when the menu
                    // was built.
                    _selectedBin.Items.Add(BinItem.FromSubBin(captured.Id, captured.Name));
                    SaveAndSyncSelectedBin();
                }, false, "\uF0E2"));
            }
            return parent;
        }

        /// <summary>
        /// Adds a text snippet in two dialog steps. The label must contain something other than
        /// whitespace, while the content only has to be non-empty, so whitespace-only content is
        /// accepted. Cancelling either step adds nothing.
        /// </summary>
        private void AddSnippet_Click()
        {
            if (_selectedBin == null) return;

            var nameDlg = new RenameDialogWindow("Add Quick Text Snippet", "Step 1 of 2: Enter a short tile label (e.g. Email Signature, Git Push):", "") { Owner = this };
            if (nameDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(nameDlg.ResultText))
                return;

            var contentDlg = new RenameDialogWindow("Snippet Content", $"Step 2 of 2: Enter text to copy when clicking \"{nameDlg.ResultText}\":", "") { Owner = this };
            if (contentDlg.ShowDialog() != true || string.IsNullOrEmpty(contentDlg.ResultText))
                return;

            _selectedBin.Items.Add(BinItem.FromSnippet(nameDlg.ResultText, contentDlg.ResultText));
            SaveAndSyncSelectedBin();
        }

        /// <summary>
        /// Builds the submenu of system tiles. Each entry passes an action key, a label and an icon
        /// glyph to AddSystemAction. The entries are grouped and divided by separators, and a
        /// free-form PowerShell entry comes last.
        /// </summary>
        private MenuItem BuildSystemActionsSubmenu()
        {
            var sysMenu = new MenuItem
            {
                Header = "System & Utility tile",
                Style = FluentTheme.CreateWin11MenuItemStyle(),
                Icon = FluentTheme.CreateFluentIcon("\uE770", 13.5, FluentTheme.TextSecondary)
            };

            // Core
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Recycle Bin (Live)", () => AddSystemAction("recyclebin", "Recycle Bin (Live)", "\uE74D"), false, "\uE74D"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Screen Snip", () => AddSystemAction("snip", "Screen Snip", "\uE7A6"), false, "\uE7A6"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Task Manager", () => AddSystemAction("taskmgr", "Task Manager", "\uE9D9"), false, "\uE9D9"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Windows Settings", () => AddSystemAction("settings", "Windows Settings", "\uE713"), false, "\uE713"));
            sysMenu.Items.Add(FluentTheme.CreateMenuSeparator());

            // Audio & Media Section
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Toggle Mute", () => AddSystemAction("mute", "Toggle Mute", "\uE74F"), false, "\uE74F"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Play / Pause Media", () => AddSystemAction("playpause", "Play / Pause Media", "\uE768"), false, "\uE768"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Next Track", () => AddSystemAction("nexttrack", "Next Track", "\uE893"), false, "\uE893"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Previous Track", () => AddSystemAction("prevtrack", "Previous Track", "\uE892"), false, "\uE892"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Audio Output Switcher", () => AddSystemAction("soundsettings", "Audio Output Switcher", "\uE767"), false, "\uE767"));

            // OS Toggles Section
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Toggle Dark / Light Mode", () => AddSystemAction("toggletheme", "Toggle Dark / Light Mode", "\uE793"), false, "\uE793"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Clear Clipboard", () => AddSystemAction("clearclipboard", "Clear Clipboard", "\uE77F"), false, "\uE77F"));
            sysMenu.Items.Add(FluentTheme.CreateMenuSeparator());

            // Power Section
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Lock PC", () => AddSystemAction("lock", "Lock PC", "\uE72E"), false, "\uE72E"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Sleep", () => AddSystemAction("sleep", "Sleep", "\uE708"), false, "\uE708"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Restart PC", () => AddSystemAction("restart", "Restart PC", "\uE777"), false, "\uE777"));
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("Shut Down", () => AddSystemAction("shutdown", "Shut Down", "\uE7E8"), false, "\uE7E8"));
            sysMenu.Items.Add(FluentTheme.CreateMenuSeparator());
            sysMenu.Items.Add(FluentTheme.CreateMenuItem("PowerShell Command...", () =>
            {
                var dlg = new PowerShellCommandWindow { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    // A cancelled dialog, or one that returns a blank command, adds nothing.
                    string cmdText = dlg.ResultCommand;
                    if (!string.IsNullOrWhiteSpace(cmdText) && _selectedBin != null)
                    {
                        // The label shows at most 24 characters of the command. A 30-character
                        // command is shown as its first 24 characters followed by "...", while the
                        // stored target is "ps:" plus the full command.
                        string display = "PowerShell: " + (cmdText.Length > 24 ? cmdText.Substring(0, 24) + "..." : cmdText);
                        _selectedBin.Items.Add(BinItem.FromSystemCommand("ps:" + cmdText, display));
                        SaveAndSyncSelectedBin();
                    }
                }
            }, false, "\uE756"));

            return sysMenu;
        }

        /// <summary>
        /// Builds a warning card that reports missing and duplicate items and offers buttons to
        /// remove them. The two Id sets are captured by the button handlers, so removal uses the
        /// Ids found when the card was built.
        /// </summary>
        private Border BuildHealthCheckBannerCard(HashSet<string> brokenIds, HashSet<string> duplicateIds)
        {
            var card = new Border
            {
                Background = FluentTheme.BrushFromHex("#1AE81123"),
                BorderBrush = FluentTheme.BrushFromHex("#55E81123"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var dock = new DockPanel();

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (duplicateIds.Count > 0)
            {
                // The label is pluralized: a count of 1 gives "Remove 1 duplicate" and a count of
                // 3 gives "Remove 3 duplicates".
                var removeDuplicatesBtn = FluentTheme.CreateButton($"Remove {duplicateIds.Count} duplicate{(duplicateIds.Count == 1 ? "" : "s")}", isPrimary: false, padding: new Thickness(9, 4, 9, 4));
                removeDuplicatesBtn.FontSize = 11.5;
                removeDuplicatesBtn.Margin = new Thickness(0, 0, 6, 0);
                removeDuplicatesBtn.Click += (_, __) =>
                {
                    if (_selectedBin?.Items == null) return;
                    // Removes every item whose Id is in the captured set. The null check covers a
                    // selection or list that disappeared after the card was built.
                    _selectedBin.Items.RemoveAll(it => it != null && duplicateIds.Contains(it.Id));
                    SaveAndSyncSelectedBin();
                };
                buttonsPanel.Children.Add(removeDuplicatesBtn);
            }

            if (brokenIds.Count > 0)
            {
                var removeMissingBtn = FluentTheme.CreateButton($"Remove {brokenIds.Count} missing", isPrimary: false, isDanger: true, padding: new Thickness(9, 4, 9, 4));
                removeMissingBtn.FontSize = 11.5;
                removeMissingBtn.Click += (_, __) =>
                {
                    if (_selectedBin?.Items == null) return;
                    _selectedBin.Items.RemoveAll(it => it != null && brokenIds.Contains(it.Id));
                    SaveAndSyncSelectedBin();
                };
                buttonsPanel.Children.Add(removeMissingBtn);
            }

            // The button panel is docked right and added first, so the summary added last fills
            // the remaining width of the DockPanel.
            DockPanel.SetDock(buttonsPanel, Dock.Right);
            dock.Children.Add(buttonsPanel);

            var summaryParts = new List<string>();
            // The parts are joined with "and". For example, 2 broken items and 1 duplicate give
            // "Detected 2 missing targets and 1 duplicate".
            if (brokenIds.Count > 0) summaryParts.Add($"{brokenIds.Count} missing target{(brokenIds.Count == 1 ? "" : "s")}");
            if (duplicateIds.Count > 0) summaryParts.Add($"{duplicateIds.Count} duplicate{(duplicateIds.Count == 1 ? "" : "s")}");

            var info = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var errorIcon = FluentTheme.CreateFluentIcon("\uE7BA", 14, FluentTheme.DangerBrush);
            errorIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            info.Children.Add(errorIcon);

            info.Children.Add(new TextBlock
            {
                Text = "Detected " + string.Join(" and ", summaryParts),
                FontSize = 12.5,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            });

            dock.Children.Add(info);

            card.Child = dock;
            return card;
        }

        /// <summary>
        /// Lets the user point a broken item at a new target. Items whose Kind is Folder get a
        /// folder browser, and all others get a file picker. Cancelling or choosing nothing leaves
        /// the item unchanged.
        /// </summary>
        private void RelocateBrokenItem(BinItem item)
        {
            if (item == null || _selectedBin == null) return;

            if (item.Kind == BinItemKind.Folder)
            {
                // The folder browser is disposed by the using declaration when the method ends,
                // and the folder branch leaves Kind unchanged.
                using var fbd = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = $"Relocate folder for \"{item.Name}\""
                };
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    item.TargetPath = fbd.SelectedPath;
                    SaveAndSyncSelectedBin();
                }
            }
            else
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = $"Relocate target for \"{item.Name}\"",
                    Filter = "All Files (*.*)|*.*|Applications (*.exe;*.lnk;*.bat;*.cmd)|*.exe;*.lnk;*.bat;*.cmd"
                };
                if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FileName))
                {
                    item.TargetPath = dlg.FileName;
                    // Kind is detected again from the new file, because the new target may be a
                    // different kind of file than the old one.
                    item.Kind = BinItem.DetectKind(dlg.FileName);
                    SaveAndSyncSelectedBin();
                }
            }
        }

        /// <summary>
        /// Opens the properties dialog for an item and passes in the bin's existing category names,
        /// trimmed and deduplicated without regard to case but not sorted. The bin is saved and
        /// synced only when the dialog returns true.
        /// </summary>
        private void OpenItemProperties(BinItem item)
        {
            if (item == null || _selectedBin == null) return;
            var existingSections = (_selectedBin.Items ?? new List<BinItem>())
                .Where(it => it != null && !string.IsNullOrWhiteSpace(it.Section))
                .Select(it => it.Section.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var dlg = new ItemPropertiesDialogWindow(item, existingSections) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                SaveAndSyncSelectedBin();
            }
        }
    }
}
