/*
 * Record of one raw attendance entry, with its timestamp kept as separate year-to-second integers
 * alongside the source API and the capture time.
 */
namespace AttendanceHub.Sync.Domain;

public sealed record RawAttendanceEvent(
    int Generation,
    string PersonnelCode,
    bool IsInvalid,
    int AttendanceState,
    int VerifyMethod,
    int Year,
    int Month,
    int Day,
    int Hour,
    int Minute,
    int Second,
    int WorkCode,
    string SourceApi,
    DateTimeOffset CapturedAt);
