namespace AttendanceHub.Sync.Upload;

/// <summary>Summary of one upload cycle for a device.</summary>
public sealed record DeviceUploadResult(
    string DeviceId,
    int Claimed,
    int Success,
    int Retry,
    int Dlq,
    string? LastError);

/// <summary>Summary of one upload cycle across all devices.</summary>
public sealed record UploadCycleResult(IReadOnlyList<DeviceUploadResult> Devices)
{
    /// <summary>
    /// Sums are recomputed on every access and are zero when Devices is empty; Claimed has no total
    /// here.
    /// </summary>
    public int TotalSuccess => Devices.Sum(d => d.Success);
    public int TotalRetry => Devices.Sum(d => d.Retry);
    public int TotalDlq => Devices.Sum(d => d.Dlq);
}
