/*
 * Punch time classifications; Acceptable comes first, so it is the zero default.
 */
namespace AttendanceHub.Sync.Domain;

public enum PunchTimeStatus
{
    Acceptable,
    FutureHold,
    Invalid,
    Expired,
}
