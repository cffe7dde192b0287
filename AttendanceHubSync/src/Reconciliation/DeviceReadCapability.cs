/*
 * Device read capability levels; Unknown is zero, the default value.
 */
namespace AttendanceHub.Sync.Reconciliation;

public enum DeviceReadCapability
{
    Unknown = 0,
    NewArchReadTimeSupported,
    LegacySsrOnly,
    ReadApiUncertain,
}
