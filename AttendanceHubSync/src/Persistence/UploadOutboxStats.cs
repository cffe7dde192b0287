/*
 * Holds outbox record counts for each delivery state, plus the oldest pending and latest success
 * times.
 */
namespace AttendanceHub.Sync.Persistence;

public sealed record UploadOutboxStats(
    long Pending,
    long Sending,
    long Sent,
    long Retry,
    long Dlq,
    long PermanentFailure,
    DateTimeOffset? OldestPendingAt,
    DateTimeOffset? LastSuccessAt);
