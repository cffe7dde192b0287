/*
 * Runs attendance reads against a device session to find which read APIs the device actually
 * supports, then turns the results into a capability class and a watermark plan. ProbeAsync issues
 * one read for a chosen mode, checks the returned records for duplicates, future timestamps and
 * ordering, and packs everything into a ReadApiProbeResult. ReadNormalizedAsync does a plain read
 * and returns only the normalized result. A caller collects probe results and hands them to
 * AssessAsync, which classifies the device. DesignWatermark is static and needs no session.
 */
using System.Diagnostics;
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Reconciliation;

public sealed class ReadApiProbeService
{
    /// <summary>
    /// Every read goes through this session, and its Generation and Info are read again at each
    /// logging and result-building step.
    /// </summary>
    private readonly IZkComSession _session;
    private readonly string _deviceId;
    private readonly ILogger _log;

    /// <summary>
    /// A null logger becomes NullLogger.Instance, so every log call below can run without null
    /// checks.
    /// </summary>
    public ReadApiProbeService(IZkComSession session, string deviceId, ILogger? log = null)
    {
        _session = session;
        _deviceId = deviceId;
        _log = log ?? NullLogger.Instance;
    }

    public async Task<ReadApiProbeResult> ProbeAsync(
        AttendanceReadMode mode,
        DateTimeOffset start,
        DateTimeOffset end,
        int maxRecords,
        bool allowEmptyAsSuccess = true,
        CancellationToken ct = default)
    {
        // Maps the mode to the API name the device is expected to report, and any other mode is
        // labelled Auto. This label becomes the probe's API name, which AssessAsync later matches
        // on.
        var apiLabel = mode switch
        {
            AttendanceReadMode.TimeWindow => "ReadTimeGLogData",
            AttendanceReadMode.NewOnly => "ReadNewGLogData",
            AttendanceReadMode.LegacyFull => "ReadGeneralLogData",
            _ => "Auto",
        };

        // Wall-clock times go into the result, while the Stopwatch supplies the elapsed
        // milliseconds in the end log and is unaffected by clock changes.
        var started = DateTimeOffset.UtcNow;
        var sw = Stopwatch.StartNew();
        _log.LogInformation(
            "PHASE2_PROBE_BEGIN device={Device} api={Api} start={Start} end={End} max={Max} gen={Gen} ownerThread={Tid}",
            _deviceId, apiLabel, start, end, maxRecords, _session.Generation, _session.Info.OwnerThreadId);

        var request = new AttendanceReadRequest(start, end, mode, maxRecords, false, false);
        var result = await _session.ReadAttendanceAsync(request, ct).ConfigureAwait(false);
        sw.Stop();
        var finished = DateTimeOffset.UtcNow;
        // Coherence is computed from whatever records came back, even when the read status is a
        // failure.
        var coherence = Analyze(result.Records);

        // Both Success and TrueEmpty count as success, so an empty but valid read still passes.
        var statusOk = IsSuccessStatus(result.Status);
        var normalized = NormalizedReadResult.From(_deviceId, _session.Generation, request, result, started, finished, statusOk);

        // A probe matches only when the read succeeded and the reported API equals the expected
        // label or starts with it. For example, ReadGeneralLogData followed by any suffix still
        // matches that label.
        var matched = statusOk
            && (result.ApiUsed == apiLabel || result.ApiUsed.StartsWith(apiLabel, StringComparison.Ordinal));

        var status = result.Status;
        // Only a failed read through an unexpected API is relabelled CapabilityUnsupported. Other
        // statuses keep their value, even when the API did not match.
        if (!matched && result.Status == AttendanceReadStatus.ReadFailure)
        {
            status = AttendanceReadStatus.CapabilityUnsupported;
        }

        // The overall success flag passed here is statusOk && matched, kept separate from matched
        // itself. If the session gave no error text and the API did not match, a message is built
        // from the label and the last error.
        var probe = new ReadApiProbeResult(
            _deviceId,
            apiLabel,
            result.DrainApiUsed,
            _session.Generation,
            started,
            finished,
            finished - started,
            matched,
            result.LastError,
            result.Records.Count,
            statusOk && matched,
            coherence.Chronological,
            coherence.DuplicateKeys,
            coherence.FutureCount,
            coherence.OutOfOrderCount,
            status,
            result.Error ?? (matched ? null : $"{apiLabel} unsupported/failed; lastError={result.LastError}"),
            normalized);

        _log.LogInformation(
            "PHASE2_PROBE_END device={Device} api={Api} status={Status} loadOk={Load} lastError={Err} count={Count} complete={Complete} coherent={Coh} dups={Dups} future={Fut} ooo={Ooo} ms={Ms} gen={Gen}",
            _deviceId, apiLabel, status, probe.LoadReturned, probe.LastError, probe.RecordsEnumerated, probe.EnumerationComplete,
            probe.ChronologicallyCoherent, probe.DuplicateKeyCount, probe.FutureTimestampCount, probe.OutOfOrderCount,
            sw.ElapsedMilliseconds, _session.Generation);

        return probe;
    }

    /// <summary>
    /// Reads like ProbeAsync but with the request's fifth flag set to true. It skips coherence
    /// checks and API matching and returns the normalized result directly. Its log line adds
    /// throughput and the session's owner thread and apartment state.
    /// </summary>
    public async Task<NormalizedReadResult> ReadNormalizedAsync(
        AttendanceReadMode mode,
        DateTimeOffset start,
        DateTimeOffset end,
        int maxRecords,
        CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        var request = new AttendanceReadRequest(start, end, mode, maxRecords, true, false);
        var result = await _session.ReadAttendanceAsync(request, ct).ConfigureAwait(false);
        var finished = DateTimeOffset.UtcNow;
        var statusOk = IsSuccessStatus(result.Status);
        var normalized = NormalizedReadResult.From(_deviceId, _session.Generation, request, result, started, finished, statusOk);

        _log.LogInformation(
            "PHASE2_LONG_READ device={Device} api={Api} status={Status} records={N} empty={Empty} complete={Complete} ms={Ms} rps={Rps} err={Err} gen={Gen} owner={Owner} apt={Apt}",
            _deviceId, normalized.ReadApi, normalized.Status, normalized.RecordsRead, normalized.IsEmpty, normalized.IsComplete,
            (long)normalized.Duration.TotalMilliseconds, normalized.RecordsPerSecond, normalized.ErrorDescription,
            normalized.SessionGeneration, _session.Info.OwnerThreadId, _session.Info.ApartmentState);

        return normalized;
    }

    /// <summary>
    /// Classifies the device from collected probes. If several probes share one API, only the last
    /// in the list counts. Time-window and new-only probes match by exact name, while legacy
    /// matches by a case-insensitive substring.
    /// </summary>
    public async Task<ReadCapabilityAssessment> AssessAsync(IReadOnlyList<ReadApiProbeResult> probes, CancellationToken ct = default)
    {
        var time = probes.LastOrDefault(p => p.ApiName == "ReadTimeGLogData");
        var newOnly = probes.LastOrDefault(p => p.ApiName == "ReadNewGLogData");
        var legacy = probes.LastOrDefault(p => p.ApiName.Contains("ReadGeneralLogData", StringComparison.OrdinalIgnoreCase));

        DeviceReadCapability capability;
        string recommendation;
        string evidence;

        var legacyOk = legacy is not null && legacy.LoadReturned && IsSuccessStatus(legacy.Status);
        // The legacy-only class is checked first. Legacy must have loaded with a success status
        // while neither the time-window nor the new-only probe loaded or was run. For example,
        // legacy Success, time LoadReturned=false and no new-only probe gives LegacySsrOnly.
        if (legacyOk
            && (time is null || !time.LoadReturned)
            && (newOnly is null || !newOnly.LoadReturned))
        {
            capability = DeviceReadCapability.LegacySsrOnly;
            recommendation = "Phase 3 primary: ReadGeneralLogData + SSR_GetGeneralLogData with overlap watermark; do NOT rely on ReadTimeGLogData or ReadNewGLogData.";
            // The legacy! operator relies on legacyOk having already ruled out null.
            evidence = $"ReadTimeGLogData unsupported (status={time?.Status}, err={time?.LastError}); ReadNewGLogData unsupported (status={newOnly?.Status}, err={newOnly?.LastError}); legacy succeeded (count={legacy!.RecordsEnumerated}).";
        }
        else if (time is not null && time.EnumerationComplete && IsSuccessStatus(time.Status) && time.LoadReturned)
        {
            // This is reached whenever the legacy-only case fails, including when legacy succeeded
            // but the time-window probe also loaded. The time-window probe must have loaded,
            // completed enumeration and reported success.
            capability = DeviceReadCapability.NewArchReadTimeSupported;
            recommendation = "Phase 3 primary: ReadTimeGLogData(window) + SSR_GetGeneralLogData drain; keep legacy fallback.";
            evidence = $"ReadTimeGLogData succeeded (count={time.RecordsEnumerated}, coherent={time.ChronologicallyCoherent}); New={newOnly?.Status}; Legacy={legacy?.Status}";
        }
        else
        {
            // Everything else lands here, including an empty probe list, since both earlier
            // conditions then fail.
            capability = DeviceReadCapability.ReadApiUncertain;
            recommendation = "Phase 3: run legacy SSR path as default until more device evidence; keep capability matrix updated.";
            evidence = $"Time={time?.Status}/{time?.LoadReturned}, New={newOnly?.Status}/{newOnly?.LoadReturned}, Legacy={legacy?.Status}/{legacy?.LoadReturned} — insufficient for exclusive choice.";
        }

        var assessment = new ReadCapabilityAssessment(_deviceId, capability, recommendation, evidence, DateTimeOffset.UtcNow);
        _log.LogInformation(
            "PHASE2_CAPABILITY_CLASS device={Device} class={Class} recommend={Rec} evidence={Ev}",
            _deviceId, capability, recommendation, evidence);
        return assessment;
    }

    /// <summary>
    /// Uses the earlier of the persisted and acknowledged times as the watermark and subtracts the
    /// overlap. For example, persisted 10:00, acked 09:50 and a 15 min overlap give a window start
    /// of 09:35. With neither value known, the start is DateTimeOffset.MinValue. The clockSkew
    /// value is only stored and formatted into rule text and does not move the window start.
    /// </summary>
    public static WatermarkPlan DesignWatermark(
        string deviceId,
        DateTimeOffset? lastPersisted,
        DateTimeOffset? lastAcked,
        TimeSpan overlap,
        TimeSpan clockSkew)
    {
        var watermark = Min(lastPersisted, lastAcked);
        var windowStart = !watermark.HasValue ? DateTimeOffset.MinValue : watermark.Value.Add(-overlap);
        var state = new WatermarkState(deviceId, lastPersisted, lastAcked, overlap, clockSkew, windowStart);

        // The rules and open questions are fixed text returned with the state. Nothing here
        // enforces them, and only the overlap and skew minutes are inserted.
        var rules = new[]
        {
            "Logical watermark = min(last_persisted_punch, last_acked_punch) when ACK-aware; Phase 3 may use persisted-only first.",
            $"Window start = watermark - overlap ({overlap.TotalMinutes:0.#} min).",
            $"Window end = device_now + clock_skew_tolerance ({clockSkew.TotalMinutes:0.#} min), never past host_now + tolerance.",
            "Future timestamps (punch_time > host_now + skew): hold as suspect; do not advance watermark past max(future) until resolved.",
            "Out-of-order: accept into set keyed by (device_id, personnel_code, punch_time); order only for watermark = max(observed punch_time among durable rows).",
            "Duplicate observations (same identity): local idempotent ignore; count as DuplicateObservation.",
            "Replay after reconnect: always re-read [watermark - overlap, now]; rely on identity dedupe, not cursor exclusivity.",
            "ReadNewGLogData is NOT a durable cursor unless multi-process persistence is proven; Phase 2 treats it experimental.",
            "TrueEmpty means load returned true and drain yielded 0 rows. Read=false is ReadFailure even if GetDeviceStatus att count > 0.",
        };

        var openQuestions = new[]
        {
            "ReadTimeGLogData inclusivity of [start,end] bounds (runtime still fails on this device).",
            "Whether SSR drain after ReadGeneralLogData can be limited without full buffer load (device att count ~50k).",
            "ReadNewGLogData reset semantics across process restart (see probe notes).",
            "Device clock vs host clock skew measurement procedure.",
        };

        return new WatermarkPlan(state, rules, openQuestions);
    }

    private static bool IsSuccessStatus(AttendanceReadStatus status) =>
        status is AttendanceReadStatus.Success or AttendanceReadStatus.TrueEmpty;

    /// <summary>
    /// Null means unknown rather than smallest, so one known value beats a missing one and two
    /// nulls give null.
    /// </summary>
    private static DateTimeOffset? Min(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (!a.HasValue)
        {
            return b;
        }

        if (!b.HasValue)
        {
            return a;
        }

        return a < b ? a : b;
    }

    /// <summary>
    /// Scans records in the order the session returned them. An empty list counts as coherent with
    /// all counts zero.
    /// </summary>
    private static Coherence Analyze(IReadOnlyList<RawAttendanceEvent> records)
    {
        if (records.Count == 0)
        {
            return new Coherence(true, 0, 0, 0);
        }

        var seen = new HashSet<string>();
        var duplicates = 0;
        var future = 0;
        var outOfOrder = 0;
        RawAttendanceEvent? previous = null;
        var now = DateTimeOffset.UtcNow;
        // A punch is future when it is more than five minutes past the host's current UTC time.
        // This tolerance is fixed here, not taken from a caller.
        var skew = TimeSpan.FromMinutes(5);

        foreach (var record in records)
        {
            // Identity is the personnel code plus the punch time to the second, so three identical
            // entries add two duplicates.
            var key = $"{record.PersonnelCode}|{record.Year:0000}-{record.Month:00}-{record.Day:00}T{record.Hour:00}:{record.Minute:00}:{record.Second:00}";
            if (!seen.Add(key))
            {
                duplicates++;
            }

            var punchTime = NormalizedReadResult.PunchTime(record);
            if (punchTime > now + skew)
            {
                future++;
            }

            // Only adjacent records are compared. Times 10:00, 09:00, 09:30 give one out-of-order
            // step, because 09:30 is after its predecessor 09:00.
            if (previous is not null && punchTime < NormalizedReadResult.PunchTime(previous))
            {
                outOfOrder++;
            }

            previous = record;
        }

        // Chronological is true only when no adjacent pair went backwards, and duplicates or
        // future punches do not affect it.
        return new Coherence(outOfOrder == 0, duplicates, future, outOfOrder);
    }

    private readonly record struct Coherence(bool Chronological, int DuplicateKeys, int FutureCount, int OutOfOrderCount);
}
