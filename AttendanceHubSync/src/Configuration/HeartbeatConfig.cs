using System.Text.Json;

namespace AttendanceHub.Sync.Configuration;

/// <summary>
/// The heartbeat section: only a literal true enables it, and no section means no heartbeat, so a
/// host never reports liveness it was not asked to.
/// </summary>
public sealed record HeartbeatConfig(bool Enabled, int IntervalSeconds)
{
    public const int DefaultIntervalSeconds = 60;

    public static HeartbeatConfig ParseFromFile(string configPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configPath),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!document.RootElement.TryGetProperty("heartbeat", out var heartbeat) || heartbeat.ValueKind != JsonValueKind.Object)
                return new HeartbeatConfig(false, DefaultIntervalSeconds);
            var enabled = heartbeat.TryGetProperty("enabled", out var flag) && flag.ValueKind == JsonValueKind.True;
            var interval = heartbeat.TryGetProperty("intervalSeconds", out var seconds) && seconds.TryGetInt32(out var value)
                ? value
                : DefaultIntervalSeconds;
            return new HeartbeatConfig(enabled, interval);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            return new HeartbeatConfig(false, DefaultIntervalSeconds);
        }
    }
}
