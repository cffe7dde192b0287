/*
 * Attendance read modes; Auto is zero, so default values select it.
 */
namespace AttendanceHub.Sync.Domain;

public enum AttendanceReadMode
{
    Auto = 0,
    TimeWindow,
    NewOnly,
    LegacyFull,
}
