using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WinBins.Interop;
using WinBins.Models;

namespace WinBins.Services
{
    /// <summary>
    /// Jump lists written through the shell's custom destination list, which takes an explicit
    /// AppUserModel ID: one for the manager (its process ID) and one per bin button (the bin's
    /// ID). Every entry runs our exe with a switch Program.cs accepts. Failures are swallowed,
    /// because the taskbar manager calls these from timers and its window procedure.
    /// </summary>
    public static class JumpListService
    {
        // The ID Program.Main gives the manager process.
        private const string ManagerAppUserModelId = "WinBins.Manager.App";

        /// <summary>
        /// What was last committed per AppUserModel ID, so a RefreshBin that changes nothing in
        /// the list does not rewrite it.
        /// </summary>
        private static readonly Dictionary<string, string> _committedLists = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public string Title;
            public string Arguments;
            public string IconPath;
            public int IconIndex;
        }

        /// <summary>
        /// The manager's list: every bin in saved order, the profiles, and the new-bin, search
        /// and settings tasks.
        /// </summary>
        public static void SyncManagerJumpList(ConfigService configService, IconService iconService)
        {
            try
            {
                AppConfig config = configService?.Current;
                if (config == null) return;

                var bins = new List<Entry>();
                foreach (BinGroup bin in config.Bins)
                {
                    string icoPath = string.Empty;
                    try { icoPath = iconService?.EnsureBinIcoFile(bin) ?? string.Empty; }
                    catch { }
                    bins.Add(new Entry { Title = DisplayName(bin.Name, "Bin"), Arguments = "--bin " + Quote(bin.Id), IconPath = icoPath });
                }

                var profiles = new List<Entry>();
                if (config.Profiles.Count > 0)
                {
                    profiles.Add(new Entry { Title = "All Bins", Arguments = "--profile all" });
                    profiles.AddRange(config.Profiles.Select(p => new Entry { Title = DisplayName(p.Name, "Profile"), Arguments = "--profile " + Quote(p.Id) }));
                }

                var tasks = new List<Entry>
                {
                    new Entry { Title = "New Bin", Arguments = "--new-bin" },
                    new Entry { Title = "Search All Bins", Arguments = "--search" },
                    new Entry { Title = "Settings", Arguments = "--settings" }
                };

                CommitList(ManagerAppUserModelId, new[] { Tuple.Create("Bins", bins), Tuple.Create("Profiles", profiles) }, tasks);
            }
            catch { }
        }

        /// <summary>
        /// The bin's own list on its button: its items, launched by id, and the bin's tasks.
        /// </summary>
        public static void SyncBinJumpList(ConfigService configService, IconService iconService, BinGroup bin, string appUserModelId)
        {
            if (bin == null || string.IsNullOrWhiteSpace(appUserModelId)) return;
            try
            {
                string binArg = Quote(bin.Id);
                var items = bin.Items
                    .Select(item =>
                    {
                        var entry = new Entry { Title = DisplayName(item.Name, "Item"), Arguments = "--launch-item " + binArg + " " + Quote(item.Id) };
                        SetItemIcon(entry, item);
                        return entry;
                    })
                    .ToList();

                var tasks = new List<Entry>
                {
                    new Entry { Title = "Open All", Arguments = "--open-all " + binArg },
                    new Entry { Title = "Add Item...", Arguments = "--add-item " + binArg },
                    new Entry { Title = "Flyout Options...", Arguments = "--flyout-options " + binArg },
                    new Entry { Title = "Customize Bin...", Arguments = "--customize " + binArg }
                };

                CommitList(appUserModelId, new[] { Tuple.Create("Items", items) }, tasks);
            }
            catch { }
        }

        public static void DeleteBinJumpList(string appUserModelId)
        {
            if (string.IsNullOrWhiteSpace(appUserModelId)) return;
            try
            {
                lock (_committedLists)
                {
                    _committedLists.Remove(appUserModelId);
                }
                var list = (Win32Interop.ICustomDestinationList)new Win32Interop.CDestinationList();
                try
                {
                    list.DeleteList(appUserModelId);
                }
                finally
                {
                    Marshal.ReleaseComObject(list);
                }
            }
            catch { }
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty) + "\"";
        }

        private static string DisplayName(string name, string fallback)
        {
            return string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
        }

        /// <summary>
        /// A jump-list icon must be an icon resource: the item's own icon when it is an .ico or
        /// sits in an exe or dll, else the target itself when that is an .exe or .ico; otherwise
        /// none, and the shell shows our exe's icon.
        /// </summary>
        private static void SetItemIcon(Entry entry, BinItem item)
        {
            foreach (var candidate in new[] { Tuple.Create(item.CustomIconPath, item.CustomIconIndex), Tuple.Create(item.TargetPath, 0) })
            {
                string path = Environment.ExpandEnvironmentVariables((candidate.Item1 ?? string.Empty).Trim().Trim('"'));
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if ((ext == ".ico" || ext == ".exe" || ext == ".dll") && File.Exists(path))
                {
                    entry.IconPath = path;
                    entry.IconIndex = candidate.Item2;
                    return;
                }
            }
        }

        private static void CommitList(string appUserModelId, Tuple<string, List<Entry>>[] categories, List<Entry> tasks)
        {
            var signature = new StringBuilder();
            foreach (var group in categories.Concat(new[] { Tuple.Create(string.Empty, tasks) }))
            {
                signature.Append(group.Item1).Append('\n');
                foreach (Entry e in group.Item2)
                    signature.Append(e.Title).Append('|').Append(e.Arguments).Append('|').Append(e.IconPath).Append('|').Append(e.IconIndex).Append('\n');
            }
            lock (_committedLists)
            {
                if (_committedLists.TryGetValue(appUserModelId, out string last) && last == signature.ToString())
                    return;
            }

            var list = (Win32Interop.ICustomDestinationList)new Win32Interop.CDestinationList();
            var toRelease = new List<object> { list };
            try
            {
                list.SetAppID(appUserModelId);
                Guid objectArrayId = typeof(Win32Interop.IObjectArray).GUID;
                list.BeginList(out _, ref objectArrayId, out object removedObject);
                toRelease.Add(removedObject);
                try
                {
                    // Entries the user removed from the list must not be added back; the shell
                    // refuses a category that holds one.
                    var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var removedArray = (Win32Interop.IObjectArray)removedObject;
                    removedArray.GetCount(out uint removedCount);
                    Guid linkId = typeof(Win32Interop.IShellLinkW).GUID;
                    for (uint i = 0; i < removedCount; i++)
                    {
                        removedArray.GetAt(i, ref linkId, out object removedLink);
                        toRelease.Add(removedLink);
                        var args = new StringBuilder(1024);
                        ((Win32Interop.IShellLinkW)removedLink).GetArguments(args, args.Capacity);
                        removed.Add(args.ToString());
                    }

                    foreach (var category in categories)
                    {
                        var entries = category.Item2.Where(e => !removed.Contains(e.Arguments)).ToList();
                        // The shell refuses custom categories while recent items are turned off;
                        // the tasks are still added then.
                        if (entries.Count > 0)
                        {
                            try { list.AppendCategory(category.Item1, CreateCollection(entries, toRelease)); }
                            catch { }
                        }
                    }
                    list.AddUserTasks(CreateCollection(tasks, toRelease));
                    list.CommitList();
                }
                catch
                {
                    list.AbortList();
                    throw;
                }

                lock (_committedLists)
                {
                    _committedLists[appUserModelId] = signature.ToString();
                }
            }
            finally
            {
                foreach (object comObject in toRelease)
                {
                    if (comObject != null && Marshal.IsComObject(comObject))
                        Marshal.ReleaseComObject(comObject);
                }
            }
        }

        private static Win32Interop.IObjectArray CreateCollection(List<Entry> entries, List<object> toRelease)
        {
            var collection = (Win32Interop.IObjectCollection)new Win32Interop.CEnumerableObjectCollection();
            toRelease.Add(collection);
            foreach (Entry e in entries)
            {
                Win32Interop.IShellLinkW link = ShortcutService.CreateProgramLink(e.Arguments, e.IconPath, e.IconIndex,
                    e.Title, ShortcutService.TitleKey, e.Title);
                toRelease.Add(link);
                collection.AddObject(link);
            }
            return (Win32Interop.IObjectArray)collection;
        }
    }
}
