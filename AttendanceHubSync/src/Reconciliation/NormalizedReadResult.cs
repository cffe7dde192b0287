/*
 * Turns one attendance read into an immutable audit record. From copies the request window,
 * timings and raw status, and derives duration, emptiness and completeness. The members below
 * order the records by a punch time built from their date fields.
 */
using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Reconciliation;

/// <summary>
/// Normalized result of one reconciliation read. Carries the status of the read, the
/// counts, the error (if any), and the raw records. Forms the audit record per read.
///
/// Records are kept here for the in-memory pipeline; durability/audit is
/// additive.
/// </summary>
public sealed record NormalizedReadResult(
    string DeviceId,
    int SessionGeneration,
    string ReadApi,
    string DrainApi,
    DateTimeOffset RequestedStart,
    DateTimeOffset RequestedEnd,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    TimeSpan Duration,
    int RecordsRead,
    bool IsEmpty,
    bool IsComplete,
    AttendanceReadStatus Status,
    int? ErrorCode,
    string? ErrorDescription,
    IReadOnlyList<RawAttendanceEvent> Records)
{
    /// <summary>
    /// A read counts as complete only when the caller passes true and the status is Success or
    /// TrueEmpty, so a failed read is never complete. Empty means TrueEmpty, or Success with zero
    /// records.
    /// </summary>
    public static NormalizedReadResult From(
        string deviceId,
        int generation,
        AttendanceReadRequest request,
        AttendanceReadResult raw,
        DateTimeOffset startedAt,
        DateTimeOffset completedAt,
        bool isComplete)
    {
        return new NormalizedReadResult(
            DeviceId: deviceId,
            SessionGeneration: generation,
            ReadApi: raw.ApiUsed,
            DrainApi: raw.DrainApiUsed,
            RequestedStart: request.Start,
            RequestedEnd: request.End,
            StartedAt: startedAt,
            CompletedAt: completedAt,
            Duration: completedAt - startedAt,
            RecordsRead: raw.Records.Count,
            IsEmpty: raw.Status == AttendanceReadStatus.TrueEmpty || (raw.Status == AttendanceReadStatus.Success && raw.Records.Count == 0),
            IsComplete: isComplete && (raw.Status is AttendanceReadStatus.Success or AttendanceReadStatus.TrueEmpty),
            Status: raw.Status,
            ErrorCode: raw.LastError,
            ErrorDescription: raw.Error,
            Records: raw.Records);
    }

    /// <summary>
    /// Each call sorts the whole list and returns null when it is empty. OrderBy is stable, so tied
    /// times keep their input order.
    /// </summary>
    public RawAttendanceEvent? Earliest => Records.Count == 0 ? null : Records.OrderBy(r => PunchTime(r)).First();
    public RawAttendanceEvent? Latest => Records.Count == 0 ? null : Records.OrderBy(r => PunchTime(r)).Last();

    /// <summary>
    /// The device's date and time fields are stamped with a zero offset, not converted.
    /// Out-of-range fields make the DateTimeOffset constructor throw.
    /// </summary>
    public static DateTimeOffset PunchTime(RawAttendanceEvent e) =>
        new(e.Year, e.Month, e.Day, e.Hour, e.Minute, e.Second, TimeSpan.Zero);

    /// <summary>
    /// A zero or negative duration returns the plain record count instead of dividing. For example,
    /// 10 records over 4 seconds gives 2.5.
    /// </summary>
    public double RecordsPerSecond =>
        Duration.TotalSeconds <= 0 ? Records.Count : Math.Round(Records.Count / Duration.TotalSeconds, 3);
}
