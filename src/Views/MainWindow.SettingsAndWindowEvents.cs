/*
 * Handles the main window's settings actions and its window lifecycle events. These cover
 * importing backup archives, choosing or resetting the sync folder, manual update checks, flyout
 * backdrop and tile size, bin profiles, restoring auto-backup snapshots, global toggles, and
 * dropping files or web links into the selected bin. Handlers that replace the whole configuration
 * either call SyncEverythingAfterConfigReload or repeat its reload steps, while edits to one bin
 * go through SaveAndSyncSelectedBin. All of them read and write _configService.Current and
 * _selectedBin. The _isClosed flag, set when the window closes, stops theme callbacks that were
 * queued earlier from touching the window.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Security.Principal;
using WinBins.Models;
using WinBins.Services;
using WinBins.Interop;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Graphics = System.Drawing.Graphics;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using DoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using Storyboard = System.Windows.Media.Animation.Storyboard;
using SWF = System.Windows.Forms;

namespace WinBins.Views
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Asks for an archive and then confirms the replacement before handing the file to
		/// BackupSyncService. Cancelling either dialog leaves the configuration untouched. A failed
		/// import shows the error text the service returned through its out parameter.
		/// </summary>
		private void ImportBinsBackup_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog
			{
				Title = "Import Bins Backup Archive",
				Filter = "Bins Backup Archive (*.bins;*.zip)|*.bins;*.zip|All Files (*.*)|*.*"
			};
			// ShowDialog returns a nullable bool, so a null result counts as cancel, the same as
			// false.
			if (!dialog.ShowDialog(this).GetValueOrDefault() || string.IsNullOrWhiteSpace(dialog.FileName))
			{
				return;
			}
			if (!ContentDialogWindow.ShowConfirm(this, "Restore Bins Backup?", "Importing this backup will replace your current Bins configuration with the Bins and settings from the archive.", "Import"))
			{
				return;
			}
			string error;
			bool imported = BackupSyncService.ImportBackupArchive(_configService, dialog.FileName, out error);
			if (imported)
			{
				// The import replaced the configuration, so the theme, selection, taskbar bins,
				// running windows and hotkeys are rebuilt before the success message appears.
				SyncEverythingAfterConfigReload();
				ContentDialogWindow.ShowMessage(this, "Backup Restored", "Your Bins, settings, and icons have been restored.");
			}
			else
			{
				ContentDialogWindow.ShowMessage(this, "Import Failed", "Could not import backup archive:\n" + error);
			}
		}

		private void ChooseSyncFolder_Click(object sender, RoutedEventArgs e)
		{
			// The using block disposes the Windows Forms dialog on every path, including the early
			// return after cancel.
			using (SWF.FolderBrowserDialog folderBrowserDialog = new SWF.FolderBrowserDialog())
			{
				folderBrowserDialog.Description = "Choose a cloud-synced folder (e.g. OneDrive\\Bins) to store and sync your Bins configuration & custom icons";
				folderBrowserDialog.ShowNewFolderButton = true;
				// The picker opens at the current app data folder.
				folderBrowserDialog.SelectedPath = _configService.AppDataFolder;
				if (folderBrowserDialog.ShowDialog() != SWF.DialogResult.OK || string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
				{
					return;
				}
				// When the service rejects the folder, nothing is reloaded and a permission hint
				// is shown instead.
				if (_configService.SetSyncFolder(folderBrowserDialog.SelectedPath, true))
				{
					SyncEverythingAfterConfigReload();
				}
				else
				{
					ContentDialogWindow.ShowMessage(this, "Sync Folder", "Could not use the selected folder. Please verify write permissions.");
				}
			}
		}

		private void ResetSyncFolder_Click(object sender, RoutedEventArgs e)
		{
			_configService.ResetSyncFolderToDefault();
			SyncEverythingAfterConfigReload();
		}

		/// <summary>
		/// Order matters: the theme is applied first so that RefreshFullUi, which runs last, draws
		/// with current brushes. The selection drops to the first bin, which is null when there is
		/// no config or no bins. The running-apps manager may be null and is then skipped.
		/// </summary>
		private void SyncEverythingAfterConfigReload()
		{
			if (_configService.Current != null)
			{
				FluentTheme.ApplyTheme(_configService.Current.ThemeMode, _configService.Current.FlyoutBackdrop, _configService.Current.FlyoutOpacityPercent);
			}
			_selectedBin = _configService.Current?.Bins?.FirstOrDefault();
			_taskbarManager.SyncAllBins();
			_runningAppsManager?.SyncRunningWindows();
			SyncAllHotkeys();
			RefreshFullUi();
		}

		private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
		{
			// The button is disabled during the network call so the check cannot be started twice,
			// and the finally block re-enables it even on an early return or an exception.
			Button updateButton = sender as Button;
			if (updateButton != null)
			{
				updateButton.IsEnabled = false;
			}
			try
			{
				UpdateCheckResult updateCheckResult = await BackupSyncService.CheckGitHubLatestReleaseAsync();
				if (!updateCheckResult.Success)
				{
					ContentDialogWindow.ShowMessage(this, "Update Check", "Could not reach GitHub to check for updates:\n" + updateCheckResult.ErrorMessage);
					return;
				}
				// Only successful checks reach here, so failed lookups are never recorded with the
				// update service.
				_updateCheckService?.RecordManualCheckResult(updateCheckResult);
				if (updateCheckResult.IsUpdateAvailable)
				{
					// The available update is stored before the modal prompt, so it stays recorded
					// even if the user picks Later.
					SetAvailableUpdate(updateCheckResult);
					if (ContentDialogWindow.ShowConfirm(this, "Update Available", $"A newer version of Bins (v{updateCheckResult.LatestVersion}) is available on GitHub!\nYou are currently running v{updateCheckResult.CurrentVersion}.", "View on GitHub", "Later"))
					{
						OpenExternalUrl(updateCheckResult.ReleaseUrl);
					}
				}
				else
				{
					ContentDialogWindow.ShowMessage(this, "Up to Date", $"You are running the latest version of Bins ({AppVersion.Display}).");
				}
			}
			finally
			{
				if (updateButton != null)
				{
					updateButton.IsEnabled = true;
				}
			}
		}
		/// <summary>
		/// Mirrors the backdrop into UseAcrylicFlyout: Solid gives false and every other style
		/// gives true. The theme is reapplied before the save and the redraw. Nothing happens while
		/// no configuration is loaded.
		/// </summary>
		private void SetFlyoutBackdrop(BinBackdropStyle backdrop)
		{
			if (_configService.Current != null)
			{
				_configService.Current.FlyoutBackdrop = backdrop;
				_configService.Current.UseAcrylicFlyout = backdrop != BinBackdropStyle.Solid;
				FluentTheme.ApplyTheme(_configService.Current.ThemeMode, backdrop, _configService.Current.FlyoutOpacityPercent);
				_configService.Save();
				RefreshFullUi();
			}
		}
		private void SetTileIconSize(int iconSize)
		{
			if (_configService.Current != null)
			{
				// The size is stored as given and the whole UI is redrawn so tiles pick it up.
				_configService.Current.TileIconSize = iconSize;
				_configService.Save();
				RefreshFullUi();
			}
		}
		/// <summary>
		/// Rebuilds every chip from scratch. A fixed All Bins chip comes first; it is active when
		/// ActiveProfileId is null, empty or whitespace, applies the "all" profile, and has no
		/// delete action. Then one chip follows for each non-null profile, active when its Id
		/// matches the active id, ignoring case.
		/// </summary>
		private void RebuildProfilesPanel()
		{
			if (_profilesWrapPanel == null || _configService.Current == null)
			{
				return;
			}
			_profilesWrapPanel.Children.Clear();
			string activeProfileId = _configService.Current.ActiveProfileId ?? string.Empty;
			_profilesWrapPanel.Children.Add(CreateProfileChip("All Bins", string.IsNullOrWhiteSpace(activeProfileId), delegate
			{
				_configService.ApplyProfile("all");
				_taskbarManager.SyncAllBins();
				_runningAppsManager?.SyncRunningWindows();
				RefreshFullUi();
			}, null));
			if (_configService.Current.Profiles == null)
			{
				return;
			}
			foreach (BinProfile item in _configService.Current.Profiles.ToList())
			{
				if (item == null)
				{
					continue;
				}
				// Each chip's select and delete delegates capture their own profile.
				BinProfile profile = item;
				bool isActive = string.Equals(activeProfileId, profile.Id, StringComparison.OrdinalIgnoreCase);
				_profilesWrapPanel.Children.Add(CreateProfileChip(profile.Name, isActive, delegate
				{
					_configService.ApplyProfile(profile.Id);
					_taskbarManager.SyncAllBins();
					_runningAppsManager?.SyncRunningWindows();
					RefreshFullUi();
				}, delegate
				{
					// Deleting the active profile clears ActiveProfileId, so All Bins shows as
					// active after the redraw. Deletion does not apply a profile or resync the
					// taskbar, so the bins' enabled states stay as they are.
					_configService.Current.Profiles.Remove(profile);
					if (string.Equals(_configService.Current.ActiveProfileId, profile.Id, StringComparison.OrdinalIgnoreCase))
					{
						_configService.Current.ActiveProfileId = string.Empty;
					}
					_configService.Save();
					RefreshFullUi();
				}));
			}
		}
		/// <summary>
		/// Active chips use the accent brush for both background and border. Right padding shrinks
		/// from 12 to 6 when a delete glyph follows the label.
		/// </summary>
		private Border CreateProfileChip(string label, bool isActive, Action onSelect, Action onDelete)
		{
			Border chip = new Border();
			chip.Background = isActive ? FluentTheme.AccentBrush : FluentTheme.InputBg;
			chip.BorderBrush = isActive ? FluentTheme.AccentBrush : FluentTheme.SurfaceStroke;
			chip.BorderThickness = new Thickness(1.0);
			chip.CornerRadius = new CornerRadius(14.0);
			chip.Padding = new Thickness(12.0, 4.0, onDelete != null ? 6 : 12, 4.0);
			chip.Margin = new Thickness(0.0, 0.0, 8.0, 6.0);
			chip.Cursor = Cursors.Hand;
			StackPanel content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				VerticalAlignment = VerticalAlignment.Center
			};
			content.Children.Add(new TextBlock
			{
				Text = label,
				FontSize = 12.0,
				FontWeight = (isActive ? FontWeights.SemiBold : FontWeights.Normal),
				Foreground = isActive ? FluentTheme.AccentInkBrush : FluentTheme.TextPrimary,
				VerticalAlignment = VerticalAlignment.Center
			});
			if (onDelete != null)
			{
				TextBlock deleteGlyph = new TextBlock();
				deleteGlyph.Text = "\uE711";
				deleteGlyph.FontFamily = FluentTheme.IconFont;
				deleteGlyph.FontSize = 9.0;
				deleteGlyph.Foreground = isActive ? FluentTheme.AccentInkBrush : FluentTheme.TextMuted;
				deleteGlyph.VerticalAlignment = VerticalAlignment.Center;
				deleteGlyph.Margin = new Thickness(8.0, 0.0, 2.0, 0.0);
				deleteGlyph.ToolTip = "Delete profile";
				deleteGlyph.MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs e)
				{
					// Marking the event handled stops it bubbling up to the chip's own
					// MouseLeftButtonUp handler, so a delete click does not also select the
					// profile.
					e.Handled = true;
					onDelete();
				};
				content.Children.Add(deleteGlyph);
			}
			chip.Child = content;
			chip.MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs __)
			{
				onSelect?.Invoke();
			};
			return chip;
		}
		/// <summary>
		/// The new profile records the ids of the bins whose IsEnabledOnTaskbar is true. A null
		/// Bins list counts as empty and null entries are skipped. The name is trimmed, names that
		/// are only whitespace are rejected, and the new profile becomes active at once.
		/// </summary>
		private void SaveCurrentAsProfile_Click(object sender, RoutedEventArgs e)
		{
			if (_configService.Current == null)
			{
				return;
			}
			RenameDialogWindow dialog = new RenameDialogWindow("Save Bin Profile", "Name this profile (saves which Bins are currently enabled on the taskbar):");
			dialog.Owner = this;
			if (!dialog.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dialog.ResultText))
			{
				return;
			}
			List<string> enabledBinIds = (from b in _configService.Current.Bins ?? new List<BinGroup>()
				where b != null && b.IsEnabledOnTaskbar
				select b.Id).ToList();
			BinProfile binProfile = new BinProfile
			{
				Name = dialog.ResultText.Trim(),
				EnabledBinIds = enabledBinIds
			};
			_configService.Current.Profiles.Add(binProfile);
			_configService.Current.ActiveProfileId = binProfile.Id;
			_configService.Save();
			RefreshFullUi();
		}
		/// <summary>
		/// With no snapshots, shows where they would be stored. Otherwise it builds a menu under
		/// the clicked element with one entry for each snapshot, and each entry asks for
		/// confirmation before restoring.
		/// </summary>
		private void RestoreAutoBackup_Click(object sender, RoutedEventArgs e)
		{
			List<FileInfo> snapshots = _configService.ListAutoBackupSnapshots();
			if (snapshots.Count == 0)
			{
				ContentDialogWindow.ShowMessage(this, "No Auto-Backups Yet", "Automatic snapshots are saved in:\n" + _configService.BackupsFolder + "\n\nThey are created automatically as you edit your Bins.");
				return;
			}
			ContextMenu menu = FluentTheme.CreateDarkContextMenu();
			FrameworkElement anchor = sender as FrameworkElement;
			if (anchor != null)
			{
				menu.PlacementTarget = anchor;
				menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			}
			foreach (FileInfo backup in snapshots)
			{
				// Each label shows the date, two spaces, the time, then the formatted file size in
				// parentheses.
				string text = $"{backup.LastWriteTime:yyyy-MM-dd  HH:mm:ss}  ({LauncherService.FormatByteSize(backup.Length)})";
				Action action = delegate
				{
					// The :g format prints the culture's short date and short time.
					if (!ContentDialogWindow.ShowConfirm(this, "Restore Auto-Backup", $"Restore configuration snapshot from {backup.LastWriteTime:g}?\n\nYour current configuration will also be backed up automatically before restoring.", "Restore"))
					{
						return;
					}
					if (_configService.RestoreAutoBackupSnapshot(backup.FullName))
					{
						// Same reload sequence as SyncEverythingAfterConfigReload except that the
						// selection stays on the restored bin with the same id, when there is one.
						string selectedId = _selectedBin?.Id;
						// For example, if the old selection had Id "abc" and the restored bins
						// contain "abc", that restored bin becomes selected. Otherwise the first
						// bin is chosen, and with no prior selection selectedId is null.
						_selectedBin = _configService.Current.Bins?.FirstOrDefault(b => b.Id == selectedId) ?? _configService.Current.Bins?.FirstOrDefault();
						FluentTheme.ApplyTheme(_configService.Current.ThemeMode, _configService.Current.FlyoutBackdrop, _configService.Current.FlyoutOpacityPercent);
						_taskbarManager.SyncAllBins();
						_runningAppsManager?.SyncRunningWindows();
						SyncAllHotkeys();
						RefreshFullUi();
					}
				};
				menu.Items.Add(FluentTheme.CreateMenuItem(text, action, false, "\uE81C"));
			}
			menu.IsOpen = true;
		}
		/// <summary>
		/// Reads every toggle back into the configuration whenever any one of them changes.
		/// _updatingUi blocks this while the UI itself is setting toggle states. The Explorer
		/// context menu is resynced on every change when its toggle exists, not only when that
		/// toggle changed.
		/// </summary>
		private void GlobalSetting_Changed(object sender, RoutedEventArgs e)
		{
			if (_updatingUi || _configService.Current == null)
			{
				return;
			}
			if (_hoverToOpenToggle != null)
			{
				_configService.Current.HoverToOpenFlyout = _hoverToOpenToggle.IsChecked.GetValueOrDefault();
			}
			if (_liveWindowThumbnailsToggle != null)
			{
				_configService.Current.ShowLiveWindowThumbnails = _liveWindowThumbnailsToggle.IsChecked.GetValueOrDefault();
			}
			if (_explorerContextMenuToggle != null)
			{
				_configService.Current.ExplorerContextMenuEnabled = _explorerContextMenuToggle.IsChecked.GetValueOrDefault();
				ShellContextMenuService.SyncExplorerContextMenu(_configService.Current);
			}
			_configService.Current.ClosePopupOnLaunch = _closeOnLaunchToggle.IsChecked.GetValueOrDefault();
			_configService.Current.MinimizeToTrayOnClose = _minimizeToTrayToggle.IsChecked.GetValueOrDefault();
			_configService.Current.LaunchAtStartup = _startupToggle.IsChecked.GetValueOrDefault();
			if (_showPinGuideToggle != null)
			{
				// The toggle shows the guide, while the setting stores the inverse, which is
				// hiding the prompt.
				_configService.Current.HidePinToTaskbarPrompt = !_showPinGuideToggle.IsChecked.GetValueOrDefault();
			}
			if (_sendDiagnosticsToggle != null)
			{
				_configService.Current.SendDiagnosticsAndUsage = _sendDiagnosticsToggle.IsChecked.GetValueOrDefault();
			}
			// A missing or indeterminate toggle counts as false. The heavier path, which pushes
			// the value into every bin, resyncs running windows and redraws, runs only when this
			// toggle sent the event or the value differs from the saved one. Otherwise only a save
			// is done.
			bool hideRunningApps = _hideRunningAppsGlobalToggle?.IsChecked ?? false;
			if (sender == _hideRunningAppsGlobalToggle || hideRunningApps != _configService.Current.HideRunningAppsOnTaskbar)
			{
				_configService.Current.HideRunningAppsOnTaskbar = hideRunningApps;
				if (_configService.Current.Bins != null)
				{
					foreach (BinGroup bin in _configService.Current.Bins)
					{
						// Each bin's own setting is overwritten with the global value.
						bin.HideRunningAppsOnTaskbar = hideRunningApps;
					}
				}
				_configService.Save();
				_runningAppsManager?.SyncRunningWindows(hideRunningApps);
				RefreshFullUi();
			}
			else
			{
				_configService.Save();
			}
		}
		/// <summary>
		/// Does nothing without a selection. With redrawTaskbar, which defaults to true, bumping
		/// IconRevision marks the bin's icon as changed before the taskbar refresh. The steps then
		/// run in order: save, refresh the taskbar bin, sync running windows, refresh the popup if
		/// it is showing, redraw the full UI.
		/// </summary>
		private void SaveAndSyncSelectedBin(bool redrawTaskbar = true)
		{
			if (_selectedBin != null)
			{
				if (redrawTaskbar)
				{
					_selectedBin.IconRevision++;
				}
				_configService.Save();
				_taskbarManager.RefreshBin(_selectedBin);
				_runningAppsManager?.SyncRunningWindows();
				_popupWindow.RefreshIfShowing(_selectedBin);
				RefreshFullUi();
			}
		}
		private static bool TryExtractDroppedWebUrl(IDataObject data, out string normalizedUrl)
		{
			normalizedUrl = null;
			if (data == null)
			{
				return false;
			}
			try
			{
				string text = null;
				if (data.GetDataPresent(DataFormats.UnicodeText))
				{
					text = data.GetData(DataFormats.UnicodeText) as string;
				}
				else if (data.GetDataPresent(DataFormats.Text))
				{
					text = data.GetData(DataFormats.Text) as string;
				}
				if (string.IsNullOrWhiteSpace(text))
				{
					return false;
				}
				string firstLine = text.Trim().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
				if (string.IsNullOrWhiteSpace(firstLine) || !BinItem.IsWebUrl(firstLine))
				{
					return false;
				}
				normalizedUrl = firstLine.Trim();
				return true;
			}
			catch
			{
			}
			return false;
		}
		private void MainWindow_DragOver(object sender, System.Windows.DragEventArgs e)
		{
			// The internal item and bin drag formats are allowed as Move anywhere and never show
			// the drop overlay.
			if (e.Data.GetDataPresent(ManagerItemDragFormat) || e.Data.GetDataPresent(ManagerBinDragFormat))
			{
				e.Effects = DragDropEffects.Move;
				e.Handled = true;
				return;
			}
			string normalizedUrl;
			// The extracted URL is discarded here; only whether one exists matters. External
			// content is accepted only on the Bin pane with a bin selected.
			if (_activePane == WorkspacePane.Bin && _selectedBin != null && (e.Data.GetDataPresent(DataFormats.FileDrop) || TryExtractDroppedWebUrl(e.Data, out normalizedUrl)))
			{
				e.Effects = DragDropEffects.Copy;
				_dropHighlightOverlay.Visibility = Visibility.Visible;
			}
			else
			{
				// The overlay is left as it was here; DragLeave and Drop are the places that hide
				// it.
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}
		private void MainWindow_Drop(object sender, System.Windows.DragEventArgs e)
		{
			// The overlay is hidden first on every drop. Drops in the internal formats take no
			// action in this handler beyond being marked handled.
			_dropHighlightOverlay.Visibility = Visibility.Collapsed;
			if (!e.Data.GetDataPresent(ManagerItemDragFormat) && !e.Data.GetDataPresent(ManagerBinDragFormat))
			{
				if (_activePane == WorkspacePane.Bin && _selectedBin != null)
				{
					// A file drop takes priority over text, so a link is used only when no file
					// list is present.
					if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length != 0)
					{
						AddPathsToSelectedBin(paths);
					}
					else if (TryExtractDroppedWebUrl(e.Data, out string normalizedUrl))
					{
						// Keeping the bin in a local means the favicon fetch updates the bin the
						// item went into, even if the selection changes meanwhile.
						BinGroup selectedBin = _selectedBin;
						BinItem binItem = BinItem.FromUrl(normalizedUrl);
						selectedBin.Items.Add(binItem);
						SaveAndSyncSelectedBin(true);
						FetchFaviconAndRefresh(selectedBin, binItem);
					}
				}
			}
			e.Handled = true;
		}
		/// <summary>
		/// Closes any open pin guide dialog and ignores exceptions from Close; the field is cleared
		/// either way.
		/// </summary>
		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			if (_activePinGuideDialog != null)
			{
				try
				{
					_activePinGuideDialog.Close();
				}
				catch
				{
				}
				_activePinGuideDialog = null;
			}
		}
		private void MainWindow_Closed(object sender, EventArgs e)
		{
			// Set first so that theme callbacks already queued on the dispatcher see it and do
			// nothing.
			_isClosed = true;
			// Unsubscribing means the static ThemeChanged event no longer holds a reference to
			// this window. After that, panels, lists and image sources are emptied.
			FluentTheme.ThemeChanged -= _themeChangedHandler;
			_binsListPanel?.Children.Clear();
			_itemsListPanel?.Children.Clear();
			_profilesWrapPanel?.Children.Clear();
			_accentSwatchItems.Clear();
			_tileIconSizeButtons.Clear();
			if (_headerBinIcon != null)
			{
				_headerBinIcon.Source = null;
			}
			if (_customIconPreviewImg != null)
			{
				_customIconPreviewImg.Source = null;
			}
			if (_flyoutIconPreviewImg != null)
			{
				_flyoutIconPreviewImg.Source = null;
			}
		}

		private void MainWindow_SourceInitialized(object sender, EventArgs e)
		{
			// The styling call needs a native window handle, which exists once SourceInitialized
			// fires. The last argument asks for dark styling whenever the light theme is not
			// active.
			Win32Interop.ApplyWindows11WindowStyling(new WindowInteropHelper(this).Handle, false, false, FluentTheme.ActiveCaptionColorRef, false, !FluentTheme.IsLightThemeActive);
		}

		private void OnThemeChanged()
		{
			// _isClosed is checked twice: once before queueing and again inside the callback,
			// because the window can close between the two.
			if (!_isClosed)
			{
				// BeginInvoke runs the restyle and redraw later on the window's dispatcher thread.
				Dispatcher.BeginInvoke(new Action(delegate
				{
					if (!_isClosed)
					{
						IntPtr handle = new WindowInteropHelper(this).Handle;
						// A zero handle means there is no native window yet, so the styling is
						// skipped but the UI is still refreshed.
						if (handle != IntPtr.Zero)
						{
							Win32Interop.ApplyWindows11WindowStyling(handle, false, false, FluentTheme.ActiveCaptionColorRef, false, !FluentTheme.IsLightThemeActive);
						}
						RefreshFullUi();
					}
				}));
			}
		}

		private void MainWindow_DragLeave(object sender, DragEventArgs e)
		{
			_dropHighlightOverlay.Visibility = Visibility.Collapsed;
		}

		private void ApplyLiveFolderSmartConfig(string path)
		{
			// Blank paths, or having no selected bin, leave everything unchanged.
			if (!string.IsNullOrWhiteSpace(path) && _selectedBin != null)
			{
				_selectedBin.LiveFolderPath = path;
				// Recent mode overrides the path, so choosing a folder turns it off.
				_selectedBin.LiveFolderRecentMode = false;
				// Saving with a taskbar redraw lets the bin's new source show up at once.
				SaveAndSyncSelectedBin(true);
			}
		}

		/// <summary>
		/// Says which page fills the main area. Drops of external files or links are accepted only
		/// while Bin is active.
		/// </summary>
		private enum WorkspacePane
		{
			Bin,
			Donate,
			Settings,
			About
		}
	}
}
