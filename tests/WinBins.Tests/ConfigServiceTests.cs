using System;
using System.IO;
using WinBins.Models;
using WinBins.Services;
using Xunit;

namespace WinBins.Tests
{
    public class ConfigServiceTests
    {
        [Fact]
        public void SavedConfigLoadsBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wb_" + Guid.NewGuid().ToString("N"));
            var service = new ConfigService(dir);
            service.Load();
            var bin = new BinGroup { Name = "Work", Columns = 6 };
            bin.Items.Add(BinItem.FromSnippet("Sig", "Best regards"));
            service.Current.Bins.Add(bin);
            service.Save();

            var again = new ConfigService(dir);
            again.Load();
            BinGroup loaded = again.Current.Bins.Find(b => b.Id == bin.Id);
            Assert.Equal("Work", loaded.Name);
            Assert.Equal(6, loaded.Columns);
            Assert.Equal("Best regards", loaded.Items[0].Arguments);
        }
    }
}
