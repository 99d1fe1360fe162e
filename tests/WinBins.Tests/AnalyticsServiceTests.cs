/*
 * Each test starts a ReleaseCounterStub on its own port, points the counter URL variable at it,
 * and drives a real AnalyticsService over a fresh temporary config. Checks that something was not
 * sent rely on ordering: the test waits for a later feature's count, then reads the earlier one,
 * so no fixed sleep is needed.
 */
using System;
using System.IO;
using System.Threading;
using WinBins.Services;
using WinBins.Stubs;
using Xunit;

namespace WinBins.Tests
{
    /// <summary>
    /// Usage counts against the counter stand-in in stubs/. Sends are queued on one gate, so once a
    /// later feature has arrived every earlier call has been sent or dropped.
    /// </summary>
    [Collection("Stand-in")]
    public class AnalyticsServiceTests : IDisposable
    {
        private const string Variable = "WINBINS_COUNTER_URL";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named config
        /// folder.
        /// </summary>
        private readonly ConfigService _config = new ConfigService(Path.Combine(Path.GetTempPath(), "wb_" + Guid.NewGuid().ToString("N")));
        private readonly int _port = UpdateCheckTests.FreePort();

        public AnalyticsServiceTests()
        {
            _config.Load();
            // The stub counts by the path segment just before "up", so the /counter/bins/ prefix
            // does not affect the count; a tracked feature "flyout" shows up as key "feat-flyout".
            Environment.SetEnvironmentVariable(Variable, "http://127.0.0.1:" + _port + "/counter/bins/");
        }

        public void Dispose()
        {
            // Setting the variable to null removes it from the process environment again.
            Environment.SetEnvironmentVariable(Variable, null);
        }

        [Fact]
        public void FeatureIsCountedOncePerDay()
        {
            using (var stub = new ReleaseCounterStub(_port, new string[0]))
            using (var analytics = new AnalyticsService(_config))
            {
                analytics.TrackFeature("flyout");
                WaitFor(() => stub.Count("feat-flyout") == 1);
                // This second flyout on the same day must not post; omnisearch follows so that its
                // arrival proves the flyout call has already been handled.
                analytics.TrackFeature("flyout");
                analytics.TrackFeature("omnisearch");
                WaitFor(() => stub.Count("feat-omnisearch") == 1);
                Assert.Equal(1, stub.Count("feat-flyout"));
            }
        }

        [Fact]
        public void NothingIsSentWhileDiagnosticsAreOff()
        {
            using (var stub = new ReleaseCounterStub(_port, new string[0]))
            using (var analytics = new AnalyticsService(_config))
            {
                _config.Current.SendDiagnosticsAndUsage = false;
                analytics.TrackFeature("flyout");
                // Switching the flag back on straight away means the final assert holds only if
                // the call made while it was off is honoured as off.
                _config.Current.SendDiagnosticsAndUsage = true;
                analytics.TrackFeature("omnisearch");
                WaitFor(() => stub.Count("feat-omnisearch") == 1);
                Assert.Equal(0, stub.Count("feat-flyout"));
            }
        }

        private static void WaitFor(Func<bool> arrived)
        {
            // Polls every 20 ms for up to 10 seconds; the closing assert re-reads the condition,
            // so a count landing at the deadline still passes and a timeout fails the test.
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (!arrived() && DateTime.UtcNow < until)
            {
                Thread.Sleep(20);
            }
            Assert.True(arrived());
        }
    }
}
