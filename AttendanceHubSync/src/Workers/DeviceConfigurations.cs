/*
 * Immutable records that hold settings for one device. The top-level record combines the endpoint,
 * SDK, session, realtime, read and supervisor sections, and each section is a positional record.
 */
namespace AttendanceHub.Sync.Workers;

public sealed record Phase1DeviceConfig(
    DeviceEndpoint Device,
    SdkConfig Sdk,
    SessionConfig Session,
    RealtimeConfig Realtime,
    ReadConfig Read,
    SupervisorConfig Supervisor);

public sealed record DeviceEndpoint(
    string DeviceId,
    string DisplayName,
    string Ip,
    int Port,
    int MachineNumber,
    int CommKey);

public sealed record SdkConfig(
    int CommTimeoutSeconds,
    string ExpectedSdkVersion);

public sealed record SessionConfig(
    int OperationTimeoutMs,
    int ConnectTimeoutMs);

public sealed record RealtimeConfig(
    int EventMask,
    int ChannelCapacity);

/// <summary>
/// Only mode, lookback and max records must be supplied. The retry, windowing, reconcile and
/// overlap settings fall back to the defaults shown when they are left out.
/// </summary>
public sealed record ReadConfig(
    string Mode,
    int LookbackMinutes,
    int MaxRecordsPerRead,
    int FailureRetryLimit = 3,
    int FailureRetryBackoffMs = 15000,
    bool TryTimeWindow = true,
    int WindowedIntervalMs = 15000,
    int FullReconcileMinutes = 10,
    int OverlapMinutes = 10);
