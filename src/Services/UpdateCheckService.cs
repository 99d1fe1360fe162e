/*
 * Checks for a newer release in the background and stores, in a small JSON file, when the last
 * successful check happened and which version the user was last told about. Start runs
 * CheckIfDueAsync after 12 seconds and then every 6 hours. A check runs only when none is in
 * flight, at least 6 hours have passed since the last attempt in this process, and 24 hours have
 * passed since the last successful check. A successful result updates LatestAvailableUpdate and
 * the saved state and raises UpdateAvailable, and RecordManualCheckResult feeds a check made
 * elsewhere into the same state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WinBins.Services
{
    public sealed class UpdateCheckService : IDisposable
    {
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(12);
        private static readonly TimeSpan PollInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Because polling happens every 6 hours against a 24-hour cooldown, successful checks end
        /// up between 24 and 30 hours apart.
        /// </summary>
        private static readonly TimeSpan CheckCooldown = TimeSpan.FromHours(24);
        private static readonly TimeSpan FailureRetryCooldown = TimeSpan.FromHours(6);
        private const string StateFileName = "update_state.json";

        private readonly object _lock = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly string _stateFilePath;

        private UpdateLocalState _state;
        private Timer _timer;
        /// <summary>
        /// Kept only in memory, so it starts at MinValue and never blocks the first tick after
        /// startup. It is set before each attempt whatever the outcome, so a failed check is
        /// retried no sooner than 6 hours later.
        /// </summary>
        private DateTime _lastAttemptUtc = DateTime.MinValue;
        private bool _checkInFlight;
        private bool _disposed;

        /// <summary>
        /// Set to null when the latest successful check found no update.
        /// </summary>
        public UpdateCheckResult LatestAvailableUpdate { get; private set; }

        /// <summary>
        /// The flag is true only when this version differs from the one last notified. The event is
        /// raised on whichever thread finishes the check, which is a pool thread when the timer
        /// drives it.
        /// </summary>
        public event Action<UpdateCheckResult, bool> UpdateAvailable;

        public UpdateCheckService(ConfigService configService)
        {
            if (configService == null)
            {
                throw new ArgumentNullException(nameof(configService));
            }

            _stateFilePath = Path.Combine(configService.BaseAppDataFolder, StateFileName);
            _state = LoadState();
        }

        public void Start()
        {
            if (_disposed)
            {
                return;
            }

            _timer = new Timer(
                state => { _ = CheckIfDueAsync(); },
                null,
                InitialDelay,
                PollInterval);
        }

        /// <summary>
        /// Failed results are ignored. A found version is stored as already notified, so the timer
        /// will not announce that same version again, and the event is raised with false.
        /// _lastAttemptUtc is left unchanged.
        /// </summary>
        public void RecordManualCheckResult(UpdateCheckResult result)
        {
            if (result == null || !result.Success)
            {
                return;
            }

            var nowUtc = DateTime.UtcNow;
            lock (_lock)
            {
                _state.LastSuccessfulCheckUtc = nowUtc.ToString("O", CultureInfo.InvariantCulture);
                if (result.IsUpdateAvailable && !string.IsNullOrWhiteSpace(result.LatestVersion))
                {
                    LatestAvailableUpdate = result;
                    _state.LastNotifiedVersion = result.LatestVersion;
                }
                else
                {
                    LatestAvailableUpdate = null;
                }
            }

            SaveStateSafe();

            if (result.IsUpdateAvailable)
            {
                UpdateAvailable?.Invoke(result, false);
            }
        }

        private async Task CheckIfDueAsync()
        {
            if (_disposed || _cts.IsCancellationRequested)
            {
                return;
            }

            var nowUtc = DateTime.UtcNow;
            lock (_lock)
            {
                if (_checkInFlight)
                {
                    return;
                }

                if (nowUtc - _lastAttemptUtc < FailureRetryCooldown)
                {
                    return;
                }

                // The value is the "O" round-trip string, read back as UTC. If it is empty or
                // unparseable the check goes ahead; a success 20 hours ago skips this tick, while
                // one 30 hours ago allows it.
                if (DateTime.TryParse(_state.LastSuccessfulCheckUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastSuccessUtc))
                {
                    if (nowUtc - lastSuccessUtc < CheckCooldown)
                    {
                        return;
                    }
                }

                // Both flags are set in the same lock as the checks, so two overlapping ticks
                // cannot both start a check.
                _checkInFlight = true;
                _lastAttemptUtc = nowUtc;
            }

            try
            {
                var result = await BackupSyncService.CheckGitHubLatestReleaseAsync().ConfigureAwait(false);
                // A failed or discarded result leaves LastSuccessfulCheckUtc unchanged; only the
                // 6-hour attempt spacing delays the retry.
                if (_disposed || _cts.IsCancellationRequested || result == null || !result.Success)
                {
                    return;
                }

                var notifyNow = false;
                lock (_lock)
                {
                    _state.LastSuccessfulCheckUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    if (result.IsUpdateAvailable && !string.IsNullOrWhiteSpace(result.LatestVersion))
                    {
                        LatestAvailableUpdate = result;
                        // Notifying only on a version change means the same release is announced
                        // once, including across restarts, since LastNotifiedVersion is saved.
                        if (!string.Equals(_state.LastNotifiedVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            _state.LastNotifiedVersion = result.LatestVersion;
                            notifyNow = true;
                        }
                    }
                    else
                    {
                        LatestAvailableUpdate = null;
                    }
                }

                SaveStateSafe();
                if (result.IsUpdateAvailable)
                {
                    UpdateAvailable?.Invoke(result, notifyNow);
                }
            }
            catch
            {
                // Best effort only.
            }
            finally
            {
                lock (_lock)
                {
                    // Cleared in finally so that an exception cannot leave checks blocked for the
                    // rest of the process.
                    _checkInFlight = false;
                }
            }
        }

        /// <summary>
        /// DataContract deserialisation skips the constructor, so EnsureDefaults fills in fields
        /// that are missing from the file; a missing or unreadable file yields empty state, which
        /// makes a check due at once.
        /// </summary>
        private UpdateLocalState LoadState()
        {
            try
            {
                if (File.Exists(_stateFilePath))
                {
                    var bytes = File.ReadAllBytes(_stateFilePath);
                    using (var ms = new MemoryStream(bytes))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(UpdateLocalState));
                        var loaded = serializer.ReadObject(ms) as UpdateLocalState;
                        if (loaded != null)
                        {
                            loaded.EnsureDefaults();
                            return loaded;
                        }
                    }
                }
            }
            catch
            {
            }

            return new UpdateLocalState();
        }

        private void SaveStateSafe()
        {
            try
            {
                var dir = Path.GetDirectoryName(_stateFilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                byte[] payload;
                lock (_lock)
                {
                    _state.EnsureDefaults();
                    using (var ms = new MemoryStream())
                    {
                        using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, "  "))
                        {
                            var serializer = new DataContractJsonSerializer(typeof(UpdateLocalState));
                            serializer.WriteObject(writer, _state);
                            writer.Flush();
                            payload = ms.ToArray();
                        }
                    }

                    // Same temporary-file swap as the analytics state, so a crash leaves either the
                    // old file or the new one in place. It stays under the lock, since the timer's
                    // check and a manual one both save through the one temporary file and the
                    // newer state must be the one written last.
                    var tmp = _stateFilePath + ".tmp";
                    File.WriteAllBytes(tmp, payload);
                    if (File.Exists(_stateFilePath))
                    {
                        File.Delete(_stateFilePath);
                    }
                    File.Move(tmp, _stateFilePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// After cancellation, a check that is still running discards its result when it returns,
        /// because it tests _disposed and the token.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _timer?.Dispose();
            }
            catch
            {
            }
            _timer = null;

            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            try
            {
                _cts.Dispose();
            }
            catch
            {
            }
        }

        [DataContract]
        private class UpdateLocalState
        {
            [DataMember(Order = 1)]
            public string LastSuccessfulCheckUtc { get; set; }

            [DataMember(Order = 2)]
            public string LastNotifiedVersion { get; set; }

            public UpdateLocalState()
            {
                EnsureDefaults();
            }

            public void EnsureDefaults()
            {
                // Empty strings rather than nulls keep TryParse failing cleanly and keep the
                // version comparison free of null handling.
                LastSuccessfulCheckUtc = LastSuccessfulCheckUtc ?? string.Empty;
                LastNotifiedVersion = LastNotifiedVersion ?? string.Empty;
            }
        }
    }
}
