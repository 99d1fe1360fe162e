/*
 * Exercises three IconService jobs. The first is the signature that decides when a bin's icon is
 * rebuilt; the second is the per-bin .ico file written to the config's icons folder; the third is
 * favicon lookup from a web page. The file test drives EnsureBinIcoFile through an unchanged and a
 * changed revision, then exports a backup to see which icons travel with it. The favicon test
 * serves a page and two PNGs from a local HttpListener.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using WinBins.Models;
using WinBins.Services;
using Xunit;

namespace WinBins.Tests
{
    public class IconServiceTests
    {
        [Fact]
        public void IconSignatureFollowsIconSettingsNotName()
        {
            var bin = new BinGroup { Name = "Work" };
            string signature = IconService.ComputeIconSignature(bin);
            // Applies one edit, reports whether the signature moved, and keeps the new signature
            // as the baseline, so each assertion below sees only its own edit's effect.
            Func<Action<BinGroup>, bool> changes = edit =>
            {
                edit(bin);
                string next = IconService.ComputeIconSignature(bin);
                bool changed = next != signature;
                signature = next;
                return changed;
            };

            Assert.False(changes(b => b.Name = "Renamed"));
            Assert.True(changes(b => b.IconRevision++));
            Assert.True(changes(b => b.IconMode = BinIconMode.Grid3x3));
            Assert.True(changes(b => b.ShowMosaicBackplate = true));
            Assert.True(changes(b => b.AccentColorHex = "#F43F5E"));
            Assert.True(changes(b => b.CustomIconPath = @"C:\icons\work.ico"));
            Assert.True(changes(b => b.CustomIconIndex = 3));
            Assert.True(changes(b => b.BadgeText = "W"));
            // The accent is drawn only with the backplate or the monogram, so elsewhere it
            // rebuilds nothing, as the manager's accent swatches expect.
            Assert.True(changes(b => b.ShowMosaicBackplate = false));
            Assert.False(changes(b => b.AccentColorHex = "#10B981"));
        }

        [Fact]
        public void BinIcoFileIsWrittenToIconsFolderAndLeftOutOfExport()
        {
            var config = new ConfigService(ConfigServiceTests.NewFolder());
            config.Load();
            string logo = Path.Combine(ConfigServiceTests.NewFolder(), "logo.png");
            // The web item uses this PNG as its custom icon, and the export at the end is expected
            // to carry it as Icons/logo.png.
            using (var bitmap = new Bitmap(40, 40))
            {
                bitmap.Save(logo, ImageFormat.Png);
            }
            BinGroup bin = config.Current.Bins[0];
            bin.Items.Add(new BinItem { Name = "Site", TargetPath = "https://example.org", Kind = BinItemKind.WebUrl, CustomIconPath = logo });
            bin.Items.Add(BinItem.FromSnippet("Sig", "Best regards"));
            var icons = new IconService(config);

            // The name starts with bin_, the bin's Id and an underscore. The export check below
            // relies on that prefix to spot generated bin icons.
            string icoPath = icons.EnsureBinIcoFile(bin);
            Assert.Equal(config.IconsFolder, Path.GetDirectoryName(icoPath));
            Assert.StartsWith("bin_" + bin.Id + "_", Path.GetFileName(icoPath));
            byte[] ico = File.ReadAllBytes(icoPath);
            // ICONDIR: reserved 0, type 1 (icon), six sizes.
            Assert.Equal(new byte[] { 0, 0, 1, 0, 6, 0 }, ico.Take(6).ToArray());

            // The file is written again only once the icon changed, then under a new name, since
            // Explorer caches icons by path; the old file stays for the shortcuts that use it.
            var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Backdating the write time shows whether a second call with no change rewrites the
            // file: the path and the old time must both survive.
            File.SetLastWriteTimeUtc(icoPath, old);
            Assert.Equal(icoPath, icons.EnsureBinIcoFile(bin));
            Assert.Equal(old, File.GetLastWriteTimeUtc(icoPath));
            bin.IconRevision++;
            string changed = icons.EnsureBinIcoFile(bin);
            Assert.NotEqual(icoPath, changed);
            Assert.True(File.Exists(changed));
            Assert.True(File.Exists(icoPath));

            string archive = Path.Combine(ConfigServiceTests.NewFolder(), "backup.bins");
            // The export must succeed, with its error text as the failure message. It must keep
            // the item's custom logo and contain no generated bin_ file, old or new.
            Assert.True(BackupSyncService.ExportBackupArchive(config, archive, out string error), error);
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "Icons/logo.png");
                Assert.DoesNotContain(zip.Entries, e => e.Name.StartsWith("bin_", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void FaviconFetchTakesTheLargestDeclaredIcon()
        {
            var config = new ConfigService(ConfigServiceTests.NewFolder());
            config.Load();
            // FreePort picks a loopback port that was free a moment earlier, and the listener
            // claims it for the page URL.
            string page = "http://127.0.0.1:" + UpdateCheckTests.FreePort() + "/";
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(page);
                server.Start();
                // The first link's largest size is 192 px, more than the second link's 64 px.
                Task.Run(() =>
                {
                    // Answers each request on a background task while the listener runs. The root
                    // path gets the HTML with two icon links, and any other path gets a PNG whose
                    // width tells the two apart: 192 for /a.png, 64 otherwise.
                    while (server.IsListening)
                    {
                        HttpListenerContext context = server.GetContext();
                        string path = context.Request.Url.AbsolutePath;
                        byte[] body = Encoding.UTF8.GetBytes("<link rel=\"icon\" sizes=\"16x16 32x32 192x192\" href=\"/a.png\"><link rel=\"icon\" sizes=\"64x64\" href=\"/b.png\">");
                        if (path != "/")
                        {
                            using (var bitmap = new Bitmap(path == "/a.png" ? 192 : 64, 16))
                            using (var png = new MemoryStream())
                            {
                                bitmap.Save(png, ImageFormat.Png);
                                body = png.ToArray();
                            }
                        }
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                var saved = new TaskCompletionSource<string>();
                // The fetch reports the saved file's path through the callback, which completes
                // the task.
                new IconService(config).TryFetchWebsiteFaviconAsync(new BinItem { TargetPath = page, Kind = BinItemKind.WebUrl }, saved.SetResult);
                // Waits up to 20 seconds. A width of 192 proves the link declaring 192x192 was
                // chosen over the 64x64 one.
                Assert.True(saved.Task.Wait(20000));
                using (var icon = new Bitmap(saved.Task.Result))
                {
                    Assert.Equal(192, icon.Width);
                }
            }
        }
    }
}
