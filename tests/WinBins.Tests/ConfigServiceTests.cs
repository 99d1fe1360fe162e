/*
 * Exercises ConfigService against throwaway folders under the temp path: save and reload, and
 * recovery from broken or older JSON. It also covers profile switching, timed snapshots, moving
 * the config to a sync folder and back, and the startup entry in the current user's registry Run
 * key. Each test builds its own service. A second ConfigService on the same folder acts as the
 * next program start, so what it reads is what reached disk.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WinBins.Models;
using WinBins.Services;
using Xunit;

// Every Save rewrites the same registry values, so tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinBins.Tests
{
    public class ConfigServiceTests
    {
        internal static string NewFolder()
        {
            // A new GUID-named folder on each call, so tests never read one another's config.
            string dir = Path.Combine(Path.GetTempPath(), "wb_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SavedConfigLoadsBack()
        {
            string dir = NewFolder();
            var service = new ConfigService(dir);
            service.Load();
            var bin = new BinGroup { Name = "Work", Columns = 6, Density = BinFlyoutDensity.Compact };
            bin.Items.Add(BinItem.FromSnippet("Sig", "Best regards"));
            service.Current.Bins.Add(bin);
            service.Current.Profiles.Add(new BinProfile { Name = "Evening" });
            service.Current.TileIconSize = 48;
            service.Save();

            // A second service on the same folder reads only what Save wrote, so every assert
            // below checks the file rather than the in-memory object.
            var again = new ConfigService(dir);
            again.Load();
            BinGroup loaded = again.Current.Bins.Single(b => b.Id == bin.Id);
            Assert.Equal("Work", loaded.Name);
            Assert.Equal(6, loaded.Columns);
            Assert.Equal(BinFlyoutDensity.Compact, loaded.Density);
            // A snippet keeps its text in Arguments.
            Assert.Equal("Best regards", loaded.Items[0].Arguments);
            Assert.Equal("Evening", again.Current.Profiles.Single().Name);
            Assert.Equal(48, again.Current.TileIconSize);
        }

        [Fact]
        public void UnreadableConfigGivesTheStarterConfig()
        {
            string dir = NewFolder();
            // Text that is not valid JSON at all.
            File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");
            var service = new ConfigService(dir);

            AppConfig config = service.Load();

            Assert.Equal("essentials", config.Bins.Single().Id);
            Assert.True(config.Bins[0].IsEnabledOnTaskbar);
            // The starter config is written out at once, so the next start reads it.
            Assert.Equal("essentials", new ConfigService(dir).Load().Bins.Single().Id);
        }

        [Fact]
        public void OlderConfigLoadsWithDefaultsAndRepairedRanges()
        {
            string dir = NewFolder();
            // Worked input: opacity 5 comes back as 15 and icon size 33 as 32. Columns 0 becomes
            // 4, and MaxRows 40 and LiveFolderMaxItems 0 both become 12. The first bin's items are
            // one without an Id, two sharing Id d, and a null; the second bin has a null Id and
            // null Items.
            File.WriteAllText(Path.Combine(dir, "config.json"),
                "{\"FlyoutOpacityPercent\":5,\"TileIconSize\":33,\"Bins\":[{\"Name\":\"A\",\"Columns\":0,\"MaxRows\":40," +
                "\"LiveFolderMaxItems\":0,\"Items\":[{\"Name\":\"x\"},{\"Id\":\"d\"},{\"Id\":\"d\"},null]},{\"Id\":null,\"Items\":null}]}");

            AppConfig config = new ConfigService(dir).Load();

            Assert.Equal(15, config.FlyoutOpacityPercent);
            Assert.Equal(32, config.TileIconSize);
            Assert.True(config.SendDiagnosticsAndUsage);
            Assert.NotNull(config.Profiles);
            BinGroup bin = config.Bins[0];
            Assert.Equal(4, bin.Columns);
            Assert.Equal(12, bin.MaxRows);
            Assert.Equal(12, bin.LiveFolderMaxItems);
            // Fields absent from the JSON take their defaults: TaskbarOrder int.MaxValue and
            // badges on.
            Assert.Equal(int.MaxValue, bin.TaskbarOrder);
            Assert.True(bin.ShowNotificationBadges);
            // The null entry is dropped, leaving 3, and the missing and duplicate ids are replaced
            // so all three are distinct and non-blank.
            Assert.Equal(3, bin.Items.Count);
            Assert.Equal(3, bin.Items.Select(i => i.Id).Distinct().Count(id => !string.IsNullOrWhiteSpace(id)));
            Assert.False(string.IsNullOrWhiteSpace(config.Bins[1].Id));
            Assert.NotNull(config.Bins[1].Items);
        }

        [Fact]
        public void ApplyProfileEnablesItsBinsAndAllEnablesEvery()
        {
            var service = new ConfigService(NewFolder());
            service.Load();
            var work = new BinGroup { Name = "Work" };
            service.Current.Bins.Add(work);
            var profile = new BinProfile { Name = "Focus" };
            // Storing the id upper-cased and applying by a lower-cased name shows that both the
            // profile name and the bin ids are matched without regard to case.
            profile.EnabledBinIds.Add(work.Id.ToUpperInvariant());
            service.Current.Profiles.Add(profile);

            Assert.True(service.ApplyProfile("focus"));
            Assert.Equal(profile.Id, service.Current.ActiveProfileId);
            Assert.True(work.IsEnabledOnTaskbar);
            // The starter bin is not listed in the profile, so applying it turns that bin off.
            Assert.False(service.Current.Bins[0].IsEnabledOnTaskbar);

            // An unknown name returns false and leaves the active profile as it was.
            Assert.False(service.ApplyProfile("nope"));
            Assert.Equal(profile.Id, service.Current.ActiveProfileId);

            // ALL is a reserved name: every bin is enabled and the active profile id is cleared to
            // an empty string.
            Assert.True(service.ApplyProfile("ALL"));
            Assert.Equal(string.Empty, service.Current.ActiveProfileId);
            Assert.All(service.Current.Bins, b => Assert.True(b.IsEnabledOnTaskbar));
        }

        [Fact]
        public void SnapshotKeepsNewestFiveAndRestores()
        {
            var service = new ConfigService(NewFolder());
            service.Load();
            service.Current.Bins[0].Name = "Before";
            service.Save();
            for (int i = 1; i <= 6; i++)
            {
                // Six older snapshot files, each given a write time one day apart far in the past,
                // so they sort before the snapshot taken next.
                string old = Path.Combine(service.BackupsFolder, $"config_2000010{i}_000000.json");
                File.WriteAllText(old, "{}");
                File.SetLastWriteTimeUtc(old, new DateTime(2000, 1, i, 0, 0, 0, DateTimeKind.Utc));
            }

            service.CreateAutoBackupSnapshot(force: true);
            service.Current.Bins[0].Name = "After";
            service.Save();

            var snapshots = service.ListAutoBackupSnapshots();
            // Six planted files plus one forced snapshot make seven, and five remain, so the
            // oldest two are pruned. The first one listed is the forced snapshot holding the name
            // Before.
            Assert.Equal(5, snapshots.Count);
            Assert.True(service.RestoreAutoBackupSnapshot(snapshots[0].FullName));
            Assert.Equal("Before", service.Current.Bins[0].Name);

            // A file that is no config is refused before config.json is touched.
            string broken = Path.Combine(service.BackupsFolder, "broken.json");
            File.WriteAllText(broken, "[1,2");
            Assert.False(service.RestoreAutoBackupSnapshot(broken));
            // A fresh load shows the file on disk still holds Before.
            Assert.Equal("Before", new ConfigService(service.BaseAppDataFolder).Load().Bins[0].Name);
        }

        [Fact]
        public void SyncFolderMovesConfigAndBack()
        {
            string baseDir = NewFolder();
            string syncDir = Path.Combine(NewFolder(), "Sync");
            var service = new ConfigService(baseDir);
            service.Load();
            service.Current.Bins[0].Name = "Synced";
            service.Save();
            File.WriteAllText(Path.Combine(service.IconsFolder, "a.png"), "png");

            // SetSyncFolder copies the Icons folder along with the config and repoints
            // ConfigFilePath at the new folder.
            Assert.True(service.SetSyncFolder(syncDir));
            Assert.True(service.IsUsingCustomSyncFolder);
            Assert.Equal(Path.Combine(syncDir, "config.json"), service.ConfigFilePath);
            Assert.True(File.Exists(Path.Combine(syncDir, "Icons", "a.png")));
            // A new start follows the pointer.
            Assert.Equal("Synced", new ConfigService(baseDir).Load().Bins[0].Name);

            // This save goes to the sync folder, and the in-memory config must still hold the edit
            // after the reset.
            service.Current.Bins[0].Name = "Edited in sync";
            service.Save();
            service.ResetSyncFolderToDefault();
            Assert.False(service.IsUsingCustomSyncFolder);
            Assert.Equal(Path.Combine(baseDir, "config.json"), service.ConfigFilePath);
            Assert.Equal("Edited in sync", service.Current.Bins[0].Name);
        }

        [Fact]
        public void LaunchAtStartupWritesAndRemovesRunValue()
        {
            const string runPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Makes sure the Run key exists, so OpenSubKey below does not return null on a machine
            // without it.
            Registry.CurrentUser.CreateSubKey(runPath).Dispose();
            var service = new ConfigService(NewFolder());
            service.Load();

            service.Current.LaunchAtStartup = true;
            service.Save();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runPath))
            {
                // Only the end of the value is checked: a closing quote and the --background
                // switch, not the executable path itself.
                Assert.EndsWith("\" --background", (string)run.GetValue("WinBins"));
            }

            service.Current.LaunchAtStartup = false;
            service.Save();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runPath))
            {
                // Turning the setting off and saving deletes the value rather than leaving it
                // empty.
                Assert.Null(run.GetValue("WinBins"));
            }
        }
    }
}
