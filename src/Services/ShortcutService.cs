using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;
using WinBins.Interop;
using WinBins.Models;

namespace WinBins.Services
{
    /// <summary>
    /// The bin's .lnk files (Start menu and exported) and what Explorer's pinned shortcuts say
    /// about it. Every shortcut starts the program's own exe with --bin and the bin's id and
    /// carries the bin's AppUserModel ID, so the shortcut, a pin made from it and the hosted
    /// window all share one taskbar button. All members except CreateBinShortcut swallow their
    /// failures, because the taskbar manager calls them from timers and its window procedure.
    /// </summary>
    public static class ShortcutService
    {
        // Start menu subfolder that holds one shortcut per bin shown on the taskbar.
        private const string StartMenuFolderName = "Bins";
        private const string TaskbandKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Taskband";

        internal static readonly Win32Interop.PROPERTYKEY AppUserModelIdKey = new Win32Interop.PROPERTYKEY { fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), pid = 5 };
        internal static readonly Win32Interop.PROPERTYKEY TitleKey = new Win32Interop.PROPERTYKEY { fmtid = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), pid = 2 };

        private static readonly object _pinnedLock = new object();
        /// <summary>
        /// Shortcuts read from the two pin folders; null until the next scan. Kept until
        /// InvalidatePinnedCache, because IsBinPinnedOnTaskbar runs per sidebar row and on
        /// every running-apps sync.
        /// </summary>
        private static List<LinkInfo> _pinnedLinks;

        private sealed class LinkInfo
        {
            public string Path;
            public string Target;
            public string TargetName;
            public string Arguments;
            public string IconPath;
            public string Aumid;
        }

        /// <summary>
        /// Changes whenever Explorer rewrites its pin list (the Favorites blob and its change
        /// counter under the Taskband key); 0 when the key cannot be read.
        /// </summary>
        public static long GetTaskbandPinStamp()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TaskbandKey))
                {
                    if (key == null) return 0;
                    long stamp = 17;
                    unchecked
                    {
                        if (key.GetValue("Favorites") is byte[] favorites)
                        {
                            foreach (byte b in favorites)
                                stamp = stamp * 31 + b;
                        }
                        if (key.GetValue("FavoritesChanges") is int changes)
                            stamp = stamp * 31 + changes;
                    }
                    return stamp;
                }
            }
            catch
            {
                return 0;
            }
        }

        public static void InvalidatePinnedCache()
        {
            lock (_pinnedLock)
            {
                _pinnedLinks = null;
            }
        }

        public static string GetUserPinnedTaskbarFolder()
        {
            return Path.Combine(GetUserPinnedFolder(), "TaskBar");
        }

        public static string GetImplicitAppShortcutsFolder()
        {
            return Path.Combine(GetUserPinnedFolder(), "ImplicitAppShortcuts");
        }

        private static string GetUserPinnedFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned");
        }

        /// <summary>
        /// True when a shortcut in the pin folders belongs to this bin, by its AppUserModel ID or
        /// by starting our exe with --bin and the bin's id.
        /// </summary>
        public static bool IsBinPinnedOnTaskbar(BinGroup bin)
        {
            if (string.IsNullOrWhiteSpace(bin?.Id)) return false;
            return GetPinnedLinks().Any(l => IsLinkForBin(l, bin.Id));
        }

        /// <summary>
        /// The AppUserModel ID for the bin's window, shortcuts and jump list. A pinned shortcut of
        /// this bin that carries its own ID containing the bin id wins, so the window joins that
        /// pin; otherwise the default "WinBins.Bin.&lt;id&gt;". The taskbar manager finds the bin's
        /// button by the bin id inside this ID.
        /// </summary>
        public static string ResolveActiveAppUserModelId(BinGroup bin)
        {
            string id = bin?.Id ?? string.Empty;
            LinkInfo pinned = GetPinnedLinks().FirstOrDefault(l => IsLinkForBin(l, id)
                && !string.IsNullOrEmpty(l.Aumid) && l.Aumid.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0);
            return pinned?.Aumid ?? DefaultAppUserModelId(id);
        }

        private static string DefaultAppUserModelId(string binId)
        {
            return "WinBins.Bin." + binId;
        }

        /// <summary>
        /// Writes the bin's Start-menu shortcut (removing older ones of the same bin, e.g. under a
        /// former name) and points the bin's pinned shortcuts at the current icon file.
        /// </summary>
        public static void SyncStartMenuAndPinnedShortcuts(BinGroup bin, string icoPath, string appUserModelId)
        {
            if (string.IsNullOrWhiteSpace(bin?.Id)) return;
            try
            {
                string folder = GetStartMenuFolder();
                Directory.CreateDirectory(folder);
                string path = PickShortcutPath(folder, bin);
                LinkInfo current = ReadLink(path);
                // An unchanged shortcut is not rewritten; RefreshBin runs this after most edits.
                if (current == null || !IsLinkForBin(current, bin.Id)
                    || !string.Equals(current.Target, GetExePath(), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(current.IconPath, icoPath ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(current.Aumid, appUserModelId, StringComparison.Ordinal))
                {
                    WriteBinShortcut(path, bin, icoPath, appUserModelId);
                }

                foreach (string other in Directory.GetFiles(folder, "*.lnk"))
                {
                    if (!string.Equals(other, path, StringComparison.OrdinalIgnoreCase) && IsLinkForBin(ReadLink(other), bin.Id))
                        File.Delete(other);
                }
            }
            catch { }

            bool pinsChanged = false;
            foreach (LinkInfo pinned in GetPinnedLinks().Where(l => IsLinkForBin(l, bin.Id)))
            {
                if (string.IsNullOrEmpty(icoPath) || string.Equals(pinned.IconPath, icoPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    var link = (Win32Interop.IShellLinkW)new Win32Interop.CShellLink();
                    try
                    {
                        ((IPersistFile)link).Load(pinned.Path, 2 /* STGM_READWRITE */);
                        link.SetIconLocation(icoPath, 0);
                        ((IPersistFile)link).Save(pinned.Path, true);
                        pinsChanged = true;
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(link);
                    }
                }
                catch { }
            }
            if (pinsChanged)
                InvalidatePinnedCache();
        }

        /// <summary>
        /// Deletes the bin's Start-menu shortcuts, found by the id they launch, since the bin may
        /// be renamed or gone; the folder goes too once it is empty.
        /// </summary>
        public static void RemoveStartMenuShortcut(string binId)
        {
            if (string.IsNullOrWhiteSpace(binId)) return;
            try
            {
                string folder = GetStartMenuFolder();
                if (!Directory.Exists(folder)) return;
                foreach (string path in Directory.GetFiles(folder, "*.lnk"))
                {
                    if (IsLinkForBin(ReadLink(path), binId))
                        File.Delete(path);
                }
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            catch { }
        }

        /// <summary>
        /// Writes the bin's shortcut into the folder and returns its path. Throws on failure; the
        /// caller shows the error.
        /// </summary>
        public static string CreateBinShortcut(BinGroup bin, string iconPath, string targetFolder)
        {
            Directory.CreateDirectory(targetFolder);
            string path = PickShortcutPath(targetFolder, bin);
            WriteBinShortcut(path, bin, iconPath, ResolveActiveAppUserModelId(bin));
            return path;
        }

        /// <summary>
        /// Reads a .lnk file's target (environment variables expanded) and its arguments ("" when
        /// none). False when the file cannot be read or points at no file-system path, such as a
        /// shortcut to a Store app.
        /// </summary>
        public static bool TryResolveShortcutTarget(string shortcutPath, out string targetPath, out string arguments)
        {
            LinkInfo link = ReadLink(shortcutPath);
            targetPath = link?.Target ?? string.Empty;
            arguments = link?.Arguments ?? string.Empty;
            return !string.IsNullOrWhiteSpace(targetPath);
        }

        private static string GetStartMenuFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), StartMenuFolderName);
        }

        private static string GetExePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// "&lt;name&gt;.lnk" in the folder, unless another bin's shortcut already has that name;
        /// then the id is added so two bins with one name keep separate shortcuts.
        /// </summary>
        private static string PickShortcutPath(string folder, BinGroup bin)
        {
            string name = string.IsNullOrWhiteSpace(bin.Name) ? "Bin" : bin.Name.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            string path = Path.Combine(folder, name + ".lnk");
            LinkInfo existing = File.Exists(path) ? ReadLink(path) : null;
            if (existing != null && !IsLinkForBin(existing, bin.Id))
                path = Path.Combine(folder, name + " (" + bin.Id + ").lnk");
            return path;
        }

        private static void WriteBinShortcut(string path, BinGroup bin, string iconPath, string appUserModelId)
        {
            Win32Interop.IShellLinkW link = CreateProgramLink("--bin \"" + bin.Id + "\"", iconPath, 0,
                bin.Name ?? "Bin", AppUserModelIdKey, appUserModelId);
            try
            {
                ((IPersistFile)link).Save(path, true);
            }
            finally
            {
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// A shell link that starts our exe with the arguments, with one string property set
        /// (the AppUserModel ID for shortcut files, the title for jump-list tasks). The caller
        /// releases it.
        /// </summary>
        internal static Win32Interop.IShellLinkW CreateProgramLink(string arguments, string iconPath, int iconIndex,
            string description, Win32Interop.PROPERTYKEY key, string value)
        {
            string exePath = GetExePath();
            var link = (Win32Interop.IShellLinkW)new Win32Interop.CShellLink();
            try
            {
                link.SetPath(exePath);
                link.SetArguments(arguments);
                link.SetWorkingDirectory(Path.GetDirectoryName(exePath));
                if (!string.IsNullOrWhiteSpace(iconPath))
                    link.SetIconLocation(iconPath, iconIndex);
                link.SetDescription(description ?? string.Empty);

                var store = (Win32Interop.IPropertyStore)link;
                var pv = new Win32Interop.PROPVARIANT { vt = Win32Interop.VT_LPWSTR, p = Marshal.StringToCoTaskMemUni(value ?? string.Empty) };
                try
                {
                    Marshal.ThrowExceptionForHR(store.SetValue(ref key, ref pv));
                }
                finally
                {
                    Win32Interop.PropVariantClear(ref pv);
                }
                Marshal.ThrowExceptionForHR(store.Commit());
                return link;
            }
            catch
            {
                Marshal.ReleaseComObject(link);
                throw;
            }
        }

        private static List<LinkInfo> GetPinnedLinks()
        {
            lock (_pinnedLock)
            {
                if (_pinnedLinks != null) return _pinnedLinks;

                var links = new List<LinkInfo>();
                try
                {
                    string taskbar = GetUserPinnedTaskbarFolder();
                    if (Directory.Exists(taskbar))
                        links.AddRange(Directory.GetFiles(taskbar, "*.lnk").Select(ReadLink).Where(l => l != null));
                    // Explorer also records pins as shortcuts in this subtree.
                    string implicitFolder = GetImplicitAppShortcutsFolder();
                    if (Directory.Exists(implicitFolder))
                        links.AddRange(Directory.GetFiles(implicitFolder, "*.lnk", SearchOption.AllDirectories).Select(ReadLink).Where(l => l != null));
                }
                catch { }
                _pinnedLinks = links;
                return links;
            }
        }

        private static bool IsLinkForBin(LinkInfo link, string binId)
        {
            if (link == null || string.IsNullOrEmpty(binId)) return false;
            if (string.Equals(link.Aumid, DefaultAppUserModelId(binId), StringComparison.OrdinalIgnoreCase))
                return true;

            // A pin made from a hosted window copies its relaunch command: our exe, --bin "<id>".
            if (!string.Equals(link.TargetName, Path.GetFileName(GetExePath()), StringComparison.OrdinalIgnoreCase))
                return false;
            string[] parts = link.Arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < parts.Length; i++)
            {
                if ((string.Equals(parts[i], "--bin", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(parts[i], "--open-bin", StringComparison.OrdinalIgnoreCase))
                    && string.Equals(parts[i + 1].Trim('"'), binId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Loads a .lnk through the shell's own link object; null when it cannot be read.
        /// </summary>
        private static LinkInfo ReadLink(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var link = (Win32Interop.IShellLinkW)new Win32Interop.CShellLink();
                try
                {
                    ((IPersistFile)link).Load(path, 0 /* STGM_READ */);
                    var buffer = new StringBuilder(1024);
                    link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
                    string target = Environment.ExpandEnvironmentVariables(buffer.ToString());
                    buffer.Clear();
                    link.GetArguments(buffer, buffer.Capacity);
                    string arguments = buffer.ToString();
                    buffer.Clear();
                    link.GetIconLocation(buffer, buffer.Capacity, out _);
                    string iconPath = Environment.ExpandEnvironmentVariables(buffer.ToString());

                    string aumid = string.Empty;
                    Win32Interop.PROPERTYKEY key = AppUserModelIdKey;
                    Marshal.ThrowExceptionForHR(((Win32Interop.IPropertyStore)link).GetValue(ref key, out Win32Interop.PROPVARIANT pv));
                    try
                    {
                        if (pv.vt == Win32Interop.VT_LPWSTR)
                            aumid = Marshal.PtrToStringUni(pv.p) ?? string.Empty;
                    }
                    finally
                    {
                        Win32Interop.PropVariantClear(ref pv);
                    }

                    return new LinkInfo
                    {
                        Path = path, Target = target, TargetName = Path.GetFileName(target),
                        Arguments = arguments, IconPath = iconPath, Aumid = aumid
                    };
                }
                finally
                {
                    Marshal.ReleaseComObject(link);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
