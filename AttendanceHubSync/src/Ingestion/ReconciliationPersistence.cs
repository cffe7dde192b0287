using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Ingestion;

/// <summary>
/// Normalizes reconciliation rows, persists them as a batch and advances the
/// per-device watermark only after a fully committed batch.
/// </summary>
public sealed class ReconciliationPersistence
{
    private readonly ISyncStore _store;
    private readonly ILogger _log;
    private readonly TimeSpan _futureTolerance;
    private readonly TimeSpan _ingestRetention;

    public ReconciliationPersistence(
        ISyncStore store,
        TimeSpan futureTolerance,
        ILogger? log = null,
        TimeSpan? ingestRetention = null)
    {
        _store = store;
        _futureTolerance = futureTolerance;
        _ingestRetention = ingestRetention ?? RetentionPolicy.PunchRetention;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Returns the persisted watermark for a device (null if none).</summary>
    public Task<ReconciliationWatermark?> LoadWatermarkAsync(
        string deviceId, CancellationToken cancellationToken = default)
    {
        return _store.GetWatermarkAsync(deviceId, cancellationToken);
    }

    /// <summary>
    /// Idempotent persist of one read's rows. Watermark is advanced only when
    /// <paramref name="allowWatermarkAdvance"/> is true.
    /// </summary>
    public async Task<ReconciliationPersistOutcome> PersistReadAsync(
        string deviceId,
        IReadOnlyList<RawAttendanceEvent> rows,
        PunchSource source,
        int sessionGeneration,
        TimeSpan overlap,
        TimeSpan clockSkewTolerance,
        bool allowWatermarkAdvance = true,
        CancellationToken cancellationToken = default)
    {
        // One host instant for the whole read.
        var hostNow = DateTimeOffset.UtcNow;
        // Every row is stamped with this read's session generation before normalizing, so stored
        // punches record which device session produced them.
        var normalized = rows
            .Select(r => PunchNormalizer.FromRaw(r with { Generation = sessionGeneration }, deviceId, source,
                hostNow, _futureTolerance, _ingestRetention))
            .ToList();

        // The upsert runs before any watermark decision; the watermark logic below relies on its
        // commit flags, failure count and rejected rows.
        var batch = await _store.UpsertBatchAsync(normalized, cancellationToken).ConfigureAwait(false);

        // Watermark advancement rule: advance only from normal rows and
        // future-hold rows inside the horizon, only when every batch committed
        // with none failed, only forward of the persisted watermark, and only
        // when no rejected row lies later than the candidate.
        var horizon = DeviceClock.Now().Add(_futureTolerance);
        // Only Acceptable rows and FutureHold rows no later than the horizon count toward the
        // watermark; Invalid and Expired rows never move it.
        var durableRows = normalized
            .Where(p => p.TimeStatus == PunchTimeStatus.Acceptable ||
                        (p.TimeStatus == PunchTimeStatus.FutureHold && p.PunchTime <= horizon))
            .ToList();

        // The watermark is re-read after the upsert so the forward-only check compares against
        // what is actually stored now.
        var existing = await _store.GetWatermarkAsync(deviceId, cancellationToken).ConfigureAwait(false);
        var previous = existing?.LastPersistedPunchTime;

        // An empty read, or one where every row was rejected, leaves Inserted and Duplicates at
        // zero and keeps the watermark where it is. Duplicates count as progress because those
        // rows are already stored.
        var watermarkMayAdvance = allowWatermarkAdvance && batch.AllCommitted && batch.BatchesFailed == 0
            && (batch.Inserted > 0 || batch.Duplicates > 0);

        DateTimeOffset? newWatermark = previous;
        var advanced = false;

        if (watermarkMayAdvance)
        {
            var candidate = ReconciliationWatermark.ComputeAdvanceCandidate(durableRows, previous, horizon);
            // Forward only: a candidate equal to or earlier than the stored watermark is
            // discarded, so a re-read of older rows never moves it back.
            if (candidate is not null && (previous is null || candidate > previous))
            {
                // Max over an empty sequence of nullable values yields null, so a batch with no
                // rejected rows passes the check below.
                var rejectedMax = batch.RejectedRows.Select(r => (DateTimeOffset?)r.PunchTime).Max();
                // A rejected row later than the candidate holds the watermark, so the next read
                // still starts early enough to reach that row again.
                if (rejectedMax is null || rejectedMax <= candidate)
                {
                    var candidateWm = new ReconciliationWatermark(
                        deviceId, candidate, overlap, clockSkewTolerance, DateTimeOffset.UtcNow, sessionGeneration);
                    await _store.SaveWatermarkAsync(candidateWm, cancellationToken).ConfigureAwait(false);
                    newWatermark = candidate;
                    advanced = true;
                }
                else
                {
                    _log.LogWarning("WATERMARK_HOLD device={Device} candidate={C} rejectedMax={F}",
                        deviceId, candidate, rejectedMax);
                }
            }
        }
        else if (!batch.AllCommitted || batch.BatchesFailed > 0)
        {
            _log.LogWarning("WATERMARK_NOT_ADVANCED device={Device} batchesFailed={F} error={Err}",
                deviceId, batch.BatchesFailed, batch.Error);
        }

        // These counts come from normalization, not from the store, so they include rows the store
        // may also count as rejected.
        var futureHold = normalized.Count(p => p.TimeStatus == PunchTimeStatus.FutureHold);
        var invalid = normalized.Count(p => p.TimeStatus == PunchTimeStatus.Invalid);
        var expired = normalized.Count(p => p.TimeStatus == PunchTimeStatus.Expired);

        _log.LogInformation(
            "RECON_PERSIST device={Device} src={Src} in={N} inserted={I} dups={D} rejected={R} expired={X} future={Fut} invalid={Inv} committed={C} watermarkAdvanced={WA} wm={WM} gen={G}",
            deviceId, source, normalized.Count, batch.Inserted, batch.Duplicates, batch.Rejected, expired,
            futureHold, invalid, batch.AllCommitted, advanced, newWatermark, sessionGeneration);

        return new ReconciliationPersistOutcome(deviceId, batch, previous, newWatermark, advanced,
            futureHold, invalid, expired, sessionGeneration);
    }
}

/// <summary>Outcome of one reconciliation persist (watermark + batch counters).</summary>
public sealed record ReconciliationPersistOutcome(
    string DeviceId,
    BatchPersistResult Batch,
    DateTimeOffset? WatermarkBefore,
    DateTimeOffset? WatermarkAfter,
    bool WatermarkAdvanced,
    int FutureHoldCount,
    int InvalidCount,
    int ExpiredCount,
    int SessionGeneration);
