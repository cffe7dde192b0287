/*
 * Holds one point-in-time set of sync counters and gauges as an immutable object: every property
 * is required and init-only, so whoever creates one must set all of them in a single object
 * initializer.
 */
namespace AttendanceHub.Sync.Telemetry;

public sealed class TelemetrySnapshot
{
    public required long LiveReceived { get; init; }
    public required long LivePersisted { get; init; }
    public required long LiveDuplicates { get; init; }
    public required long ReconciliationInserted { get; init; }
    public required long DuplicateIdentities { get; init; }
    public required long BatchesCommitted { get; init; }
    public required long BatchesFailed { get; init; }
    public required long FutureTimestamps { get; init; }
    public required long SqliteBusy { get; init; }
    public required long SqliteExceptions { get; init; }
    public required long DbSizeBytes { get; init; }
    /// <summary>
    /// These three values are nullable, so a snapshot can report that a value does not exist yet
    /// instead of using zero.
    /// </summary>
    public required DateTimeOffset? Watermark { get; init; }
    public required DateTimeOffset? OldestPending { get; init; }
    public required TimeSpan? PersistenceLag { get; init; }
    public required long LastReadDurationMs { get; init; }
    public required int LastReadRecords { get; init; }
    public required int SessionGeneration { get; init; }
}
