/*
 * Immutable record describing one attendance read: a start–end time range, a read mode, a record
 * cap, and two flags that default to allowing fallback and skipping the time-window attempt.
 */
namespace AttendanceHub.Sync.Domain;

public sealed record AttendanceReadRequest(
    DateTimeOffset Start,
    DateTimeOffset End,
    AttendanceReadMode Mode,
    int MaxRecords,
    bool AllowFallback = true,
    bool TryTimeWindow = false);
