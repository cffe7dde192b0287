/*
 * Outbox upload states and failure classes; Pending and RetryableTransport are the zero defaults.
 */
namespace AttendanceHub.Sync.Upload;

public enum OutboxUploadState
{
    Pending = 0,
    Sending,
    Sent,
    Retry,
    Dlq,
    PermanentFailure,
}

public enum FailureClass
{
    RetryableTransport = 0,
    RetryableHttp,
    RetryableThrottle,
    PermanentValidation,
    PermanentAuth,
    PermanentBusiness,
    Unknown,
}
