/*
 * Record of one device health check, holding connection, device-info and read results, the read
 * API used, the log count, the duration, any SDK error and the capability.
 */
namespace AttendanceHub.Sync.Domain;

public sealed record FunctionalHealth(
    bool Connected,
    bool DeviceInfoOk,
    bool FunctionalReadOk,
    string? ReadApiUsed,
    int LogsEnumerated,
    long ReadDurationMs,
    string? SdkError,
    DeviceCapability? Capability);
