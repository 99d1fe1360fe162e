using System;
using System.Collections.Generic;

namespace WinBins.Models
{
    /// <summary>
    /// Root of config.json. The serializer runs the constructor and initialisers, so a file from
    /// an older version with fields missing loads with the defaults below; EnsureDefaults then
    /// repairs what the file itself holds.
    /// </summary>
    public class AppConfig
    {
        // List order is the sidebar, tray and taskbar order.
        public List<BinGroup> Bins { get; set; } = new List<BinGroup>();
        public List<BinProfile> Profiles { get; set; } = new List<BinProfile>();
        // Blank means "All Bins".
        public string ActiveProfileId { get; set; } = string.Empty;

        public BinThemeMode ThemeMode { get; set; } = BinThemeMode.System;
        public BinBackdropStyle FlyoutBackdrop { get; set; } = BinBackdropStyle.Acrylic;
        public bool UseAcrylicFlyout { get; set; } = true;
        public int FlyoutOpacityPercent { get; set; } = 82;
        public int TileIconSize { get; set; } = 32;

        // Same text as GlobalHotkeyManager.FormatHotkey writes, e.g. "Ctrl+Shift+B"; blank means none.
        public string GlobalSearchHotkey { get; set; } = string.Empty;

        public bool ClosePopupOnLaunch { get; set; } = true;
        public bool MinimizeToTrayOnClose { get; set; } = true;
        public bool LaunchAtStartup { get; set; }
        public bool ExplorerContextMenuEnabled { get; set; }
        public bool HidePinToTaskbarPrompt { get; set; }
        // Default copied into new bins; each bin keeps its own value.
        public bool HideRunningAppsOnTaskbar { get; set; }
        public bool HoverToOpenFlyout { get; set; }
        public int HoverOpenDelayMs { get; set; } = 280;
        public bool SendDiagnosticsAndUsage { get; set; } = true;
        public bool ShowLiveWindowThumbnails { get; set; } = true;

        /// <summary>
        /// Fills what a hand-edited or older file left null or blank and brings numbers back into
        /// the ranges the manager's controls offer, so no reader has to check.
        /// </summary>
        public void EnsureDefaults()
        {
            Bins = Bins ?? new List<BinGroup>();
            Bins.RemoveAll(b => b == null);
            Profiles = Profiles ?? new List<BinProfile>();
            Profiles.RemoveAll(p => p == null);
            ActiveProfileId = ActiveProfileId ?? string.Empty;
            GlobalSearchHotkey = GlobalSearchHotkey ?? string.Empty;

            FlyoutOpacityPercent = FlyoutOpacityPercent <= 0 ? 82 : Math.Max(15, Math.Min(100, FlyoutOpacityPercent));
            if (TileIconSize != 24 && TileIconSize != 32 && TileIconSize != 40 && TileIconSize != 48)
            {
                TileIconSize = 32;
            }
            if (HoverOpenDelayMs <= 0)
            {
                HoverOpenDelayMs = 280;
            }

            // Bin ids are the keys of the taskbar buttons, hotkeys and IPC commands, so a blank or
            // repeated one gets a fresh id.
            var binIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BinGroup bin in Bins)
            {
                if (string.IsNullOrWhiteSpace(bin.Id) || !binIds.Add(bin.Id))
                {
                    bin.Id = BinGroup.NewId();
                    binIds.Add(bin.Id);
                }
                bin.EnsureDefaults();
            }

            foreach (BinProfile profile in Profiles)
            {
                if (string.IsNullOrWhiteSpace(profile.Id))
                {
                    profile.Id = Guid.NewGuid().ToString("N").Substring(0, 10);
                }
                profile.Name = profile.Name ?? string.Empty;
                profile.EnabledBinIds = profile.EnabledBinIds ?? new List<string>();
            }
        }
    }
}
