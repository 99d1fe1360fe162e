/*
 * Runs the update check against a local ReleaseCounterStub built from a list of tags, whose
 * address reaches the code through an environment variable. StandIn picks a free port, sets the
 * variable and creates the stub, and Dispose clears the variable after each test. The cases cover
 * a newer release, tags without release links, equal or older versions, no server, and a recorded
 * manual result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using WinBins.Services;
using WinBins.Stubs;
using Xunit;

namespace WinBins.Tests
{
    /// <summary>
    /// The update check against the releases stand-in in stubs/. The collection keeps the tests that
    /// set the process-wide server variables from running side by side.
    /// </summary>
    [Collection("Stand-in")]
    public class UpdateCheckTests : IDisposable
    {
        private const string Variable = "WINBINS_RELEASES_API_URL";

        /// <summary>
        /// Binding to port 0 lets the system pick a free port. The probe stops at once, so the port
        /// is likely, though not certain, to be free when reused.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static ReleaseCounterStub StandIn(params string[] tags)
        {
            int port = FreePort();
            // The variable is set before each check reads it, so every test talks to its own port.
            Environment.SetEnvironmentVariable(Variable, "http://127.0.0.1:" + port + "/repos/zenrelio/Bins");
            return new ReleaseCounterStub(port, tags);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, null);
        }

        [Fact]
        public async Task NewerReleaseIsAnUpdate()
        {
            // A tag may carry =URL for its release page. The expected version 1.6.0 drops the
            // leading v and the -beta suffix, and the URL is the newest release's own.
            using (StandIn("v1.6.0-beta=http://127.0.0.1/rel/v1.6.0-beta", "v1.5.7=http://127.0.0.1/rel/v1.5.7"))
            {
                UpdateCheckResult result = await BackupSyncService.CheckGitHubLatestReleaseAsync();
                Assert.True(result.Success);
                Assert.True(result.IsUpdateAvailable);
                Assert.Equal("1.6.0", result.LatestVersion);
                Assert.Equal("http://127.0.0.1/rel/v1.6.0-beta", result.ReleaseUrl);
            }
        }

        [Fact]
        public async Task WithoutAReleaseTheTagsListIsUsed()
        {
            using (StandIn("v1.6.0", "v1.5.7"))
            {
                UpdateCheckResult result = await BackupSyncService.CheckGitHubLatestReleaseAsync();
                Assert.True(result.IsUpdateAvailable);
                Assert.Equal("1.6.0", result.LatestVersion);
                // Tags given without a URL yield a link built from the repository URL,
                // /releases/tag/ and the tag.
                Assert.Equal(BackupSyncService.GitHubRepoUrl + "/releases/tag/v1.6.0", result.ReleaseUrl);
            }
        }

        [Theory]
        [InlineData("v1.5.7")]
        [InlineData("1.5.6")]
        public async Task SameOrOlderVersionIsNoUpdate(string tag)
        {
            // Both 1.5.7 and 1.5.6, with or without the v, succeed without reporting an update.
            using (StandIn(tag + "=http://127.0.0.1/rel"))
            {
                UpdateCheckResult result = await BackupSyncService.CheckGitHubLatestReleaseAsync();
                Assert.True(result.Success);
                Assert.False(result.IsUpdateAvailable);
            }
        }

        [Fact]
        public async Task NoServerGivesTheError()
        {
            // Nothing listens on this port, so the check returns a failed result with error text
            // rather than throwing.
            Environment.SetEnvironmentVariable(Variable, "http://127.0.0.1:" + FreePort());
            UpdateCheckResult result = await BackupSyncService.CheckGitHubLatestReleaseAsync();
            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        }

        [Fact]
        public async Task ManualResultMakesTheNextAutomaticCheckNotDue()
        {
            using (StandIn("v1.6.0=http://127.0.0.1/rel/v1.6.0"))
            {
                // A service with no state is due and announces the release.
                var fresh = new UpdateCheckService(new ConfigService(TempFolder()));
                // Storing the notifyNow value shows both that the event fired and that it asked to
                // notify at once.
                bool? notified = null;
                fresh.UpdateAvailable += (r, notifyNow) => notified = notifyNow;
                await RunAutomaticCheck(fresh);
                Assert.True(notified);

                var config = new ConfigService(TempFolder());
                // The manual result is kept through this config. A new service on the same config
                // then finds the automatic check not due, so its event does not fire.
                new UpdateCheckService(config).RecordManualCheckResult(await BackupSyncService.CheckGitHubLatestReleaseAsync());
                var next = new UpdateCheckService(config);
                bool raised = false;
                next.UpdateAvailable += (r, notifyNow) => raised = true;
                await RunAutomaticCheck(next);
                Assert.False(raised);
            }
        }

        // The timer of Start first fires after 12 s, so the tick's method is run directly.
        private static Task RunAutomaticCheck(UpdateCheckService service)
        {
            MethodInfo tick = typeof(UpdateCheckService).GetMethod("CheckIfDueAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            return (Task)tick.Invoke(service, null);
        }

        private static string TempFolder()
        {
            // A fresh folder per call keeps each service's stored state apart.
            return Path.Combine(Path.GetTempPath(), "wb_" + Guid.NewGuid().ToString("N"));
        }
    }
}
