using Microsoft.Extensions.Logging;

using AttendanceHub.Sync.Persistence;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Watches the outbox state between <i>samples</i> and says plainly when the ledger is growing and nothing is
/// draining it.
///
/// <para><b>Intent — check the slope, not the number.</b> The decisive condition is this sample's owed total
/// (<c>pending + sending + retry</c>) being <i>strictly greater</i> than the previous sample's, held for
/// <see cref="StallThreshold"/> consecutive polls — that is <i>producer outpacing consumer</i>. The watchdog only
/// logs; it never writes the ledger or decides a delivery outcome.</para>
/// </summary>
public sealed class DeliveryWatchdog : IAsyncDisposable
{
    /// <summary>How often the watchdog samples. Independent of the upload loop's cadence.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Consecutive strictly-growing samples required before the alarm fires. At the default 30s poll this is
    /// roughly five minutes of sustained growth. It is a streak, so a later flat or falling sample clears it.
    /// </summary>
    public const int StallThreshold = 10;

    /// <summary>Samples between the periodic per-device metrics lines.</summary>
    private const int StatusEveryNPolls = 10;

    private readonly ISyncStore _store;
    private readonly Func<IReadOnlyList<string>> _deviceIds;
    private readonly ILogger _log;
    /// <summary>
    /// Keyed by device id with ordinal comparison, so ids differing only in case get separate
    /// streaks. Entries are added on first sample and never removed, so a device dropped from the
    /// list keeps its last state.
    /// </summary>
    private readonly Dictionary<string, Watch> _watches = new(StringComparer.Ordinal);

    private Task? _loop;
    private int _polls;

    public DeliveryWatchdog(ISyncStore store, Func<IReadOnlyList<string>> deviceIds, ILogger? log = null)
    {
        _store = store;
        _deviceIds = deviceIds;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>Start the poll loop.</summary>
    public void Start(CancellationToken ct) => _loop = Task.Run(() => RunAsync(ct), CancellationToken.None);

    /// <summary>
    /// The poll loop. One sample per <see cref="PollInterval"/>, the first after one interval. Sampling failures
    /// are logged and the loop continues — a watchdog that dies silently is the exact failure mode it exists to
    /// prevent.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        _log.LogInformation(
            "DELIVERY_WATCHDOG_START pollMs={P} stallThresholdSamples={T} — independent of the upload loop; watches ledger backlog growth, not uploader activity",
            (int)PollInterval.TotalMilliseconds, StallThreshold);

        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // PeriodicTimer fires only after a full interval, so the first sample comes 30s after
            // start, not at once. Cancelling ct ends the wait with OperationCanceledException,
            // which is swallowed below so the stop line is still logged.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await SampleAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }

        _log.LogInformation("DELIVERY_WATCHDOG_STOP");
    }

    /// <summary>
    /// Take one sample of every device's outbox state and update the per-device streak. A failure to read a
    /// device's stats is logged and that device skipped — one unreadable store must not silence the rest.
    /// </summary>
    public async Task SampleAsync(CancellationToken ct = default)
    {
        try
        {
            // A null list from the delegate counts as no devices. ToArray takes a snapshot, so the
            // loop never iterates a list the delegate's owner changes mid-sample.
            var ids = _deviceIds()?.ToArray() ?? Array.Empty<string>();
            var status = new List<string>(ids.Length);

            foreach (var deviceId in ids)
            {
                UploadOutboxStats stats;
                try { stats = await _store.GetUploadStatsAsync(deviceId, ct).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "DELIVERY_WATCH_SAMPLE_FAILED device={Device} — cannot judge delivery", deviceId);
                    // A failed read leaves that device's Watch untouched, so its streak neither
                    // grows nor clears on this sample.
                    continue;
                }

                if (!_watches.TryGetValue(deviceId, out var watch))
                {
                    watch = new Watch();
                    _watches[deviceId] = watch;
                }

                // Sent is left out on purpose: owed counts only work not yet delivered. For
                // example pending 4, sending 1, retry 2 gives owed 7.
                var owed = stats.Pending + stats.Sending + stats.Retry;
                Evaluate(deviceId, owed, stats.Pending, stats.Sending, stats.Retry, stats.Sent, stats.LastSuccessAt, watch);
                status.Add($"{deviceId}:owed={owed},pending={stats.Pending},retry={stats.Retry},sent={stats.Sent}");
            }

            // Counted even when no device could be read, so the metrics line comes every tenth
            // sample by wall time, not by successful samples.
            _polls++;

            // A periodic status line so a glance at the log is never silent.
            if (_polls % StatusEveryNPolls == 0 && status.Count > 0)
                _log.LogInformation("DELIVERY_METRICS {Status} samples={Samples}", string.Join(" ", status), _polls);
        }
        catch (Exception ex)
        {
            // Ledger read failures are caught per device above, so this mainly catches failures of
            // the device id delegate; nothing escapes to end the loop.
            _log.LogWarning(ex, "DELIVERY_WATCHDOG_ERROR — sample skipped");
        }
    }

    private void Evaluate(
        string deviceId, long owed, long pending, long sending, long retry, long sent,
        DateTimeOffset? lastSuccessAt, Watch w)
    {
        // ── STRICTLY GROWING ────────────────────────────────────────────────────────────────────
        // This sample's owed total is higher than the last one's. The producer added more work than the
        // consumer removed.
        if (owed > 0 && owed > w.LastOwed)
        {
            w.GrowthStreak++;
            // The stalled-for time below is measured from here, the first growing sample of the
            // current streak.
            if (w.GrowthStreak == 1) w.FirstGrowthAt = DateTimeOffset.UtcNow;
            // The baseline moves up each growing sample, so every step of the streak must beat the
            // one before, not the start of the streak.
            w.LastOwed = owed;

            // Sent is deliberately NOT part of this condition; backlog growth is what the alarm measures.
            var alarmTransition = !w.Alarmed && w.GrowthStreak >= StallThreshold;
            // After the first alarm it repeats every StallThreshold further growing samples: at
            // streak 10, 20, 30, and so on.
            var repeat = w.Alarmed && (w.GrowthStreak % StallThreshold) == 0;

            if (alarmTransition || repeat)
            {
                w.Alarmed = true;
                // A tie between retry and pending counts as pending-dominated.
                var kind = retry > pending
                    ? "RETRY_DOMINATED — the endpoint is reachable but refusing; check the API token and any server-side rejection."
                    : "PENDING_DOMINATED — nothing is being attempted; check upload.enabled in the config this process actually loaded.";
                _log.LogWarning(
                    "UPLOAD_STALL device={Device} owed={O} pending={P} sending={Sn} retry={R} consecutiveGrowingSamples={N} stalledForSec={Sec} sent={Se} lastSuccessAt={Ls} — the backlog is growing and nothing has drained it for {N} consecutive samples. This is DELIVERY, not acquisition. Punches are still being captured to the ledger and are NOT lost, but they are NOT reaching the API either. " + kind,
                    deviceId, owed, pending, sending, retry, w.GrowthStreak,
                    (int)(DateTimeOffset.UtcNow - w.FirstGrowthAt).TotalSeconds,
                    sent, lastSuccessAt?.ToString("o") ?? "(never)", w.GrowthStreak);
            }
            // Returning here keeps the reset below from running on a growing sample.
            return;
        }

        // Flat or shrinking — the pipeline is draining (or the device owes nothing). Clear the streak so a
        // briefly-full queue that is being worked off never looks like a stall.
        if (w.Alarmed)
        {
            _log.LogInformation(
                "UPLOAD_STALL_CLEARED device={Device} owed={O} pending={P} sending={Sn} retry={R} sent={Se} stalledForSamples={N} — the backlog is no longer growing. Punches captured while stalled are still in the ledger and are NOT lost; a later cycle claims them.",
                deviceId, owed, pending, sending, retry, sent, w.GrowthStreak);
        }
        // Runs on any flat or falling sample, and also when owed is 0, so an empty outbox is never
        // counted as growth.
        w.GrowthStreak = 0;
        w.Alarmed = false;
        // With the -1 sentinel, a device's first nonzero sample already counts as growth, starting
        // the streak at 1.
        w.LastOwed = owed;
    }

    public async ValueTask DisposeAsync()
    {
        // The watchdog holds no resources; this exists so the host disposes it deterministically on shutdown.
        // The poll loop, stopped by the token given to Start, is awaited first so the final state is
        // not read while a sample is still writing _watches; after five seconds this throws.
        if (_loop is not null) await _loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        _log.LogInformation("DELIVERY_WATCHDOG_FINAL_STATE {State}",
            string.Join(" ", _watches.Select(kv => $"{kv.Key}:owed={kv.Value.LastOwed},streak={kv.Value.GrowthStreak},alarmed={kv.Value.Alarmed}")));
    }

    private sealed class Watch
    {
        /// <summary>
        /// Consecutive samples in which the owed total was strictly greater than the previous one. A flat or
        /// falling sample clears it.
        /// </summary>
        public int GrowthStreak;
        public bool Alarmed;
        public DateTimeOffset FirstGrowthAt;
        /// <summary>
        /// Any first reading of 0 or more is above -1, but the owed &gt; 0 check keeps a first
        /// empty outbox from counting.
        /// </summary>
        public long LastOwed = -1; // sentinel: nothing sampled yet
    }
}
