namespace AttendanceHub.Sync.Reconciliation;

/// <summary>
/// Current sync-window state for a device.
/// </summary>
public sealed record WatermarkState(
    string DeviceId,
    System.DateTimeOffset? LastPersistedPunch,
    System.DateTimeOffset? LastAckedPunch,
    System.TimeSpan Overlap,
    System.TimeSpan ClockSkewTolerance,
    System.DateTimeOffset ComputedNextWindowStart);
