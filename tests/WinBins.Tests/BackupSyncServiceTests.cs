/*
 * Round-trips a backup archive between two temporary ConfigService folders and checks what the
 * import rebuilds: settings, bundled icons and a pre-import snapshot. It also checks the refusals
 * for an unwritable config and for an archive with no config.json. A fresh folder loads the single
 * starter bin with id essentials, and both tests depend on it.
 */
using System.IO;
using System.Linq;
using WinBins.Models;
using WinBins.Services;
using Xunit;

namespace WinBins.Tests
{
    public class BackupSyncServiceTests
    {
        [Fact]
        public void ExportedBackupImportsIntoFreshFolder()
        {
            var source = new ConfigService(ConfigServiceTests.NewFolder());
            source.Load();
            string externalIcon = Path.Combine(ConfigServiceTests.NewFolder(), "logo.png");
            File.WriteAllText(externalIcon, "png");
            // kept.png is referenced by nothing, while bin_essentials.ico is named after the
            // starter bin; the asserts below expect only the first to reach the target.
            File.WriteAllText(Path.Combine(source.IconsFolder, "kept.png"), "png");
            File.WriteAllText(Path.Combine(source.IconsFolder, "bin_essentials.ico"), "ico");
            source.Current.Bins[0].Name = "Exported";
            source.Current.Bins[0].CustomIconPath = externalIcon;
            string archive = Path.Combine(ConfigServiceTests.NewFolder(), "backup.bins");

            Assert.True(BackupSyncService.ExportBackupArchive(source, archive, out string exportError), exportError);
            // With the original deleted after export, the import can only fill the icon path from
            // the copy inside the archive.
            File.Delete(externalIcon);

            var target = new ConfigService(ConfigServiceTests.NewFolder());
            target.Load();
            Assert.True(BackupSyncService.ImportBackupArchive(target, archive, out string importError), importError);

            // Single holds only if the import replaces the target's starter bin instead of adding
            // to it.
            BinGroup bin = target.Current.Bins.Single();
            Assert.Equal("Exported", bin.Name);
            // The icon whose original is gone now points at the bundled copy.
            Assert.Equal(Path.Combine(target.IconsFolder, "logo.png"), bin.CustomIconPath);
            Assert.True(File.Exists(Path.Combine(target.IconsFolder, "kept.png")));
            Assert.False(File.Exists(Path.Combine(target.IconsFolder, "bin_essentials.ico")));
            // Reloading through a new ConfigService shows the rewritten icon path reached disk,
            // not just memory.
            Assert.Equal(Path.Combine(target.IconsFolder, "logo.png"), new ConfigService(target.BaseAppDataFolder).Load().Bins[0].CustomIconPath);
            // The config in place before the import was snapshotted before it was overwritten.
            Assert.Contains(target.ListAutoBackupSnapshots(), f => File.ReadAllText(f.FullName).Contains("Essentials"));

            // A config.json that cannot be written fails the export instead of archiving old settings.
            Directory.CreateDirectory(source.ConfigFilePath + ".tmp");
            // The directory occupying config.json.tmp blocks that write, and the error text has to
            // name config.json.
            Assert.False(BackupSyncService.ExportBackupArchive(source, archive, out string failedError));
            Assert.Contains("config.json", failedError);
        }

        [Fact]
        public void ImportRefusesArchiveWithoutConfig()
        {
            var target = new ConfigService(ConfigServiceTests.NewFolder());
            target.Load();
            string archive = Path.Combine(ConfigServiceTests.NewFolder(), "empty.bins");
            using (var zip = System.IO.Compression.ZipFile.Open(archive, System.IO.Compression.ZipArchiveMode.Create))
            {
                // The archive holds one icon entry and no config.json.
                zip.CreateEntry("Icons/x.png");
            }

            Assert.False(BackupSyncService.ImportBackupArchive(target, archive, out string error));
            Assert.Contains("config.json", error);
            // The refused import leaves the target's starter bin in place.
            Assert.Equal("essentials", target.Current.Bins.Single().Id);
        }
    }
}
