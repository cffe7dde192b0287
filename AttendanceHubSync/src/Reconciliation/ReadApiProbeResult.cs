namespace AttendanceHub.Sync.Reconciliation;

using AttendanceHub.Sync.Domain;

/// <summary>
/// Result of probing a single read-side API for a given attendance device.
/// </summary>
public sealed record ReadApiProbeResult(
    string DeviceId,
    string ApiName,
    string DrainApi,
    int SessionGeneration,
    System.DateTimeOffset StartedAt,
    System.DateTimeOffset CompletedAt,
    System.TimeSpan Duration,
    bool LoadReturned,
    int? LastError,
    int RecordsEnumerated,
    bool EnumerationComplete,
    bool ChronologicallyCoherent,
    int DuplicateKeyCount,
    int FutureTimestampCount,
    int OutOfOrderCount,
    AttendanceReadStatus Status,
    string Notes,
    NormalizedReadResult? Normalized);
