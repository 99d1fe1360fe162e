/*
 * Describes one app found by Start Menu or packaged-app discovery: its display name, launch path,
 * grouping label and whether it is packaged.
 */
namespace WinBins.Services
{
    public class DiscoveredAppEntry
    {
        public string Name { get; set; }
        public string ShortcutPath { get; set; }
        public string Category { get; set; }
        public bool IsPackagedApp { get; set; }
    }
}
