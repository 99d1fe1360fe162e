/*
 * Counts app usage by posting increments to named counters on a remote counter server, and keeps
 * local state so each counter is bumped once per period. Start schedules an hourly heartbeat that
 * reports launches, installs, version changes, daily and weekly activity and live-folder use.
 * TrackFeature and TrackError report a feature or an error once per UTC day. Every send passes
 * through one semaphore, so counter posts and state-file saves never overlap, and through a
 * circuit breaker that blocks sending for a growing cooldown after failures. Progress is kept in a
 * JSON file in the app data folder, and nothing is sent while diagnostics are off or after
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinBins.Models;

namespace WinBins.Services
{
    public sealed class AnalyticsService : IDisposable
    {
        // WINBINS_COUNTER_URL, when set, points the counts at another counter server (e.g. the
        // stand-in in stubs/); it is read on each send and must end with "/".
        private static string CounterBaseUrl => Environment.GetEnvironmentVariable("WINBINS_COUNTER_URL") ?? "https://counter.example/counter/bins/";
        private const string StateFileName = "analytics.json";
        /// <summary>
        /// Used for the request's connect and read/write limits, and for the one-shot abort timer
        /// in TryIncrementCounterAsync.
        /// </summary>
        private const int RequestTimeoutMs = 3500;
        /// <summary>
        /// The first heartbeat fires 8 seconds after Start and then every hour; each tick sends
        /// only the counters that are due at that moment.
        /// </summary>
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Guards _state, the circuit fields and _sessionLaunchReported; it is held only for
        /// in-memory work and is never held across an await.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// A single slot, so only one send sequence runs at a time. The heartbeat gives up at once
        /// if the slot is busy, while feature and error sends wait up to 1.5 seconds; because every
        /// SaveStateSafe caller holds it, file writes are serialised too.
        /// </summary>
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        private readonly ConfigService _configService;
        private readonly string _stateFilePath;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private AnalyticsLocalState _state;
        private Timer _heartbeatTimer;
        /// <summary>
        /// While UtcNow is before this, no counter is sent; MinValue means the circuit is closed.
        /// </summary>
        private DateTime _circuitOpenUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Sets the cooldown length in RecordFailure and is reset by any successful post.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// Kept only in memory, so "app-launches" is counted once per process run rather than once
        /// per install.
        /// </summary>
        private bool _sessionLaunchReported;
        private bool _disposed;

        public AnalyticsService(ConfigService configService)
        {
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _stateFilePath = Path.Combine(_configService.BaseAppDataFolder, StateFileName);
            _state = LoadState();
        }

        /// <summary>
        /// A missing config or a missing setting counts as enabled. The value is read on every
        /// call, so turning diagnostics off also stops the remaining steps of a heartbeat that is
        /// already running.
        /// </summary>
        public bool IsEnabled => !_disposed && (_configService.Current?.SendDiagnosticsAndUsage ?? true);

        public void Start()
        {
            if (_disposed)
            {
                return;
            }

            // The returned task is discarded; RunHeartbeatAsync catches its own exceptions. The
            // field keeps the timer referenced so it keeps firing.
            _heartbeatTimer = new Timer(state => { _ = RunHeartbeatAsync(); }, null, InitialDelay, HeartbeatInterval);
        }

        /// <summary>
        /// Returns immediately and sends in the background. The circuit and per-day checks here are
        /// only an early exit; SendSingleFeatureAsync repeats them after taking the gate, because
        /// another send may have changed the state in between.
        /// </summary>
        public void TrackFeature(string featureKey)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(featureKey))
            {
                return;
            }

            var safeKey = SanitizeKeySegment(featureKey);
            // A key with no ASCII letters or digits, such as "!!!", sanitises to empty and is
            // dropped.
            if (string.IsNullOrWhiteSpace(safeKey))
            {
                return;
            }

            var dateKey = GetUtcDateKey(DateTime.UtcNow);
            lock (_stateLock)
            {
                if (IsCircuitOpenLocked(DateTime.UtcNow))
                {
                    return;
                }

                if (HasFeatureBeenSentTodayLocked(safeKey, dateKey))
                {
                    return;
                }
            }

            _ = SendSingleFeatureAsync(safeKey, dateKey);
        }

        /// <summary>
        /// Sends one error ping per UTC day, however many errors occur; the date is checked here
        /// first and checked again under the gate in SendErrorPingAsync.
        /// </summary>
        public void TrackError()
        {
            if (!IsEnabled)
            {
                return;
            }

            var dateKey = GetUtcDateKey(DateTime.UtcNow);
            lock (_stateLock)
            {
                if (IsCircuitOpenLocked(DateTime.UtcNow))
                {
                    return;
                }

                if (string.Equals(_state.LastErrorDate, dateKey, StringComparison.Ordinal))
                {
                    return;
                }
            }

            _ = SendErrorPingAsync(dateKey);
        }

        /// <summary>
        /// Runs on each timer tick. It takes a single snapshot of what is due, then sends each due
        /// counter in turn, records each success in state, and saves once at the end or at the
        /// first failure.
        /// </summary>
        private async Task RunHeartbeatAsync()
        {
            if (!IsEnabled)
            {
                return;
            }

            var token = _cts.Token;
            if (token.IsCancellationRequested)
            {
                return;
            }

            var acquired = false;
            try
            {
                // A zero timeout means a tick that finds another send running is skipped rather
                // than queued; the next hourly tick computes again what is still due.
                acquired = await _sendGate.WaitAsync(0, token).ConfigureAwait(false);
                if (!acquired)
                {
                    return;
                }

                var nowUtc = DateTime.UtcNow;
                var today = GetUtcDateKey(nowUtc);
                var isoWeek = GetUtcIsoWeekKey(nowUtc);
                // Version "1.5.7" sanitises to "ver-1-5-7".
                var versionKey = "ver-" + SanitizeKeySegment(AppVersion.Current);
                bool shouldSendLaunch;
                bool shouldSendInstall;
                bool shouldSendVersion;
                bool shouldSendDau;
                bool shouldSendWau;
                bool shouldSendLiveFolderFeature;

                lock (_stateLock)
                {
                    if (IsCircuitOpenLocked(nowUtc))
                    {
                        return;
                    }

                    shouldSendLaunch = !_sessionLaunchReported;
                    shouldSendInstall = !_state.InstallReported;
                    shouldSendVersion = !string.Equals(_state.LastVersionReported, AppVersion.Current, StringComparison.OrdinalIgnoreCase);
                    shouldSendDau = !string.Equals(_state.LastDauDate, today, StringComparison.Ordinal);
                    shouldSendWau = !string.Equals(_state.LastWauWeek, isoWeek, StringComparison.Ordinal);
                    // Live-folder use has no TrackFeature caller here; the heartbeat detects it
                    // from the config and shares the per-day feature record, under the key
                    // "livefolder".
                    shouldSendLiveFolderFeature = HasAnyLiveFolderBin() && !HasFeatureBeenSentTodayLocked("livefolder", today);
                }

                var stateDirty = false;

                // Counters are sent in a fixed order, and the first failure ends the tick.
                // RecordFailure has already opened the circuit, so the later sends would be
                // refused anyway; whatever was not sent stays due for a later tick.
                if (shouldSendLaunch && IsEnabled && !token.IsCancellationRequested)
                {
                    var sent = await TryIncrementCounterAsync("app-launches", token).ConfigureAwait(false);
                    if (sent)
                    {
                        lock (_stateLock)
                        {
                            _sessionLaunchReported = true;
                        }
                    }
                    else
                    {
                        // Nothing can be dirty yet, because the launch flag lives only in memory,
                        // so there is nothing to save.
                        return;
                    }
                }

                if (shouldSendInstall && IsEnabled && !token.IsCancellationRequested)
                {
                    var sent = await TryIncrementCounterAsync("installs", token).ConfigureAwait(false);
                    if (sent)
                    {
                        lock (_stateLock)
                        {
                            _state.InstallReported = true;
                        }
                        stateDirty = true;
                    }
                    else
                    {
                        // stateDirty is still false at this point, since the launch step never
                        // sets it, so returning without a save loses nothing.
                        return;
                    }
                }

                if (shouldSendVersion && IsEnabled && !token.IsCancellationRequested)
                {
                    var sent = await TryIncrementCounterAsync(versionKey, token).ConfigureAwait(false);
                    if (sent)
                    {
                        lock (_stateLock)
                        {
                            _state.LastVersionReported = AppVersion.Current;
                        }
                        stateDirty = true;
                    }
                    else
                    {
                        // Persists what the earlier steps achieved before giving up, so a restart
                        // does not send those counters again.
                        if (stateDirty)
                        {
                            SaveStateSafe();
                        }
                        return;
                    }
                }

                if (shouldSendDau && IsEnabled && !token.IsCancellationRequested)
                {
                    var sent = await TryIncrementCounterAsync("dau-" + today, token).ConfigureAwait(false);
                    if (sent)
                    {
                        lock (_stateLock)
                        {
                            _state.LastDauDate = today;
                        }
                        stateDirty = true;
                    }
                    else
                    {
                        if (stateDirty)
                        {
                            SaveStateSafe();
                        }
                        return;
                    }
                }

                if (shouldSendWau && IsEnabled && !token.IsCancellationRequested)
                {
                    var sent = await TryIncrementCounterAsync("wau-" + isoWeek, token).ConfigureAwait(false);
                    if (sent)
                    {
                        lock (_stateLock)
                        {
                            _state.LastWauWeek = isoWeek;
                        }
                        stateDirty = true;
                    }
                    else
                    {
                        if (stateDirty)
                        {
                            SaveStateSafe();
                        }
                        return;
                    }
                }

                // As the last step, a failure here falls through to the save below rather than
                // returning.
                if (shouldSendLiveFolderFeature && IsEnabled && !token.IsCancellationRequested)
                {
                    var sent = await TryIncrementCounterAsync("feat-livefolder", token).ConfigureAwait(false);
                    if (sent)
                    {
                        lock (_stateLock)
                        {
                            MarkFeatureSentTodayLocked("livefolder", today);
                        }
                        stateDirty = true;
                    }
                }

                if (stateDirty)
                {
                    SaveStateSafe();
                }
            }
            catch
            {
                // Analytics is best effort only.
            }
            finally
            {
                // Dispose may already have disposed the semaphore, which makes Release throw; that
                // exception is swallowed.
                if (acquired)
                {
                    try
                    {
                        _sendGate.Release();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// If the gate stays busy for 1.5 seconds, the feature is not recorded, so a later
        /// TrackFeature call on the same day can try again.
        /// </summary>
        private async Task SendSingleFeatureAsync(string sanitizedFeature, string today)
        {
            if (!IsEnabled)
            {
                return;
            }

            var token = _cts.Token;
            if (token.IsCancellationRequested)
            {
                return;
            }

            var acquired = false;
            try
            {
                acquired = await _sendGate.WaitAsync(1500, token).ConfigureAwait(false);
                if (!acquired || !IsEnabled)
                {
                    return;
                }

                lock (_stateLock)
                {
                    if (IsCircuitOpenLocked(DateTime.UtcNow) || HasFeatureBeenSentTodayLocked(sanitizedFeature, today))
                    {
                        return;
                    }
                }

                var sent = await TryIncrementCounterAsync("feat-" + sanitizedFeature, token).ConfigureAwait(false);
                if (sent)
                {
                    lock (_stateLock)
                    {
                        MarkFeatureSentTodayLocked(sanitizedFeature, today);
                    }
                    SaveStateSafe();
                }
            }
            catch
            {
            }
            finally
            {
                if (acquired)
                {
                    try
                    {
                        _sendGate.Release();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The counter name carries the UTC date, so the server keeps a separate counter for each
        /// day, and this install adds at most one to each of them.
        /// </summary>
        private async Task SendErrorPingAsync(string today)
        {
            if (!IsEnabled)
            {
                return;
            }

            var token = _cts.Token;
            if (token.IsCancellationRequested)
            {
                return;
            }

            var acquired = false;
            try
            {
                acquired = await _sendGate.WaitAsync(1500, token).ConfigureAwait(false);
                if (!acquired || !IsEnabled)
                {
                    return;
                }

                lock (_stateLock)
                {
                    if (IsCircuitOpenLocked(DateTime.UtcNow) || string.Equals(_state.LastErrorDate, today, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                var sent = await TryIncrementCounterAsync("errors-" + today, token).ConfigureAwait(false);
                if (sent)
                {
                    lock (_stateLock)
                    {
                        _state.LastErrorDate = today;
                    }
                    SaveStateSafe();
                }
            }
            catch
            {
            }
            finally
            {
                if (acquired)
                {
                    try
                    {
                        _sendGate.Release();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only on a 2xx response. Early exits for disabled, cancelled or circuit-open
        /// return false without touching the circuit, while any request that was actually attempted
        /// ends in either RecordSuccess or RecordFailure.
        /// </summary>
        private async Task<bool> TryIncrementCounterAsync(string counterKey, CancellationToken token)
        {
            if (!IsEnabled || token.IsCancellationRequested)
            {
                return false;
            }

            lock (_stateLock)
            {
                if (IsCircuitOpenLocked(DateTime.UtcNow))
                {
                    return false;
                }
            }

            // Sanitised keys contain only a-z, 0-9 and '-', so escaping leaves them unchanged; for
            // example, "feat-livefolder" becomes the base followed by "feat-livefolder/up".
            var url = CounterBaseUrl + Uri.EscapeDataString(counterKey) + "/up";
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set and keeps any protocols already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentLength = 0;
                req.UserAgent = "WinBins/" + AppVersion.Current;
                req.Timeout = RequestTimeoutMs;
                req.ReadWriteTimeout = RequestTimeoutMs;
                req.AllowAutoRedirect = true;

                // Cancelling the token aborts the request, so Dispose does not wait out the
                // 3.5-second timeout. The asynchronous call ignores req.Timeout, so a one-shot
                // timer aborts it when the timeout passes.
                using (token.Register(() =>
                {
                    try { req.Abort(); } catch { }
                }))
                using (new Timer(_ => { try { req.Abort(); } catch { } }, null, RequestTimeoutMs, Timeout.Infinite))
                using (var res = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                {
                    var code = (int)res.StatusCode;
                    // HttpWebRequest throws a WebException for error status codes, so those,
                    // together with timeouts and aborts, land in the catch below and count as a
                    // failure.
                    if (code >= 200 && code < 300)
                    {
                        RecordSuccess();
                        return true;
                    }
                }
            }
            catch
            {
            }

            RecordFailure();
            return false;
        }

        private void RecordSuccess()
        {
            lock (_stateLock)
            {
                _consecutiveFailures = 0;
                _circuitOpenUntilUtc = DateTime.MinValue;
            }
        }

        private void RecordFailure()
        {
            lock (_stateLock)
            {
                _consecutiveFailures++;
                // The first failure blocks sending for 15 minutes, the second in a row for 30, and
                // the third and each later one for 60; any success resets the count.
                var cooldownMinutes = _consecutiveFailures == 1 ? 15 : (_consecutiveFailures == 2 ? 30 : 60);
                _circuitOpenUntilUtc = DateTime.UtcNow.AddMinutes(cooldownMinutes);
            }
        }

        private bool IsCircuitOpenLocked(DateTime nowUtc)
        {
            // The Locked suffix means the caller must already hold _stateLock.
            return nowUtc < _circuitOpenUntilUtc;
        }

        private bool HasAnyLiveFolderBin()
        {
            var bins = _configService.Current?.Bins;
            if (bins == null)
            {
                return false;
            }

            return bins.Any(b => b != null && !string.IsNullOrWhiteSpace(b.LiveFolderPath));
        }

        private bool HasFeatureBeenSentTodayLocked(string featureKey, string today)
        {
            if (_state.FeatureDates == null)
            {
                return false;
            }

            // Matching ignores case, so "LiveFolder" and "livefolder" count as the same feature on
            // the same day.
            var entry = featureKey + ":" + today;
            return _state.FeatureDates.Contains(entry, StringComparer.OrdinalIgnoreCase);
        }

        private void MarkFeatureSentTodayLocked(string featureKey, string today)
        {
            if (_state.FeatureDates == null)
            {
                _state.FeatureDates = new List<string>();
            }

            var suffix = ":" + today;
            // Removes every entry that is not from today, so the list only ever holds features
            // sent today; the first mark on a new UTC day clears all earlier days.
            _state.FeatureDates.RemoveAll(e => string.IsNullOrWhiteSpace(e) || !e.EndsWith(suffix, StringComparison.Ordinal));

            var entry = featureKey + suffix;
            if (!_state.FeatureDates.Contains(entry, StringComparer.OrdinalIgnoreCase))
            {
                _state.FeatureDates.Add(entry);
            }
        }

        /// <summary>
        /// DataContract deserialisation skips constructors, so EnsureDefaults replaces the nulls
        /// left by missing fields. A missing or unreadable file yields fresh state, which makes
        /// install, version, DAU and WAU all due again on the next heartbeat.
        /// </summary>
        private AnalyticsLocalState LoadState()
        {
            try
            {
                if (File.Exists(_stateFilePath))
                {
                    var bytes = File.ReadAllBytes(_stateFilePath);
                    using (var ms = new MemoryStream(bytes))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(AnalyticsLocalState));
                        var loaded = serializer.ReadObject(ms) as AnalyticsLocalState;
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

            return new AnalyticsLocalState();
        }

        /// <summary>
        /// The snapshot is serialised under the lock so it is consistent, and the disk write
        /// happens outside the lock. If the save fails, the in-memory state stays ahead of the file
        /// until the next successful save.
        /// </summary>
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
                lock (_stateLock)
                {
                    _state.EnsureDefaults();
                    using (var ms = new MemoryStream())
                    {
                        using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, "  "))
                        {
                            var serializer = new DataContractJsonSerializer(typeof(AnalyticsLocalState));
                            serializer.WriteObject(writer, _state);
                            writer.Flush();
                            payload = ms.ToArray();
                        }
                    }
                }

                var tmp = _stateFilePath + ".tmp";
                File.WriteAllBytes(tmp, payload);
                if (File.Exists(_stateFilePath))
                {
                    File.Delete(_stateFilePath);
                }
                File.Move(tmp, _stateFilePath);
            }
            catch
            {
            }
        }

        private static string GetUtcDateKey(DateTime utcNow)
        {
            // Invariant culture keeps the Gregorian calendar and ASCII digits whatever the user's
            // locale, so counter names are stable.
            return utcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string GetUtcIsoWeekKey(DateTime utcNow)
        {
            var culture = CultureInfo.InvariantCulture;
            var day = culture.Calendar.GetDayOfWeek(utcNow);
            var normalizedDay = day == DayOfWeek.Sunday ? 7 : (int)day;
            var thursday = utcNow.AddDays(4 - normalizedDay);
            var week = culture.Calendar.GetWeekOfYear(thursday, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}-W{1:00}", thursday.Year, week);
        }

        private static string SanitizeKeySegment(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            var lower = raw.Trim().ToLowerInvariant();
            // Runs of anything other than ASCII letters and digits become one '-', and dashes at
            // either end are trimmed: "Café Mode" becomes "caf-mode".
            return Regex.Replace(lower, "[^a-z0-9]+", "-").Trim('-');
        }

        /// <summary>
        /// The timer is stopped first so no new ticks start, then cancelling the token aborts any
        /// request in flight. After that, IsEnabled is false, so later Track calls do nothing.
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
                _heartbeatTimer?.Dispose();
            }
            catch
            {
            }
            _heartbeatTimer = null;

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

            try
            {
                _sendGate.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// This is the on-disk shape of the analytics state. Members are written in Order and named
        /// after their properties, so renaming a property orphans its saved value.
        /// </summary>
        [DataContract]
        private class AnalyticsLocalState
        {
            [DataMember(Order = 1)]
            public bool InstallReported { get; set; }

            [DataMember(Order = 2)]
            public string LastVersionReported { get; set; }

            [DataMember(Order = 3)]
            public string LastDauDate { get; set; }

            [DataMember(Order = 4)]
            public string LastWauWeek { get; set; }

            [DataMember(Order = 5)]
            public string LastErrorDate { get; set; }

            [DataMember(Order = 6)]
            public List<string> FeatureDates { get; set; } // Format: "feature:yyyy-MM-dd"

            public AnalyticsLocalState()
            {
                EnsureDefaults();
            }

            public void EnsureDefaults()
            {
                LastVersionReported = LastVersionReported ?? string.Empty;
                LastDauDate = LastDauDate ?? string.Empty;
                LastWauWeek = LastWauWeek ?? string.Empty;
                LastErrorDate = LastErrorDate ?? string.Empty;
                FeatureDates = FeatureDates ?? new List<string>();
            }
        }
    }
}
