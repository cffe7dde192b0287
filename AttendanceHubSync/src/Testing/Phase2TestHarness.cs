using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Reconciliation;

namespace AttendanceHub.Sync.Testing;

/// <summary>
/// Device-trial harness (USB/UDP comparison + coexistence + long-read stability). No SQLite, no DeviceWorker,
/// no uploader. Wraps one <see cref="ReadApiProbeService"/> so the existing dispose/probe code is reused.
/// </summary>
public sealed class Phase2TestHarness
{
    private readonly IZkComSession _session;
    private readonly ReadApiProbeService _probe;
    private readonly string _deviceId;
    private readonly ILogger _log;
    private readonly List<RawAttendanceEvent> _rtEvents = new();
    private readonly object _rtGate = new();

    public Phase2TestHarness(IZkComSession session, string deviceId, ILogger? log = null)
    {
        _session = session;
        _deviceId = deviceId;
        _probe = new ReadApiProbeService(session, deviceId, log);
        _log = log ?? NullLogger.Instance;
        _session.AttendanceReceived += OnRt;
    }

    public IReadOnlyList<RawAttendanceEvent> RealtimeEvents
    {
        get { lock (_rtGate) return _rtEvents.ToArray(); }
    }

    private void OnRt(RawAttendanceEvent evt) // fires on the pump thread
    {
        // Runs on the pump thread while callers read the list, so every access goes through
        // _rtGate.
        lock (_rtGate) _rtEvents.Add(evt);
        _log.LogInformation("PHASE2_RT device={Device} gen={Gen} pin={Pin} at={Y}-{Mo:00}-{D:00}T{H:00}:{Mi:00}:{S:00} src={Src} count={N}",
            _deviceId, evt.Generation, evt.PersonnelCode, evt.Year, evt.Month, evt.Day, evt.Hour, evt.Minute, evt.Second, evt.SourceApi, _rtEvents.Count);
    }

    public void ResetRealtimeBuffer() { lock (_rtGate) _rtEvents.Clear(); }

    /// <summary>
    /// Realtime listener active ⇒ run a long read in parallel ⇒ after the long read, re-read once to confirm
    /// the events that arrived during the read are now in the stored log. The caller provides the physical punch.
    /// RegEvent is registered here with eventMask=1; rows from before registration are NOT expected.
    /// </summary>
    public async Task<CoexistenceResult> RunRealtimeDuringLongReadAsync(
        TimeSpan readWindowLookback, int maxRecords, TimeSpan punchWait, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var started = DateTimeOffset.UtcNow;
        ResetRealtimeBuffer();
        // Register before sampling the buffer count so events from before registration are not
        // counted as arriving during the read.
        await _session.RegEventAsync(1, ct).ConfigureAwait(false);
        var rtAtStart = RealtimeEvents.Count;

        _log.LogInformation("PHASE2_COEXISTENCE_BEGIN device={Device} punchWait={Wait}s — make a physical punch now if possible", _deviceId, (int)punchWait.TotalSeconds);

        // The read starts without being awaited so it runs while the punch window is open; the end
        // bound is two minutes ahead so punches made during the wait fall inside the range.
        var readTask = _probe.ReadNormalizedAsync(AttendanceReadMode.Auto, DateTimeOffset.UtcNow.Add(-readWindowLookback), DateTimeOffset.UtcNow.AddMinutes(2), maxRecords, ct);
        var punchWindow = Task.Delay(punchWait, ct); // hold the read open while the caller punches
        // Both must finish: the result covers at least punchWait even when the read returns early.
        await Task.WhenAll(readTask, punchWindow).ConfigureAwait(false);
        var read = await readTask.ConfigureAwait(false);
        // Snapshot the buffer once so every count below uses the same set, even if events keep
        // arriving.
        var rtAfterRead = RealtimeEvents.ToArray();

        // re-read once to see whether rows that arrived via RT during the first read are now confirmed
        var second = await _probe.ReadNormalizedAsync(AttendanceReadMode.Auto, DateTimeOffset.UtcNow.Add(-readWindowLookback), DateTimeOffset.UtcNow.AddMinutes(2), maxRecords, ct).ConfigureAwait(false);
        // Realtime and stored rows are matched on (pin, punch time) only, so a stored row from an
        // earlier punch with the same pin and second also counts as confirmed.
        var rtPinsTimes = rtAfterRead.Select(e => (e.PersonnelCode, Punch: NormalizedReadResult.PunchTime(e))).ToHashSet();
        var confirmed = second.Records.Where(r => rtPinsTimes.Contains((r.PersonnelCode, NormalizedReadResult.PunchTime(r)))).ToList();

        var result = new CoexistenceResult(
            DeviceId: _deviceId, SessionGeneration: _session.Generation, OwnerThreadId: _session.Info.OwnerThreadId, Apartment: _session.Info.ApartmentState,
            StartedAt: started, CompletedAt: DateTimeOffset.UtcNow, ReadMs: (long)read.Duration.TotalMilliseconds, ReadStatus: read.Status, ReadRecords: read.RecordsRead,
            RealtimeDuringRead: rtAfterRead.Length - rtAtStart, RealtimeTotal: rtAfterRead.Length, RealtimeEvents: rtAfterRead,
            SecondReadRecords: second.Records.Count, PunchesConfirmedInSecondRead: confirmed.Count,
            DuplicateRealtime: rtAfterRead.GroupBy(e => (e.PersonnelCode, Punch: NormalizedReadResult.PunchTime(e))).Count(g => g.Count() > 1),
            Errors: errors);

        _log.LogInformation("PHASE2_COEXISTENCE_END device={Device} readMs={Ms} readStatus={St} rtDuring={Rt} rtTotal={RtAll} second={S2} confirmed={Conf} dups={Dups} realPunch={Punch}",
            _deviceId, result.ReadMs, result.ReadStatus, result.RealtimeDuringRead, result.RealtimeTotal, result.SecondReadRecords,
            result.PunchesConfirmedInSecondRead, result.DuplicateRealtime, result.RealtimeDuringRead > 0 ? "PASS" : "NOT_EXECUTED");
        return result;
    }

    /// <summary>Repeated full reads + an optional session recreate (owner-thread teardown/recreate), to check
    /// stability — particularly that the long read does NOT silently kill the receiver.</summary>
    public async Task<LongReadStabilityResult> RunLongReadStabilityAsync(
        int longReadCount, TimeSpan lookback, int maxRecords, bool includeRecreate, CancellationToken ct = default)
    {
        var samples = new List<NormalizedReadResult>();
        var errors = new List<string>();
        var gens = new List<int>();
        var started = DateTimeOffset.UtcNow;

        for (var i = 0; i < longReadCount; i++)
        {
            // The generation is recorded before each read so a change between iterations shows
            // which read crossed a session recreate.
            gens.Add(_session.Generation);
            try
            {
                var sample = await _probe.ReadNormalizedAsync(AttendanceReadMode.Auto, DateTimeOffset.UtcNow.Add(-lookback), DateTimeOffset.UtcNow.AddMinutes(2), maxRecords, ct).ConfigureAwait(false);
                samples.Add(sample);
                // TrueEmpty counts as a healthy read, not an error.
                if (sample.Status is not (AttendanceReadStatus.Success or AttendanceReadStatus.TrueEmpty)) errors.Add($"read[{i}]={sample.Status}:{sample.ErrorDescription}");
                if (i == 0) await Task.Delay(2000, ct).ConfigureAwait(false); // spacing after the first read
            }
            catch (Exception ex) { errors.Add($"read[{i}] exception {ex.GetType().Name}: {ex.Message}"); }
        }

        if (includeRecreate)
        {
            try
            {
                // The recreate runs after all reads; the generation added next should differ from
                // those before it.
                await _session.RecreateSessionAsync(ct).ConfigureAwait(false);
                gens.Add(_session.Generation);
                var after = await _probe.ReadNormalizedAsync(AttendanceReadMode.Auto, DateTimeOffset.UtcNow.Add(-lookback), DateTimeOffset.UtcNow.AddMinutes(2), maxRecords, ct).ConfigureAwait(false);
                samples.Add(after);
            }
            catch (Exception ex) { errors.Add("recreate-read exception " + ex.GetType().Name + ": " + ex.Message); }
        }

        // RealtimeCount is taken after the reads to show whether the receiver still delivered
        // events during them.
        var result = new LongReadStabilityResult(_deviceId, started, DateTimeOffset.UtcNow, _session.Info.OwnerThreadId, _session.Info.ApartmentState, gens, samples, errors, RealtimeEvents.Count);
        _log.LogInformation("PHASE2_STABILITY device={Device} samples={N} errors={E} gens=[{G}] rt={Rt} owner={Ow}",
            _deviceId, samples.Count, errors.Count, string.Join(",", gens), result.RealtimeCount, result.OwnerThreadId);
        return result;
    }

    public ValueTask DisposeAsync()
    {
        // Unsubscribe so the session no longer holds this harness or calls OnRt after disposal.
        _session.AttendanceReceived -= OnRt;
        return ValueTask.CompletedTask;
    }
}
