/*
 * Turns bin items into launches and answers questions about them. LaunchItem routes each target by
 * kind (system action, clipboard snippet, web URL, packaged app, folder or file) to the shell, the
 * clipboard or Win32 interop calls. LaunchItemWithFiles and LaunchBinWorkspaceAsync build on it
 * for dropped files and whole-bin launches. IsItemTargetBroken and FindDuplicateItemIds check bins
 * without launching anything, and GetLiveFolderItems builds transient items from a folder listing
 * or the Recent folder. DiscoverStartMenuApps gathers shortcuts and Store apps into
 * DiscoveredAppEntry records. The only shared state is the static WorkspaceLaunched event, and
 * only LaunchItem and LaunchItemWithFiles show error dialogs; other failures come back as false or
 * an empty result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Views;

namespace WinBins.Services
{
    public static class LauncherService
    {

        /// <summary>
        /// Raised once per LaunchBinWorkspaceAsync call, before the first item starts, and only
        /// when at least one item qualifies; exceptions thrown by subscribers are swallowed there.
        /// </summary>
        public static event Action WorkspaceLaunched;

        /// <summary>
        /// Any value other than Maximized or Minimized, including an undefined enum value, falls
        /// back to Normal.
        /// </summary>
        public static ProcessWindowStyle MapWindowStyle(BinWindowStyle style)
        {
            switch (style)
            {
                case BinWindowStyle.Maximized:
                    return ProcessWindowStyle.Maximized;
                case BinWindowStyle.Minimized:
                    return ProcessWindowStyle.Minimized;
                default:
                    return ProcessWindowStyle.Normal;
            }
        }

        /// <summary>
        /// Returns true once a launch has been handed off, and false on a null or blank target, a
        /// sub-bin, a declined prompt or a failure. Kind checks and pattern checks on the expanded
        /// target are combined with OR, so an item whose Kind is wrong still routes by its path
        /// text. runAsAdmin can only add elevation; it cannot switch off the item's own RunAsAdmin
        /// flag.
        /// </summary>
        public static bool LaunchItem(BinItem item, bool runAsAdmin = false)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.TargetPath))
            {
                return false;
            }

            // Variables are expanded once here, so %WINDIR%\notepad.exe becomes a full path. Every
            // later test uses this expanded text, and trimming first keeps stray spaces from
            // breaking Directory.Exists.
            string expanded = Environment.ExpandEnvironmentVariables(item.TargetPath.Trim());
            bool elevate = runAsAdmin || item.RunAsAdmin;

            try
            {
                // System commands are checked first because their target is an action key rather
                // than a path, and the file and folder checks below must not see it.
                if (item.Kind == BinItemKind.SystemCommand || BinItem.IsSystemCommand(expanded))
                {
                    return ExecuteSystemAction(item, elevate);
                }

                if (item.Kind == BinItemKind.Snippet || BinItem.IsSnippet(expanded))
                {

                    // A snippet's text lives in Arguments; if Arguments is null, an empty string
                    // is copied.
                    var content = item.Arguments ?? string.Empty;
                    try
                    {
                        // Clipboard errors are caught here, so they return false without reaching
                        // the error dialog at the end of the method.
                        Clipboard.SetText(content);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                if (item.Kind == BinItemKind.SubBin || BinItem.IsSubBin(expanded))
                {

                    // Sub-bin items launch nothing here and return false.
                    return false;
                }

                if (BinItem.IsWebUrl(expanded))
                {
                    // The shell hands the URL to its default handler; window style, working
                    // directory and elevation are not applied to URLs.
                    Process.Start(new ProcessStartInfo { FileName = expanded, UseShellExecute = true });
                    return true;
                }

                if (BinItem.IsPackagedApp(expanded))
                {
                    // Packaged-app targets are passed to explorer.exe unquoted; window style,
                    // working directory and elevation are not applied on this path.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = expanded,
                        UseShellExecute = true
                    });
                    return true;
                }

                if (Directory.Exists(expanded))
                {
                    // Folders open in Explorer, and the quotes keep a path containing spaces as
                    // one argument. Elevation is ignored for folders.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{expanded}\"",
                        UseShellExecute = true,
                        WindowStyle = MapWindowStyle(item.WindowStyle)
                    });
                    return true;
                }

                // Everything else (files, shortcuts, bare command names) is started through the
                // shell, which also resolves file associations, such as opening a .txt file in its
                // default editor.
                var psi = new ProcessStartInfo
                {
                    FileName = expanded,
                    UseShellExecute = true,
                    WindowStyle = MapWindowStyle(item.WindowStyle)
                };
                if (!string.IsNullOrWhiteSpace(item.Arguments))
                {
                    // Arguments are expanded but not trimmed, so their spacing is kept.
                    psi.Arguments = Environment.ExpandEnvironmentVariables(item.Arguments);
                }

                if (!string.IsNullOrWhiteSpace(item.WorkingDirectory))
                {
                    // A configured working directory that does not exist is dropped silently,
                    // leaving the default.
                    string wd = Environment.ExpandEnvironmentVariables(item.WorkingDirectory.Trim());
                    if (Directory.Exists(wd))
                    {
                        psi.WorkingDirectory = wd;
                    }
                }
                else if (File.Exists(expanded))
                {

                    // With no configured directory, a file target runs from its own folder; for
                    // example, C:\Tools\app.exe starts in C:\Tools. This matters for programs that
                    // load files relative to the current directory.
                    string dir = Path.GetDirectoryName(expanded);
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    {
                        psi.WorkingDirectory = dir;
                    }
                }

                if (elevate)
                {
                    // The runas verb raises the elevation prompt; declining it throws the
                    // Win32Exception filtered just below.
                    psi.Verb = "runas";
                }

                Process.Start(psi);
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {

                // A declined prompt returns false quietly, without the dialog that the general
                // catch shows.
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing file, is shown with the expanded target so
                // the user sees which path was tried. The owner is the main window when one
                // exists.
                ContentDialogWindow.ShowMessage(Application.Current?.MainWindow,
                    "Unable to Open Item",
                    $"Could not open \"{item.Name}\":\n{ex.Message}\n\nTarget: {expanded}",
                    "OK");
                return false;
            }
        }

        /// <summary>
        /// Runs the action named by a system-command item's key. Restart and shutdown ask for
        /// confirmation first, and a refusal returns false, as does an unknown key; every other
        /// action runs at once. Only the powershell action honours elevate, the window style and
        /// the working directory.
        /// </summary>
        private static bool ExecuteSystemAction(BinItem item, bool elevate)
        {
            // The key is taken from the raw TargetPath, not from the expanded text LaunchItem used
            // for routing.
            string action = BinItem.GetSystemActionKey(item.TargetPath);

            switch (action)
            {
                case "recyclebin":
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "shell:RecycleBinFolder",
                        UseShellExecute = true
                    });
                    return true;

                case "lock":
                    // The interop result is returned directly, so a failed lock shows as false.
                    return Win32Interop.LockWorkStation();

                case "sleep":
                    return Win32Interop.SetSuspendState(false, false, false);

                case "restart":
                {
                    // If the user cancels, false is returned and nothing runs. On confirm,
                    // shutdown.exe /r /t 0 restarts with no countdown.
                    bool ok = ContentDialogWindow.ShowConfirm(Application.Current?.MainWindow,
                        "Restart PC",
                        "Are you sure you want to restart your computer now?",
                        "Restart",
                        "Cancel",
                        true);
                    if (!ok)
                    {
                        return false;
                    }

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "shutdown.exe",
                        Arguments = "/r /t 0",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    });
                    return true;
                }

                case "shutdown":
                {
                    // Same confirmation step as restart; /s /t 0 shuts down immediately.
                    bool ok = ContentDialogWindow.ShowConfirm(Application.Current?.MainWindow,
                        "Shut Down PC",
                        "Are you sure you want to shut down your computer now?",
                        "Shut Down",
                        "Cancel",
                        true);
                    if (!ok)
                    {
                        return false;
                    }

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "shutdown.exe",
                        Arguments = "/s /t 0",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    });
                    return true;
                }

                case "snip":

                    // The ms-screenclip: URI opens the screen snipping overlay through the shell.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "ms-screenclip:",
                        UseShellExecute = true
                    });
                    return true;

                case "taskmgr":
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "taskmgr.exe",
                        UseShellExecute = true
                    });
                    return true;

                case "settings":
                    // ms-settings: with no page opens the Settings home.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "ms-settings:",
                        UseShellExecute = true
                    });
                    return true;

                case "powershell":
                {
                    // The command comes from Arguments. Double quotes are backslash-escaped so the
                    // text stays inside the quoted -Command value; for example, Write-Host "hi"
                    // becomes -Command "Write-Host \"hi\"". With no command, PowerShell opens as
                    // an interactive window with only -NoLogo.
                    string cmd = (item.Arguments ?? "").Trim();
                    string escaped = cmd.Replace("\"", "\\\"");
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = string.IsNullOrWhiteSpace(cmd)
                            ? "-NoLogo"
                            : $"-NoProfile -ExecutionPolicy Bypass -Command \"{escaped}\"",
                        UseShellExecute = true,
                        WindowStyle = MapWindowStyle(item.WindowStyle)
                    };

                    // Handled as in LaunchItem (expanded, trimmed, dropped if missing), but there
                    // is no fallback to a file's folder here.
                    if (!string.IsNullOrWhiteSpace(item.WorkingDirectory))
                    {
                        string wd = Environment.ExpandEnvironmentVariables(item.WorkingDirectory.Trim());
                        if (Directory.Exists(wd))
                        {
                            psi.WorkingDirectory = wd;
                        }
                    }

                    if (elevate)
                    {
                        psi.Verb = "runas";
                    }

                    Process.Start(psi);
                    return true;
                }

                case "mute":
                    // Each media case sends one key through the interop layer and reports true
                    // without checking any result.
                    Win32Interop.SendMediaKey(0xAD);
                    return true;

                case "playpause":
                    Win32Interop.SendMediaKey(0xB3);
                    return true;

                case "nexttrack":
                    Win32Interop.SendMediaKey(0xB0);
                    return true;

                case "prevtrack":
                    Win32Interop.SendMediaKey(0xB1);
                    return true;

                case "toggletheme":
                    return ToggleWindowsDarkLightTheme();

                case "clearclipboard":
                    try
                    {
                        // As on the snippet path, clipboard errors become false instead of
                        // reaching LaunchItem's error dialog.
                        Clipboard.Clear();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }

                case "soundsettings":
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "ms-settings:sound",
                        UseShellExecute = true
                    });
                    return true;

                default:
                    // Unknown keys launch nothing.
                    return false;
            }
        }

        /// <summary>
        /// Flips the current user's light/dark setting in the Personalize registry key and then
        /// calls BroadcastThemeChange. The new value is based on AppsUseLightTheme alone and
        /// written to both values, so a mixed setup becomes uniform: apps 0 gives both 1, and apps
        /// 1 gives both 0. A missing key or any exception returns false.
        /// </summary>
        private static bool ToggleWindowsDarkLightTheme()
        {
            const string personalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(personalizeKey, writable: true))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    // A missing value reads as 0, so the first toggle on such a machine writes 1
                    // to both values.
                    int appsLight = Convert.ToInt32(key.GetValue("AppsUseLightTheme", 0));
                    int newVal = appsLight == 0 ? 1 : 0;
                    key.SetValue("AppsUseLightTheme", newVal, RegistryValueKind.DWord);
                    key.SetValue("SystemUsesLightTheme", newVal, RegistryValueKind.DWord);
                }

                // Reached only after both writes succeed and the key is closed; any earlier
                // failure returns false and skips the broadcast.
                Win32Interop.BroadcastThemeChange();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when a launch would surely find nothing: a blank target, a sub-bin whose id
        /// matches no bin, or a file or folder path that does not exist. Live-folder items and
        /// non-path kinds (system commands, URLs, packaged apps, snippets) are never reported
        /// broken. config is optional; without it, sub-bins cannot be checked and count as fine.
        /// </summary>
        public static bool IsItemTargetBroken(BinItem item, AppConfig config = null)
        {
            if (item == null || item.IsLiveFolderItem)
            {
                return false;
            }

            // A target made only of spaces counts as blank and therefore broken.
            string raw = (item.TargetPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            if (item.Kind == BinItemKind.SystemCommand || BinItem.IsSystemCommand(raw) ||
                item.Kind == BinItemKind.WebUrl || BinItem.IsWebUrl(raw) ||
                item.Kind == BinItemKind.PackagedApp || BinItem.IsPackagedApp(raw) ||
                item.Kind == BinItemKind.Snippet || BinItem.IsSnippet(raw))
            {
                return false;
            }

            if (item.Kind == BinItemKind.SubBin || BinItem.IsSubBin(raw))
            {
                if (config?.Bins == null)
                {
                    return false;
                }

                // The sub-bin id is compared case-insensitively against every bin's Id, so an id
                // that differs only in case still matches.
                string subId = BinItem.GetSubBinId(raw);
                return !config.Bins.Any(b => string.Equals(b.Id, subId, StringComparison.OrdinalIgnoreCase));
            }

            try
            {
                // Surrounding quotes are stripped as well, so a quoted "C:\Program Files\app.exe"
                // is tested as the bare path.
                string expanded = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
                if (File.Exists(expanded) || Directory.Exists(expanded))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception while checking counts as broken.
                return true;
            }
        }

        /// <summary>
        /// Returns the ids of items that repeat an earlier item's launch; the first occurrence is
        /// never marked. For example, three items all pointing at notepad.exe with no arguments
        /// yield the ids of the second and third. Fewer than two items gives an empty set.
        /// </summary>
        public static HashSet<string> FindDuplicateItemIds(BinGroup bin)
        {
            var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (bin?.Items == null || bin.Items.Count < 2)
            {
                return duplicates;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BinItem item in bin.Items)
            {
                // Items with no target are skipped, so they are never flagged.
                if (item == null || string.IsNullOrWhiteSpace(item.TargetPath))
                {
                    continue;
                }

                // Snippets are keyed by name and text, since their content lives in Arguments.
                // Everything else is keyed by the expanded, unquoted target without a trailing
                // backslash, plus the arguments: C:\Tools\ and C:\Tools collide, but the same exe
                // with different arguments does not. Keys compare ignoring case.
                string key = item.Kind == BinItemKind.Snippet
                    ? "snippet|" + (item.Name ?? string.Empty).Trim() + "|" + (item.Arguments ?? string.Empty).Trim()
                    : Environment.ExpandEnvironmentVariables(item.TargetPath.Trim().Trim('"')).TrimEnd('\\')
                      + "|" + (item.Arguments ?? string.Empty).Trim();

                if (!seen.Add(key))
                {
                    duplicates.Add(item.Id);
                }
            }

            return duplicates;
        }

        /// <summary>
        /// Tests one name against wildcard patterns separated by semicolons, commas or spaces; any
        /// single match is enough. A blank spec, * or *.* matches everything. A pattern with no
        /// wildcard is treated as an extension, so pdf and .pdf both become *.pdf. A space always
        /// splits patterns.
        /// </summary>
        private static bool MatchesLiveFolderFilter(string fileName, string filterSpec)
        {
            if (string.IsNullOrWhiteSpace(filterSpec))
            {
                return true;
            }

            string[] patterns = filterSpec.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (patterns.Length == 0)
            {
                return true;
            }

            foreach (string rawPattern in patterns)
            {
                string p = rawPattern.Trim();
                if (string.IsNullOrEmpty(p) || p == "*" || p == "*.*")
                {
                    return true;
                }

                if (!p.Contains("*") && !p.Contains("?"))
                {
                    p = p.StartsWith(".", StringComparison.Ordinal) ? "*" + p : "*." + p;
                }

                // After escaping, the wildcards are turned back into regex: *.pdf escapes to
                // \*\.pdf and then becomes ^.*\.pdf$. The whole name must match, ignoring case,
                // and ? stands for exactly one character.
                string regex = "^" + Regex.Escape(p)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".") + "$";
                if (Regex.IsMatch(fileName, regex, RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds transient items from either a named folder or, in recent mode, the user's Recent
        /// folder, whose .lnk files are resolved to their real targets. Entries are filtered,
        /// sorted, capped and given synthetic ids. A null bin or missing folder gives an empty
        /// list, and an error partway through returns whatever was collected so far.
        /// </summary>
        public static List<BinItem> GetLiveFolderItems(BinGroup bin, int? maxOverride = null)
        {
            var items = new List<BinItem>();
            if (bin == null)
            {
                return items;
            }

            bool recentMode = bin.LiveFolderRecentMode;
            string folder = recentMode
                ? Environment.GetFolderPath(Environment.SpecialFolder.Recent)
                : Environment.ExpandEnvironmentVariables((bin.LiveFolderPath ?? string.Empty)
                    .Trim()
                    .Trim('"'));
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return items;
            }

            // The cap is clamped to 1..48 whichever source it comes from; an override of 0 gives
            // 1, and a setting of 100 gives 48.
            int safeMax = Math.Max(1, Math.Min(48, maxOverride ?? bin.LiveFolderMaxItems));
            string filterSpec = bin.LiveFolderFilter;
            try
            {
                var dir = new DirectoryInfo(folder);
                // The query is lazy: filtering and sorting run when the loop below enumerates it,
                // so their errors land in the same catch.
                IEnumerable<FileSystemInfo> files = dir.EnumerateFileSystemInfos()
                    .Where(fsi =>
                    {
                        // Hidden and system entries never appear; desktop.ini and thumbs.db are
                        // also dropped by name.
                        if ((fsi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                        {
                            return false;
                        }

                        string name = fsi.Name;
                        if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(name, "thumbs.db", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        // Recent mode considers only shortcuts and filters on the name without
                        // .lnk, so a docx filter matches report.docx.lnk through report.docx.
                        if (recentMode && !name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        string matchName = recentMode ? Path.GetFileNameWithoutExtension(name) : name;
                        return MatchesLiveFolderFilter(matchName, filterSpec);
                    });

                // The default order is newest first by last write time; TypeThenName puts folders
                // before files, each group sorted by name.
                switch (bin.LiveFolderSort)
                {
                    case LiveFolderSortOrder.NameAscending:
                        files = files.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
                        break;
                    case LiveFolderSortOrder.TypeThenName:
                        files = files.OrderByDescending(e => (e.Attributes & FileAttributes.Directory) != 0)
                                     .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
                        break;
                    default:
                        files = files.OrderByDescending(e => e.LastWriteTimeUtc);
                        break;
                }

                // Tracks resolved targets so that two Recent shortcuts to the same file produce
                // one item.
                var seenRecentTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FileSystemInfo fsi in files)
                {
                    // The cap counts kept items, not scanned entries, so skipped shortcuts do not
                    // use up slots.
                    if (items.Count >= safeMax)
                    {
                        break;
                    }

                    string targetPath = fsi.FullName;
                    string displayName = null;
                    if (recentMode && targetPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        // A shortcut is skipped when it cannot be resolved, its target does not
                        // exist, or the target was already added. The Add call comes last, so only
                        // existing targets are recorded.
                        if (!ShortcutService.TryResolveShortcutTarget(targetPath, out string resolvedTarget, out _)
                            || string.IsNullOrWhiteSpace(resolvedTarget)
                            || (!File.Exists(resolvedTarget) && !Directory.Exists(resolvedTarget))
                            || !seenRecentTargets.Add(resolvedTarget))
                        {
                            continue;
                        }

                        targetPath = resolvedTarget;
                        // Trailing separators are trimmed before taking the last segment, so a
                        // folder target like C:\Docs\ shows as Docs rather than an empty name.
                        displayName = Path.GetFileName(resolvedTarget.TrimEnd(
                            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    }

                    BinItem item = BinItem.FromPath(targetPath);
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        item.Name = displayName;
                    }

                    // The id is the string hash of the final target path in eight hex digits with
                    // a live_ prefix, so the same path gives the same id within a run.
                    item.Id = "live_" + targetPath.GetHashCode().ToString("x8");
                    item.IsLiveFolderItem = true;
                    // Live items stay out of open-all, and the flag set above makes
                    // IsItemTargetBroken ignore them.
                    item.IncludeInOpenAll = false;
                    item.Section = recentMode ? "Recent Files" : "Live Folder";
                    items.Add(item);
                }
            }
            catch
            {

            }

            return items;
        }

        /// <summary>
        /// Launches a bin's open-all items in order, bringing an already-running window forward
        /// instead of starting a second copy; targets that are system commands are excluded. When
        /// nothing qualifies but a live folder path is set, that folder opens in Explorer instead
        /// and the event is not raised. Per-item delays are awaited between launches, each capped
        /// at 15 seconds.
        /// </summary>
        public static async Task LaunchBinWorkspaceAsync(BinGroup bin, RunningAppsTaskbarManager runningAppsMgr)
        {
            if (bin == null)
            {
                return;
            }

            var toLaunch = (bin.Items ?? new List<BinItem>())
                .Where(it => it != null
                             && it.IncludeInOpenAll
                             && !BinItem.IsSystemCommand(it.TargetPath))
                .ToList();

            if (toLaunch.Count == 0 && !string.IsNullOrWhiteSpace(bin.LiveFolderPath))
            {
                // The path is expanded and unquoted as in GetLiveFolderItems; recent mode is not
                // considered here.
                string path = Environment.ExpandEnvironmentVariables(bin.LiveFolderPath.Trim().Trim('"'));
                if (Directory.Exists(path))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"\"{path}\"",
                            UseShellExecute = true
                        });
                    }
                    catch
                    {

                    }
                }

                return;
            }

            if (toLaunch.Count > 0)
            {
                try
                {
                    WorkspaceLaunched?.Invoke();
                }
                catch
                {

                }
            }

            foreach (BinItem item in toLaunch)
            {
                // The running-apps manager is optional, and when it is null every item is launched
                // fresh. Only the first matching window is activated.
                List<RunningWindowEntry> existing = runningAppsMgr?.GetRunningWindowsForItem(item);
                if (existing != null && existing.Count > 0)
                {
                    Win32Interop.ActivateAndRestoreWindow(existing[0].Hwnd);
                }
                else
                {
                    // The result is ignored: a failure shows LaunchItem's own dialog, and the loop
                    // carries on.
                    LaunchItem(item);
                }

                if (item.OpenAllDelayMs > 0)
                {
                    // ConfigureAwait(true) keeps the loop on the caller's context, which WPF
                    // dialogs and clipboard calls in LaunchItem need. A delay of 20000 ms waits
                    // 15000.
                    await Task.Delay(Math.Min(15000, item.OpenAllDelayMs)).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Formats a byte count in steps of 1024 up to TB with at most one decimal; zero or
        /// negative gives 0 B. For example, 1023 gives 1023 B, 1536 gives 1.5 KB and 1048576 gives
        /// 1 MB. Larger values stay in TB, so 2^51 bytes gives 2048 TB.
        /// </summary>
        public static string FormatByteSize(long bytes)
        {
            if (bytes <= 0)
            {
                return "0 B";
            }

            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < suffixes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return order == 0
                ? $"{bytes} B"
                : $"{len:0.#} {suffixes[order]}";
        }

        /// <summary>
        /// Opens the item's target with dropped files appended as quoted arguments after the item's
        /// own arguments. Dropped paths that do not exist are discarded, and if none remain nothing
        /// launches. A shortcut target is resolved, so its exe receives the shortcut arguments,
        /// item arguments and files in that order. Packaged apps fall back to LaunchItem, and the
        /// files are not passed to them.
        /// </summary>
        public static bool LaunchItemWithFiles(BinItem item, IEnumerable<string> droppedFiles)
        {
            if (item == null || droppedFiles == null || string.IsNullOrWhiteSpace(item.TargetPath))
            {
                return false;
            }

            // Each kept path is wrapped in one pair of quotes, so C:\My Docs\a.txt stays a single
            // argument.
            var files = droppedFiles
                .Where(f => !string.IsNullOrWhiteSpace(f) && (File.Exists(f) || Directory.Exists(f)))
                .Select(f => $"\"{f.Trim().Trim('"')}\"")
                .ToList();
            if (files.Count == 0)
            {
                return false;
            }

            string quotedPaths = string.Join(" ", files);
            string target = Environment.ExpandEnvironmentVariables(item.TargetPath.Trim());

            try
            {
                string executable = target;
                string arguments = string.IsNullOrWhiteSpace(item.Arguments)
                    ? quotedPaths
                    : item.Arguments.Trim() + " " + quotedPaths;
                string workingDir = item.WorkingDirectory;

                // Resolution applies only to an existing .lnk whose target file exists; otherwise
                // the shortcut itself is started with the item arguments and files.
                if (target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(target)
                    && ShortcutService.TryResolveShortcutTarget(target, out string resolved, out string shortcutArgs)
                    && File.Exists(resolved))
                {
                    executable = resolved;
                    var argParts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(shortcutArgs))
                    {
                        argParts.Add(shortcutArgs.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(item.Arguments))
                    {
                        argParts.Add(item.Arguments.Trim());
                    }

                    argParts.Add(quotedPaths);
                    arguments = string.Join(" ", argParts);

                    if (string.IsNullOrWhiteSpace(workingDir))
                    {
                        // With no configured directory, the resolved exe's folder is used. A
                        // non-shortcut target gets no default directory, unlike in LaunchItem.
                        workingDir = Path.GetDirectoryName(resolved);
                    }
                }
                else if (BinItem.IsPackagedApp(target))
                {
                    return LaunchItem(item);
                }

                var psi = new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = item.RunAsAdmin ? "runas" : string.Empty
                };

                if (!string.IsNullOrWhiteSpace(workingDir) && Directory.Exists(workingDir))
                {
                    psi.WorkingDirectory = workingDir;
                }

                Process.Start(psi);
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // A declined elevation prompt is a cancel, as in LaunchItem, not an error.
                return false;
            }
            catch (Exception ex)
            {
                // Unlike in LaunchItem, the dialog does not show the target path.
                ContentDialogWindow.ShowMessage(Application.Current?.MainWindow,
                    "Unable to Open Dropped Files",
                    $"Could not open files with \"{item.Name}\":\n{ex.Message}",
                    "OK");
                return false;
            }
        }

        /// <summary>
        /// Opens Explorer with the target selected through /select. Nothing happens for blank,
        /// missing or non-path targets, and failures are ignored.
        /// </summary>
        public static void OpenItemLocation(BinItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.TargetPath))
            {
                return;
            }

            string target = Environment.ExpandEnvironmentVariables(item.TargetPath.Trim());
            try
            {
                if (File.Exists(target) || Directory.Exists(target))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{target}\"",
                        UseShellExecute = true
                    });
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Collects launchable apps from the all-users Start Menu first, then the current user's,
        /// then Store apps, de-duplicated by name ignoring case so the first one found wins.
        /// Shortcut names containing uninstall, readme or release notes are skipped. The result is
        /// sorted by name.
        /// </summary>
        public static List<DiscoveredAppEntry> DiscoverStartMenuApps()
        {
            var results = new Dictionary<string, DiscoveredAppEntry>(StringComparer.OrdinalIgnoreCase);
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };

            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    continue;
                }

                try
                {
                    // A failure partway through a root keeps the entries already collected from it
                    // and moves on to the next root.
                    foreach (string file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(file)?.ToLowerInvariant();
                        if (ext != ".lnk" && ext != ".appref-ms")
                        {
                            continue;
                        }

                        string name = Path.GetFileNameWithoutExtension(file);
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        string normalized = name.ToLowerInvariant();
                        if (normalized.Contains("uninstall") || normalized.Contains("readme") ||
                            normalized.Contains("release notes"))
                        {
                            continue;
                        }

                        if (results.ContainsKey(name))
                        {
                            continue;
                        }

                        string dir = Path.GetDirectoryName(file) ?? string.Empty;
                        // Category is the subfolder path under the root: a shortcut in
                        // Programs\Accessories\Tools gets Accessories\Tools, and one at the root
                        // gets Apps.
                        string relative = dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                            ? dir.Substring(root.Length).Trim(Path.DirectorySeparatorChar)
                            : string.Empty;

                        results[name] = new DiscoveredAppEntry
                        {
                            Name = name,
                            ShortcutPath = file,
                            Category = string.IsNullOrWhiteSpace(relative) ? "Apps" : relative
                        };
                    }
                }
                catch
                {

                }
            }

            // Store apps are added after shortcuts, so a shortcut with the same name keeps its
            // entry.
            DiscoverPackagedAppsInto(results);
            return results.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Adds packaged apps through late-bound calls into the Shell.Application COM object,
        /// listing the shell:AppsFolder namespace. It keeps entries whose path contains "!", the
        /// separator in packaged app ids. Per-entry COM objects are released inside the loop, and
        /// the three outer ones are released at the end in reverse order of creation.
        /// </summary>
        private static void DiscoverPackagedAppsInto(Dictionary<string, DiscoveredAppEntry> results)
        {
            object shell = null;
            object appsFolder = null;
            object items = null;
            try
            {
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                {
                    return;
                }

                shell = Activator.CreateInstance(shellType);
                appsFolder = shellType.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod,
                    null, shell, new object[] { "shell:AppsFolder" });
                if (appsFolder == null)
                {
                    return;
                }

                items = appsFolder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod,
                    null, appsFolder, null);
                if (items == null)
                {
                    return;
                }

                Type itemsType = items.GetType();
                // Count is read once, and entries are then fetched by index.
                int count = Convert.ToInt32(itemsType.InvokeMember("Count",
                    System.Reflection.BindingFlags.GetProperty, null, items, null));

                for (int i = 0; i < count; i++)
                {
                    object entry = null;
                    try
                    {
                        entry = itemsType.InvokeMember("Item",
                            System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { i });
                        if (entry == null)
                        {
                            continue;
                        }

                        Type entryType = entry.GetType();
                        string name = entryType.InvokeMember("Name",
                            System.Reflection.BindingFlags.GetProperty, null, entry, null) as string;
                        string path = entryType.InvokeMember("Path",
                            System.Reflection.BindingFlags.GetProperty, null, entry, null) as string;
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path))
                        {
                            continue;
                        }

                        if (!path.Contains("!"))
                        {
                            continue;
                        }

                        string normalized = name.ToLowerInvariant();
                        // Names still in unresolved ms-resource: form are skipped, as are
                        // uninstall entries.
                        if (normalized.Contains("uninstall") || normalized.StartsWith("ms-resource:"))
                        {
                            continue;
                        }

                        if (!results.ContainsKey(name))
                        {
                            results[name] = new DiscoveredAppEntry
                            {
                                Name = name.Trim(),
                                ShortcutPath = @"shell:AppsFolder\" + path.Trim(),
                                Category = "Microsoft Store / Modern App",
                                IsPackagedApp = true
                            };
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        // Each entry is released on every iteration, so a long app list does not
                        // hold one COM reference per entry until the method ends.
                        if (entry != null && System.Runtime.InteropServices.Marshal.IsComObject(entry))
                        {
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(entry);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                // Released in reverse order of creation; each release has its own try, so one
                // failure cannot skip the others.
                if (items != null && System.Runtime.InteropServices.Marshal.IsComObject(items))
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
                    }
                    catch
                    {

                    }
                }

                if (appsFolder != null && System.Runtime.InteropServices.Marshal.IsComObject(appsFolder))
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(appsFolder);
                    }
                    catch
                    {

                    }
                }

                if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
                    }
                    catch
                    {

                    }
                }
            }
        }
    }
}
