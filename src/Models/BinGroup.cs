using System;
using System.Collections.Generic;

namespace WinBins.Models
{
    /// <summary>
    /// One bin: its items, its taskbar button's icon and the look of its flyout.
    /// </summary>
    public class BinGroup
    {
        public string Id { get; set; } = NewId();
        public string Name { get; set; } = string.Empty;
        public List<BinItem> Items { get; set; } = new List<BinItem>();

        public bool IsEnabledOnTaskbar { get; set; }
        // int.MaxValue marks a bin whose taskbar place has not been saved yet.
        public int TaskbarOrder { get; set; } = int.MaxValue;

        // Raised on every icon edit so the taskbar and the flyout redraw the icon.
        public int IconRevision { get; set; }
        public BinIconMode IconMode { get; set; } = BinIconMode.GridMosaic;
        // Blank means the system accent; otherwise "#RRGGBB".
        public string AccentColorHex { get; set; } = string.Empty;
        public string BadgeText { get; set; } = string.Empty;
        // Index 0 is an image file itself; another index is an icon inside an exe or dll.
        public string CustomIconPath { get; set; } = string.Empty;
        public int CustomIconIndex { get; set; }
        public string FlyoutIconPath { get; set; } = string.Empty;
        public int FlyoutIconIndex { get; set; }
        public bool ShowMosaicBackplate { get; set; }

        public string Hotkey { get; set; } = string.Empty;

        public int Columns { get; set; } = 4;
        // Zero means no row limit.
        public int MaxRows { get; set; }
        public int ItemPadding { get; set; }
        public BinFlyoutDensity Density { get; set; } = BinFlyoutDensity.Normal;
        public BinSectionLayout SectionLayout { get; set; } = BinSectionLayout.Tabs;
        public bool ShowFlyoutTitle { get; set; } = true;
        public bool ShowFlyoutAddButton { get; set; } = true;
        public bool ShowFlyoutEditButton { get; set; } = true;
        public bool ShowFlyoutLaunchAllButton { get; set; }
        public bool ShowNotificationBadges { get; set; } = true;
        public bool FloatOpenAppsFirst { get; set; }
        public bool HideRunningAppsOnTaskbar { get; set; }

        public string LiveFolderPath { get; set; } = string.Empty;
        // Recent mode lists the shell's Recent folder and ignores LiveFolderPath.
        public bool LiveFolderRecentMode { get; set; }
        public string LiveFolderFilter { get; set; } = string.Empty;
        public int LiveFolderMaxItems { get; set; } = 12;
        public LiveFolderSortOrder LiveFolderSort { get; set; } = LiveFolderSortOrder.NewestFirst;

        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        internal void EnsureDefaults()
        {
            Name = Name ?? string.Empty;
            Items = Items ?? new List<BinItem>();
            Items.RemoveAll(i => i == null);
            AccentColorHex = AccentColorHex ?? string.Empty;
            BadgeText = BadgeText ?? string.Empty;
            CustomIconPath = CustomIconPath ?? string.Empty;
            FlyoutIconPath = FlyoutIconPath ?? string.Empty;
            Hotkey = Hotkey ?? string.Empty;
            LiveFolderPath = LiveFolderPath ?? string.Empty;
            LiveFolderFilter = LiveFolderFilter ?? string.Empty;

            // The ranges of the manager's steppers.
            Columns = Columns <= 0 ? 4 : Math.Min(10, Columns);
            MaxRows = Math.Max(0, Math.Min(12, MaxRows));
            ItemPadding = Math.Max(0, Math.Min(20, ItemPadding));
            LiveFolderMaxItems = LiveFolderMaxItems <= 0 ? 12 : Math.Min(48, LiveFolderMaxItems);

            // Item ids key launches ("LAUNCH_ITEM|bin|item") and edits, so they must be unique
            // within the bin.
            var itemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BinItem item in Items)
            {
                if (string.IsNullOrWhiteSpace(item.Id) || !itemIds.Add(item.Id))
                {
                    item.Id = NewId();
                    itemIds.Add(item.Id);
                }
                item.Name = item.Name ?? string.Empty;
                item.TargetPath = item.TargetPath ?? string.Empty;
                item.Arguments = item.Arguments ?? string.Empty;
                item.WorkingDirectory = item.WorkingDirectory ?? string.Empty;
                item.Section = item.Section ?? string.Empty;
                item.CustomIconPath = item.CustomIconPath ?? string.Empty;
            }
        }
    }
}
