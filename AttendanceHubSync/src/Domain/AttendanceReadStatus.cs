/*
 * Attendance read outcomes; Success is zero, so it is the default value.
 */
namespace AttendanceHub.Sync.Domain;

public enum AttendanceReadStatus
{
    Success = 0,
    TrueEmpty,
    ReadFailure,
    Timeout,
    Disconnected,
    ComException,
    CapabilityUnsupported,
}
