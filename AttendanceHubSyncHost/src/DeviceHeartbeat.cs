using System.Text.Json;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// One device's self-report, as the local service observed it at the moment of the last cycle.
///
/// <para>The instants are captured as <see cref="DateTimeOffset"/> and serialised with the local zone's offset,
/// so the receiving side never has to guess the zone.</para>
/// </summary>
public sealed record DeviceHeartbeat(
    string DeviceIp,
    int DevicePort,
    string Status,
    string? FirmwareVersion,
    int? UserCount,
    int? LogCount,
    DateTimeOffset? LastSuccessfulReadAt,
    DateTimeOffset? LastReadErrorAt,
    string? LastReadError,
    int ConsecutiveReadFailures,
    int ReadSuccessCount,
    int ReconnectCount)
{
    /// <summary>
    /// Shared by all instances; JsonSerializerOptions locks on first use and caches metadata, so
    /// one static copy avoids rebuilding it per call.
    /// </summary>
    private static readonly JsonSerializerOptions Serial = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Serialise to the heartbeat payload. Null and empty-string values are left out. Instants are written with
    /// the <b>local</b> zone's offset in place, not UTC.
    /// </summary>
    public string ToJson()
    {
        // Keys are written in snake case by hand, so the naming policy on Serial does not rename
        // them; dictionary keys only follow DictionaryKeyPolicy.
        var payload = new Dictionary<string, object?>
        {
            ["device_ip"] = DeviceIp,
            ["device_port"] = DevicePort,
            ["status"] = Status,
            ["firmware_version"] = FirmwareVersion,
            ["user_count"] = UserCount,
            ["log_count"] = LogCount,
            ["last_successful_read_at"] = LocalWallClock(LastSuccessfulReadAt),
            ["last_read_error_at"] = LocalWallClock(LastReadErrorAt),
            ["last_read_error"] = LastReadError,
            ["consecutive_read_failures"] = ConsecutiveReadFailures,
            ["read_success_count"] = ReadSuccessCount,
            ["reconnect_count"] = ReconnectCount,
        }.Where(kv => kv.Value is not (null or ""))
         .ToDictionary(kv => kv.Key, kv => kv.Value);

        // The filter drops null and empty strings only; numeric zero counts such as 0 failures are
        // still sent.
        return JsonSerializer.Serialize(payload, Serial);
    }

    /// <summary>ISO-8601 with the zone's own offset — never a UTC <c>Z</c>. See <see cref="ToJson"/>.</summary>
    private static string? LocalWallClock(DateTimeOffset? value) => value?.ToLocalTime().ToString("o");
}
