/*
 * Covers two LauncherService parts: listing a live folder's contents as bin items, and spotting
 * duplicate items or targets that no longer resolve. One bin is rerun through GetLiveFolderItems
 * while its filter, sort, limit and path change. The second test builds items that reach the same
 * file by different spellings, then checks files, URLs, live items and links to bins.
 */
using System;
using System.IO;
using System.Linq;
using WinBins.Models;
using WinBins.Services;
using Xunit;

namespace WinBins.Tests
{
    public class LauncherServiceTests
    {
        [Fact]
        public void LiveFolderListsVisibleMatchesInTheChosenOrder()
        {
            string dir = ConfigServiceTests.NewFolder();
            var written = DateTime.UtcNow.AddHours(-3);
            foreach (string name in new[] { "b.txt", "a.pdf", "c.txt", "desktop.ini" })
            {
                string path = Path.Combine(dir, name);
                File.WriteAllText(path, "x");
                // Each file is written ten minutes after the previous one, so b.txt is oldest and
                // desktop.ini newest.
                File.SetLastWriteTimeUtc(path, written = written.AddMinutes(10));
            }
            Directory.CreateDirectory(Path.Combine(dir, "docs"));
            // Hidden by its leading dot under Mono and by its attribute on Windows.
            string hidden = Path.Combine(dir, ".secret.txt");
            File.WriteAllText(hidden, "x");
            File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);

            // The quoted path is accepted, the bare filter txt matches the extension, and the
            // default order lists newest first, giving c.txt before b.txt.
            var bin = new BinGroup { LiveFolderPath = "\"" + dir + "\"", LiveFolderFilter = "txt" };
            var newest = LauncherService.GetLiveFolderItems(bin);
            Assert.Equal(new[] { "c.txt", "b.txt" }, newest.Select(i => Path.GetFileName(i.TargetPath)));
            Assert.All(newest, i => Assert.True(i.IsLiveFolderItem && !i.IncludeInOpenAll && i.Section == "Live Folder"));

            bin.LiveFolderFilter = string.Empty;
            bin.LiveFolderSort = LiveFolderSortOrder.NameAscending;
            // With no filter, the docs folder is listed, while desktop.ini and the hidden file are
            // left out.
            Assert.Equal(new[] { "a.pdf", "b.txt", "c.txt", "docs" },
                LauncherService.GetLiveFolderItems(bin).Select(i => Path.GetFileName(i.TargetPath)));

            // Semicolons, commas, a wildcard, a dotted extension and a name prefix all count as
            // filters. TypeThenName puts the folder first, and the limit of 2 cuts b.txt and
            // c.txt.
            bin.LiveFolderFilter = "*.pdf; .txt, d*";
            bin.LiveFolderSort = LiveFolderSortOrder.TypeThenName;
            bin.LiveFolderMaxItems = 2;
            Assert.Equal(new[] { "docs", "a.pdf" },
                LauncherService.GetLiveFolderItems(bin).Select(i => Path.GetFileName(i.TargetPath)));

            bin.LiveFolderPath = Path.Combine(dir, "gone");
            Assert.Empty(LauncherService.GetLiveFolderItems(bin));
        }

        [Fact]
        public void DuplicatesAndMissingTargetsAreFound()
        {
            string dir = ConfigServiceTests.NewFolder();
            string file = Path.Combine(dir, "tool.txt");
            File.WriteAllText(file, "x");
            Environment.SetEnvironmentVariable("WB_TEST_DIR", dir);

            var first = BinItem.FromPath(file);
            // Quotes and an environment variable still resolve to the same file as first, so this
            // item is a duplicate; otherArgs differs in its arguments and is not.
            var viaVariable = BinItem.FromPath("\"%WB_TEST_DIR%" + Path.DirectorySeparatorChar + "tool.txt\"");
            var otherArgs = BinItem.FromPath(file);
            otherArgs.Arguments = "--verbose";
            var snippet = BinItem.FromSnippet("Sig", "Regards");
            var sameSnippet = BinItem.FromSnippet("Sig", "Regards");
            var bin = new BinGroup();
            bin.Items.AddRange(new[] { first, viaVariable, otherArgs, snippet, sameSnippet });

            var duplicates = LauncherService.FindDuplicateItemIds(bin);
            // Only the later item of each pair is reported; the first occurrence stays unflagged.
            Assert.Equal(new[] { viaVariable.Id, sameSnippet.Id }.OrderBy(x => x), duplicates.OrderBy(x => x));

            Assert.False(LauncherService.IsItemTargetBroken(viaVariable));
            Assert.True(LauncherService.IsItemTargetBroken(BinItem.FromPath(Path.Combine(dir, "missing.txt"))));
            // An item with no target is broken, while a URL and a live folder item pointing at a
            // missing file are not.
            Assert.True(LauncherService.IsItemTargetBroken(new BinItem()));
            Assert.False(LauncherService.IsItemTargetBroken(BinItem.FromUrl("https://example.com")));
            var live = BinItem.FromPath(Path.Combine(dir, "missing.txt"));
            live.IsLiveFolderItem = true;
            Assert.False(LauncherService.IsItemTargetBroken(live));

            // A link to another bin is broken only when the config has no such bin.
            var config = new AppConfig();
            config.Bins.Add(bin);
            Assert.False(LauncherService.IsItemTargetBroken(BinItem.FromSubBin(bin.Id, "Same"), config));
            Assert.True(LauncherService.IsItemTargetBroken(BinItem.FromSubBin("nobin", "Gone"), config));
        }
    }
}
