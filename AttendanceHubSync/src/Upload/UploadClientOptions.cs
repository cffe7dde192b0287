namespace AttendanceHub.Sync.Upload;

/// <summary>
/// Where and how <see cref="HttpUploadApiClient"/> posts batches, and which device id the central API
/// should see for each local device.
/// </summary>
public sealed class UploadClientOptions
{
    public Uri BaseAddress { get; init; } = new("http://127.0.0.1:8000");
    public string ApiToken { get; init; } = "";
    public string BatchPath { get; init; } = "/api/v1/sync/punches";
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    public int BatchSize { get; init; } = 200;
    public int MaxConcurrency { get; init; } = 1;

    /// <summary>When set, every record is sent under this device id.</summary>
    public string? PayloadDeviceId { get; init; }

    /// <summary>Local device id to the id the central API knows, used when PayloadDeviceId is not set.</summary>
    public IReadOnlyDictionary<string, string> DeviceIdMap { get; init; } = new Dictionary<string, string>();
}
