/*
 * Checks how the BinItem factory methods encode each kind in TargetPath and how DetectKind and the
 * key helpers read it back, using real temp files for the folder and file cases.
 */
using System.IO;
using WinBins.Models;
using Xunit;

namespace WinBins.Tests
{
    public class BinItemTests
    {
        [Fact]
        public void SystemActionKeysComeFromTheTarget()
        {
            BinItem ps = BinItem.FromSystemCommand("ps:Get-Process | Out-GridView", "PS");
            // The key comes from the prefix, so "ps:" maps to powershell while the command text
            // after it lands in Arguments.
            Assert.Equal("powershell", BinItem.GetSystemActionKey(ps.TargetPath));
            // The launcher runs, and the properties dialog edits, the command in Arguments.
            Assert.Equal("Get-Process | Out-GridView", ps.Arguments);
            Assert.True(BinItem.IsSystemCommand(ps.TargetPath));

            BinItem lockItem = BinItem.FromSystemCommand("sys:Lock", "Lock PC");
            // The case of the name is dropped: "sys:Lock" yields lock.
            Assert.Equal("lock", BinItem.GetSystemActionKey(lockItem.TargetPath));
            Assert.Equal(BinItemKind.SystemCommand, lockItem.Kind);
            // A plain path has no prefix and gives null.
            Assert.Null(BinItem.GetSystemActionKey(@"C:\Tools\lock.exe"));
        }

        [Fact]
        public void DetectKindRoutesEachTarget()
        {
            string folder = ConfigServiceTests.NewFolder();
            string file = Path.Combine(folder, "notes.txt");
            File.WriteAllText(file, "x");

            // Folder and File are told apart by what exists on disk, so both are created first.
            Assert.Equal(BinItemKind.Folder, BinItem.DetectKind(folder));
            Assert.Equal(BinItemKind.File, BinItem.DetectKind(file));
            Assert.Equal(BinItemKind.WebUrl, BinItem.DetectKind("https://example.com/a"));
            Assert.Equal(BinItemKind.PackagedApp, BinItem.DetectKind(@"shell:AppsFolder\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"));
            Assert.Equal(BinItemKind.Snippet, BinItem.DetectKind(BinItem.FromSnippet("Sig", "text").TargetPath));
            Assert.Equal(BinItemKind.SystemCommand, BinItem.DetectKind("sys:sleep"));

            BinItem link = BinItem.FromSubBin("tools42", "Tools");
            Assert.Equal(BinItemKind.SubBin, BinItem.DetectKind(link.TargetPath));
            Assert.Equal("tools42", BinItem.GetSubBinId(link.TargetPath));
            Assert.Equal("notes", BinItem.FromPath(file).Name);
            Assert.Equal("example.com", BinItem.FromUrl("https://www.example.com/x").Name);
        }
    }
}
