using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Upload;

/// <summary>Classification helpers for a single record's outcome.</summary>
public static class RecordOutcomeExtensions
{
    /// <summary>True when the record persisted OR was an acceptable duplicate (terminal success).</summary>
    public static bool IsTerminalSuccess(this RecordOutcome o) =>
        o is RecordOutcome.AcceptedNew or RecordOutcome.AlreadyExists;

    /// <summary>True when the device's next retry should try again.</summary>
    public static bool IsRetryable(this RecordOutcome o) =>
        o == RecordOutcome.RetryableError;
}

/// <summary>One locally stored punch event queued for upload, with its identity and serialized payload.</summary>
public sealed record UploadRecord(long LocalId, PunchIdentity Identity, string PayloadJson);

/// <summary>
/// One per-record verdict from the server.
/// </summary>
public sealed record RecordAck(
    PunchIdentity Identity,
    RecordOutcome Outcome,
    string Reason,
    string? ServerReceiptId,
    DateTimeOffset? ProcessedAt);

/// <summary>Server response to an uploaded batch.</summary>
public sealed record BatchAck(
    string BatchId,
    DateTimeOffset ReceivedAt,
    IReadOnlyList<RecordAck> Records)
{
    /// <summary>
    /// Deferred query, so each enumeration rescans Records. Duplicate counts as success because the
    /// record already exists on the server.
    /// </summary>
    public IEnumerable<RecordAck> Successes => Records.Where(r => r.Outcome.IsTerminalSuccess());
    /// <summary>
    /// Only RetryableError lands here, so a record appears in at most one of these three sets.
    /// </summary>
    public IEnumerable<RecordAck> Retries => Records.Where(r => r.Outcome.IsRetryable());
    /// <summary>
    /// Only RejectedInvalid and RejectedPermanent are permanent; any other outcome appears in none of the
    /// three sets, so the three counts can sum to less than Records.Count.
    /// </summary>
    public IEnumerable<RecordAck> Permanent => Records.Where(r => r.Outcome is RecordOutcome.RejectedInvalid or RecordOutcome.RejectedPermanent);
}

/// <summary>
/// Result of one HTTP attempt at uploading a batch. Either Ack is set (the server answered) or
/// FailureClass/Error explain why the transport failed.
/// </summary>
public sealed record UploadHttpResult(
    bool TransportOk,
    int                   StatusCode,
    BatchAck?             Ack,
    FailureClass          FailureClass,
    string?               Error);
