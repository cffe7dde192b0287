/*
 * Immutable per-device snapshot of punch, duplicate and held counts, with optional timing and
 * session-generation values.
 */
namespace AttendanceHub.Sync.Persistence;

public sealed record DevicePersistStats(
    string DeviceId,
    long PunchCount,
    long DuplicateCount,
    long FutureHoldCount,
    DateTimeOffset? LastPersistedPunchTime,
    DateTimeOffset? OldestSeenAt,
    TimeSpan? PersistenceLag,
    int? LastSessionGeneration);
