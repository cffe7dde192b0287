/*
 * Per-record upload outcomes, from accepted or already existing to rejected or retryable.
 */
namespace AttendanceHub.Sync.Upload;

public enum RecordOutcome
{
    AcceptedNew,
    AlreadyExists,
    RejectedInvalid,
    RejectedPermanent,
    RetryableError,
}
