/*
 * Keeps the app's settings on disk and in memory. The constructor fixes a base folder under local
 * app data, or one the caller gives, and ResolveStoragePaths picks the active folder for
 * config.json and Icons: a folder named in a pointer file, or else the base folder. Load fills
 * Current from config.json or builds and saves a starter config. Save writes Current through a
 * temporary file after a throttled backup snapshot, then applies the startup entry and Explorer
 * menu from Current. Most failures are swallowed and reported only through a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using WinBins.Models;

namespace WinBins.Services
{
    public class ConfigService
    {
        private const string RunRegistryKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Serves both as the base folder name under local app data and as the value name in the
        /// registry Run key.
        /// </summary>
        private const string RunRegistryValueName = "WinBins";
        /// <summary>
        /// Pointer file kept in the base folder; its trimmed text, with environment variables
        /// expanded, names the sync folder.
        /// </summary>
        private const string SyncPointerFileName = "sync_folder.txt";
        /// <summary>
        /// After each new snapshot, files beyond the newest five by last write time are deleted.
        /// </summary>
        private const int MaxAutoBackupSnapshots = 5;
        /// <summary>
        /// A non-forced snapshot is skipped when the previous one was taken less than this many
        /// minutes earlier.
        /// </summary>
        private const double AutoBackupIntervalMinutes = 5d;

        public string BaseAppDataFolder { get; }
        public string AppDataFolder { get; private set; }
        public string IconsFolder { get; private set; }
        public string ShortcutsFolder { get; private set; }
        public string BackupsFolder { get; private set; }
        public string ConfigFilePath { get; private set; }
        public string CustomSyncFolder { get; private set; }

        /// <summary>
        /// True only while ResolveStoragePaths found a usable folder through the pointer file.
        /// </summary>
        public bool IsUsingCustomSyncFolder
        {
            get { return !string.IsNullOrWhiteSpace(CustomSyncFolder); }
        }

        /// <summary>
        /// Null until Load runs; Save and ApplyProfile return false while it is null.
        /// </summary>
        public AppConfig Current { get; private set; }

        /// <summary>
        /// Raised by Save when notify is true, and after a sync folder switch or reset; handlers
        /// run on the calling thread.
        /// </summary>
        public event Action ConfigChanged;

        /// <summary>
        /// Starts at MinValue so the first non-forced snapshot of an instance is never throttled;
        /// it is held only in memory.
        /// </summary>
        private DateTime _lastAutoBackupUtc = DateTime.MinValue;

        public ConfigService(string explicitBaseFolder = null)
        {
            BaseAppDataFolder = !string.IsNullOrWhiteSpace(explicitBaseFolder)
                ? explicitBaseFolder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunRegistryValueName);
            Directory.CreateDirectory(BaseAppDataFolder);

            // Shortcuts and backups stay in the base folder; only config.json and Icons move with
            // a sync folder.
            ShortcutsFolder = Path.Combine(BaseAppDataFolder, "Shortcuts");
            Directory.CreateDirectory(ShortcutsFolder);

            BackupsFolder = Path.Combine(BaseAppDataFolder, "backups");
            Directory.CreateDirectory(BackupsFolder);

            // Must come after BaseAppDataFolder is set, because it looks for the pointer file
            // there.
            ResolveStoragePaths();
        }

        private void ResolveStoragePaths()
        {
            string pointerPath = Path.Combine(BaseAppDataFolder, SyncPointerFileName);
            string syncFolder = null;

            // A missing, blank or unreadable pointer, or a target that cannot be created, falls
            // back to the base folder.
            if (File.Exists(pointerPath))
            {
                try
                {
                    string candidate = Environment.ExpandEnvironmentVariables(File.ReadAllText(pointerPath, Encoding.UTF8).Trim());
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        // The target is created if absent, so a pointer to a folder that does not
                        // exist yet still becomes the sync folder.
                        Directory.CreateDirectory(candidate);
                        if (Directory.Exists(candidate))
                        {
                            // Stored as a full path, so a relative pointer resolves against the
                            // process's current directory.
                            syncFolder = Path.GetFullPath(candidate);
                        }
                    }
                }
                catch
                {
                    syncFolder = null;
                }
            }

            CustomSyncFolder = syncFolder;
            // With no sync folder, AppDataFolder equals BaseAppDataFolder and
            // IsUsingCustomSyncFolder is false.
            AppDataFolder = syncFolder ?? BaseAppDataFolder;
            IconsFolder = Path.Combine(AppDataFolder, "Icons");
            ConfigFilePath = Path.Combine(AppDataFolder, "config.json");
            Directory.CreateDirectory(AppDataFolder);
            Directory.CreateDirectory(IconsFolder);
        }

        /// <summary>
        /// Moves config.json and Icons to targetFolder, reloads from there and raises
        /// ConfigChanged. Returns false for a blank path or any exception. Pointing at the base
        /// folder removes the pointer file instead of writing one.
        /// </summary>
        public bool SetSyncFolder(string targetFolder, bool copyCurrentIfTargetEmpty = true)
        {
            if (string.IsNullOrWhiteSpace(targetFolder))
            {
                return false;
            }

            try
            {
                string fullTarget = Path.GetFullPath(Environment.ExpandEnvironmentVariables(targetFolder.Trim()));
                Directory.CreateDirectory(fullTarget);

                string targetIcons = Path.Combine(fullTarget, "Icons");
                Directory.CreateDirectory(targetIcons);

                string targetConfig = Path.Combine(fullTarget, "config.json");
                string currentConfig = ConfigFilePath;
                string currentIcons = IconsFolder;

                // Seeding happens only when the target has no config.json, so a config already in
                // that folder is adopted rather than overwritten; icons already in the target are
                // kept.
                if (copyCurrentIfTargetEmpty && !File.Exists(targetConfig) && File.Exists(currentConfig))
                {
                    File.Copy(currentConfig, targetConfig, true);
                    if (Directory.Exists(currentIcons))
                    {
                        foreach (string iconFile in Directory.GetFiles(currentIcons))
                        {
                            string destination = Path.Combine(targetIcons, Path.GetFileName(iconFile));
                            if (!File.Exists(destination))
                            {
                                // An icon that fails to copy is skipped so the switch still
                                // completes.
                                try
                                {
                                    File.Copy(iconFile, destination, false);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                string pointerPath = Path.Combine(BaseAppDataFolder, SyncPointerFileName);
                // Case and trailing backslashes are ignored, so a target typed with a final
                // backslash still matches the base folder.
                if (string.Equals(fullTarget.TrimEnd('\\'), BaseAppDataFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(pointerPath))
                    {
                        File.Delete(pointerPath);
                    }
                }
                else
                {
                    File.WriteAllText(pointerPath, fullTarget, Encoding.UTF8);
                }

                // Paths are re-resolved before Load so Load reads the new folder's config.json; if
                // none is readable there, Load writes a starter config into it.
                ResolveStoragePaths();
                Load();
                ConfigChanged?.Invoke();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike SetSyncFolder, this copies the sync folder's config.json and icons back over
        /// those in the base folder, so settings edited in the sync folder carry over. Any
        /// exception ends the reset silently.
        /// </summary>
        public void ResetSyncFolderToDefault()
        {
            try
            {
                string pointerPath = Path.Combine(BaseAppDataFolder, SyncPointerFileName);
                // Captured before ResolveStoragePaths changes them, so the old sync-folder paths
                // are still known afterwards.
                string previousConfig = ConfigFilePath;
                string previousIcons = IconsFolder;

                if (File.Exists(pointerPath))
                {
                    File.Delete(pointerPath);
                }

                ResolveStoragePaths();

                // Skipped when no sync folder was active, since the old and new config paths are
                // then equal.
                if (!string.IsNullOrEmpty(previousConfig)
                    && !string.Equals(previousConfig, ConfigFilePath, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(previousConfig))
                {
                    try
                    {
                        File.Copy(previousConfig, ConfigFilePath, true);
                    }
                    catch
                    {
                    }

                    if (Directory.Exists(previousIcons))
                    {
                        foreach (string iconFile in Directory.GetFiles(previousIcons))
                        {
                            string destination = Path.Combine(IconsFolder, Path.GetFileName(iconFile));
                            try
                            {
                                File.Copy(iconFile, destination, true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                Load();
                ConfigChanged?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing file, or any read or parse failure, replaces Current with the starter config
        /// and saves it. A corrupt config.json is therefore overwritten; Save snapshots it first
        /// unless a snapshot was taken within five minutes.
        /// </summary>
        public AppConfig Load()
        {
            if (File.Exists(ConfigFilePath))
            {
                try
                {
                    // Reading all bytes first closes the file before deserializing.
                    using (var stream = new MemoryStream(File.ReadAllBytes(ConfigFilePath)))
                    {
                        var config = new DataContractJsonSerializer(typeof(AppConfig)).ReadObject(stream) as AppConfig;
                        if (config != null)
                        {
                            config.EnsureDefaults();
                            Current = config;
                            // Only re-asserts an enabled Run entry; Save handles both enabling and
                            // removal.
                            if (Current.LaunchAtStartup)
                            {
                                ApplyStartupSetting(true);
                            }
                            return Current;
                        }
                    }
                }
                catch
                {
                }
            }

            Current = CreateDefaultStarterConfig();
            Save(true);
            return Current;
        }

        /// <summary>
        /// Returns false when config.json could not be written. Current, the Run entry, the
        /// Explorer menu and ConfigChanged still follow the in-memory state.
        /// </summary>
        public bool Save(bool notify = true, bool createAutoBackupSnapshot = true)
        {
            // Returns false without side effects until Load has set Current.
            if (Current == null)
            {
                return false;
            }

            Current.EnsureDefaults();

            bool saved = false;
            try
            {
                // The snapshot captures the previous file before it is replaced, subject to the
                // five-minute throttle.
                if (createAutoBackupSnapshot && File.Exists(ConfigFilePath))
                {
                    CreateAutoBackupSnapshot(false);
                }

                // Writing to a .tmp file first means a serialization failure leaves the existing
                // config.json intact; only the delete and move below touch it.
                string tempPath = ConfigFilePath + ".tmp";
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(fileStream, Encoding.UTF8, true, true, "  "))
                {
                    new DataContractJsonSerializer(typeof(AppConfig)).WriteObject(writer, Current);
                    writer.Flush();
                }

                if (File.Exists(ConfigFilePath))
                {
                    File.Delete(ConfigFilePath);
                }
                // File.Move fails if the destination exists, hence the delete above.
                File.Move(tempPath, ConfigFilePath);
                saved = true;
            }
            catch
            {
            }

            // Every Save rewrites or removes the Run value to match LaunchAtStartup.
            ApplyStartupSetting(Current.LaunchAtStartup);
            ShellContextMenuService.SyncExplorerContextMenu(Current);

            if (notify)
            {
                ConfigChanged?.Invoke();
            }
            return saved;
        }

        /// <summary>
        /// Copies config.json into the backups folder under a name stamped with local time, then
        /// prunes to the five newest. force bypasses the interval; any error is swallowed.
        /// </summary>
        public void CreateAutoBackupSnapshot(bool force = false)
        {
            try
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }

                DateTime nowUtc = DateTime.UtcNow;
                if (!force && (nowUtc - _lastAutoBackupUtc).TotalMinutes < AutoBackupIntervalMinutes)
                {
                    return;
                }

                Directory.CreateDirectory(BackupsFolder);
                // The stamp has one-second resolution, so two snapshots in the same second share a
                // name and the later copy overwrites the earlier.
                string fileName = string.Format("config_{0:yyyyMMdd_HHmmss}.json", DateTime.Now);
                string snapshotPath = Path.Combine(BackupsFolder, fileName);
                File.Copy(ConfigFilePath, snapshotPath, true);
                // The throttle clock advances only after a successful copy.
                _lastAutoBackupUtc = nowUtc;

                FileInfo[] snapshots = new DirectoryInfo(BackupsFolder).GetFiles("config_*.json");
                // Sorted newest first, so indices from MaxAutoBackupSnapshots on are the oldest;
                // with 7 files, indices 5 and 6 are deleted.
                Array.Sort(snapshots, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = MaxAutoBackupSnapshots; i < snapshots.Length; i++)
                {
                    try
                    {
                        snapshots[i].Delete();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns snapshots newest first, or an empty list when the folder is missing or cannot be
        /// read.
        /// </summary>
        public List<FileInfo> ListAutoBackupSnapshots()
        {
            var result = new List<FileInfo>();
            try
            {
                if (!Directory.Exists(BackupsFolder))
                {
                    return result;
                }

                FileInfo[] snapshots = new DirectoryInfo(BackupsFolder).GetFiles("config_*.json");
                Array.Sort(snapshots, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                result.AddRange(snapshots);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Checks that the file deserializes as an AppConfig, forces a snapshot of the current
        /// config so the restore can be undone, then overwrites config.json, reloads and saves.
        /// </summary>
        public bool RestoreAutoBackupSnapshot(string snapshotFilePath)
        {
            if (string.IsNullOrWhiteSpace(snapshotFilePath) || !File.Exists(snapshotFilePath))
            {
                return false;
            }

            try
            {
                byte[] content = File.ReadAllBytes(snapshotFilePath);
                using (var stream = new MemoryStream(content))
                {
                    if (!(new DataContractJsonSerializer(typeof(AppConfig)).ReadObject(stream) is AppConfig))
                    {
                        return false;
                    }
                }

                CreateAutoBackupSnapshot(true);
                File.WriteAllBytes(ConfigFilePath, content);
                Load();
                // Save re-applies startup and Explorer menu state and raises ConfigChanged; its
                // own snapshot is throttled because one was just forced.
                Save(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank id or "all" in any case clears the active profile and enables every bin.
        /// Otherwise the first profile whose Id or Name matches, ignoring case, decides which bins
        /// are enabled. Returns false if Current is null or no profile matches.
        /// </summary>
        public bool ApplyProfile(string profileIdOrAll)
        {
            if (Current == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(profileIdOrAll) || string.Equals(profileIdOrAll, "all", StringComparison.OrdinalIgnoreCase))
            {
                Current.ActiveProfileId = string.Empty;
                foreach (BinGroup bin in Current.Bins)
                {
                    bin.IsEnabledOnTaskbar = true;
                }
                Save(true);
                return true;
            }

            BinProfile profile = Current.Profiles?.Find(p =>
                string.Equals(p.Id, profileIdOrAll, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Name, profileIdOrAll, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                return false;
            }

            Current.ActiveProfileId = profile.Id;
            // Bins whose Id is not listed are disabled, and a null list disables every bin;
            // matching ignores case, so a listed "Essentials" enables the bin with Id essentials.
            var enabledIds = new HashSet<string>(profile.EnabledBinIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (BinGroup bin in Current.Bins)
            {
                bin.IsEnabledOnTaskbar = enabledIds.Contains(bin.Id);
            }
            Save(true);
            return true;
        }

        /// <summary>
        /// Writes or removes the current user's Run value; a missing Run key or any registry error
        /// leaves it unchanged.
        /// </summary>
        public void ApplyStartupSetting(bool enabled)
        {
            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RunRegistryKeyPath, true))
                {
                    if (runKey == null)
                    {
                        return;
                    }

                    if (enabled)
                    {
                        string exePath = Assembly.GetExecutingAssembly().Location;
                        // The path is quoted so paths with spaces survive, and --background is
                        // passed to the started process.
                        runKey.SetValue(RunRegistryValueName, "\"" + exePath + "\" --background");
                    }
                    else if (runKey.GetValue(RunRegistryValueName) != null)
                    {
                        runKey.DeleteValue(RunRegistryValueName, false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one enabled bin, essentials, with four columns, holding only the standard tools
        /// and user folders that exist on this machine.
        /// </summary>
        private static AppConfig CreateDefaultStarterConfig()
        {
            var config = new AppConfig
            {
                ClosePopupOnLaunch = true,
                MinimizeToTrayOnClose = true,
                LaunchAtStartup = false
            };

            var essentials = new BinGroup
            {
                Id = "essentials",
                Name = "Essentials",
                IconMode = BinIconMode.GridMosaic,
                Columns = 4,
                IsEnabledOnTaskbar = true
            };

            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

            TryAddStarterItem(essentials.Items, "File Explorer", Path.Combine(windowsFolder, "explorer.exe"));
            if (Directory.Exists(downloads))
            {
                TryAddStarterItem(essentials.Items, "Downloads", downloads);
            }
            if (Directory.Exists(documents))
            {
                TryAddStarterItem(essentials.Items, "Documents", documents);
            }
            TryAddStarterItem(essentials.Items, "Notepad", Path.Combine(systemFolder, "notepad.exe"));
            TryAddStarterItem(essentials.Items, "Calculator", Path.Combine(systemFolder, "calc.exe"));
            TryAddStarterItem(essentials.Items, "Command Prompt", Path.Combine(systemFolder, "cmd.exe"));
            if (Directory.Exists(desktop))
            {
                TryAddStarterItem(essentials.Items, "Desktop", desktop);
            }

            config.Bins.Add(essentials);
            return config;
        }

        /// <summary>
        /// Paths that exist neither as a file nor as a folder are skipped; the given name replaces
        /// whatever FromPath set.
        /// </summary>
        private static void TryAddStarterItem(List<BinItem> items, string name, string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                BinItem item = BinItem.FromPath(path);
                item.Name = name;
                items.Add(item);
            }
        }
    }
}
