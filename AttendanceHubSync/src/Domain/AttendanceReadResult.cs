/*
 * Carries the outcome of one attendance read: status, APIs used, records, timing and error.
 */
namespace AttendanceHub.Sync.Domain;

public sealed record AttendanceReadResult(
    AttendanceReadStatus Status,
    string ApiUsed,
    string DrainApiUsed,
    IReadOnlyList<RawAttendanceEvent> Records,
    long ElapsedMs,
    int? LastError,
    string Error,
    bool WindowedLoad = false);
