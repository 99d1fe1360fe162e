/*
 * Plain data holders: one describes a top-level window by its handle, its title and its foreground
 * and minimised flags; the other groups an item's windows with a foreground flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using WinBins.Models;

namespace WinBins.Services
{
    public sealed class RunningWindowEntry
    {
        public IntPtr Hwnd { get; set; }
        public string Title { get; set; }
        public bool IsForeground { get; set; }
        public bool IsMinimized { get; set; }
    }

    public sealed class BinRunningAppSummary
    {
        public BinItem Item { get; set; }

        public List<RunningWindowEntry> Windows { get; set; }

        public bool IsForeground { get; set; }
    }
}
