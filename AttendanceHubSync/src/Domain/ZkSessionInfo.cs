namespace AttendanceHub.Sync.Domain;

/// <summary>
/// The ZK SDK worker's runtime identity: process, COM owner thread, apartment
/// state, generation and SDK version, plus the session's lifecycle timestamps.
/// </summary>
public sealed record ZkSessionInfo(
    int ProcessId,
    string WorkerId,
    int OwnerThreadId,
    string ApartmentState,
    int Generation,
    string SdkVersion,
    DateTimeOffset? ComCreatedAt,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? DisconnectedAt);

/// <summary>
/// Result of one attempt to establish a ZKTeco COM session, with the API called,
/// its return value, the last error code, the elapsed time and an error message.
/// </summary>
public sealed record ConnectResult(
    bool Success,
    string ApiName,
    bool ReturnValue,
    int? LastError,
    long ElapsedMs,
    string? Error);

/// <summary>
/// The probed identity and capability of a connected device.
/// </summary>
public sealed record DeviceCapability(
    string? Serial,
    string? Mac,
    string? ProductCode,
    string? Firmware,
    string? FirmwareFamily,
    string? SdkVersion,
    string? Platform,
    string? DeviceIp,
    bool IsNewFirmware,
    int AttCount,
    int AttCapacity,
    int AttRemaining,
    int UserCount,
    string? PreferredReadApi,
    string? PreferredRealtimeApi,
    IReadOnlyList<string> ProbedApis);
