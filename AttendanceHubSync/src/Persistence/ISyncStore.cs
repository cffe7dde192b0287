/*
 * Asynchronous store for normalized punches, per-device reconciliation watermarks and an upload
 * outbox, released through async disposal. Outbox records are claimed in batches under a sending
 * lease. Each record is then settled by an acknowledgement outcome with a retry policy, moved to a
 * client dead-letter queue, or recovered once its lease is stale. Callers pass the current time to
 * each of these calls.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Upload;

namespace AttendanceHub.Sync.Persistence;

public interface ISyncStore : IAsyncDisposable
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<PunchUpsertResult> UpsertPunchAsync(NormalizedPunch punch, CancellationToken cancellationToken = default);

    /// <summary>
    /// The batch variant returns one aggregate result instead of a per-punch upsert result.
    /// </summary>
    Task<BatchPersistResult> UpsertBatchAsync(
        IReadOnlyList<NormalizedPunch> punches,
        CancellationToken cancellationToken = default);

    Task<ReconciliationWatermark?> GetWatermarkAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>Persists watermark after successful punch UPSERT; caller must not advance on read failure.</summary>
    Task SaveWatermarkAsync(ReconciliationWatermark watermark, CancellationToken cancellationToken = default);

    Task<PersistedPunch?> FindPunchAsync(PunchIdentity identity, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PersistedPunch>> ListPunchesAsync(string? deviceId, int limit = 100, CancellationToken cancellationToken = default);

    Task<StoreStats> GetStatsAsync(CancellationToken cancellationToken = default);

    Task<DevicePersistStats> GetDeviceStatsAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lease length and now are separate arguments, so lease timing follows the caller's clock.
    /// </summary>
    Task<IReadOnlyList<UploadRecord>> ClaimPendingBatchAsync(
        string deviceId,
        int batchSize,
        TimeSpan sendingLease,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<int> RecoverStaleSendingAsync(
        TimeSpan sendingLease,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each acknowledgement targets one record by its local id, and the retry policy comes with
    /// every call.
    /// </summary>
    Task ApplyAckAsync(
        long localId,
        RecordOutcome outcome,
        string? reason,
        string? serverReceiptId,
        DateTimeOffset now,
        RetryPolicy retryPolicy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The failure class is passed as a string here, not as the FailureClass enum.
    /// </summary>
    Task MoveToClientDlqAsync(
        long localId,
        string failureClass,
        string reason,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<UploadOutboxStats> GetUploadStatsAsync(string? deviceId = null, CancellationToken cancellationToken = default);

    Task SetUploadStateAsync(
        long localId,
        OutboxUploadState state,
        CancellationToken cancellationToken = default);
}
