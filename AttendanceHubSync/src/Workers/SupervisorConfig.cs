/*
 * Groups supervisor timing and threshold settings; the first three must be given, the rest
 * default.
 */
namespace AttendanceHub.Sync.Workers;

public sealed record SupervisorConfig(
    int ReconnectDelayMs,
    int HealthIntervalMs,
    int ReadIntervalMs,
    int MaxReconnectDelayMs = 60_000,
    int PingFailThreshold = 2,
    int ReadRecreateThreshold = 6,
    int LiveStaleMinutes = 15);
