/*
 * Records carry data out of the local attendance store: one stored punch expressed in the sync
 * domain types, and a snapshot of store counters. The punch record pairs a decoded NormalizedPunch
 * with the row's local id and its upload status, attempt count and last error.
 */
using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Persistence;

/// <summary>
/// One row of the local attendance store, decoded to the sync types.
/// </summary>
public sealed record PersistedPunch(
    long LocalId,
    PunchIdentity Identity,
    PunchSource Source,
    int AttendanceState,
    int VerifyMethod,
    int WorkCode,
    bool IsInvalid,
    int SessionGeneration,
    string SourceApi,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    int OccurrenceCount,
    PunchTimeStatus TimeStatus,
    string UploadState,
    int UploadAttempts,
    string LastUploadError)
{
    /// <summary>
    /// Copies the punch fields from the NormalizedPunch in the record's parameter order, then adds
    /// the store-only values. The constructor is positional, so any new or reordered record
    /// parameter must be matched here.
    /// </summary>
    public static PersistedPunch FromRow(
        NormalizedPunch p, long localId, string uploadState, int uploadAttempts, string lastUploadError) =>
        new(localId, p.Identity, p.Source, p.AttendanceState, p.VerifyMethod, p.WorkCode,
            p.IsInvalid, p.SessionGeneration, p.SourceApi, p.FirstSeenAt, p.LastSeenAt,
            p.OccurrenceCount, p.TimeStatus, uploadState, uploadAttempts, lastUploadError);
}

/// <summary>Observable store counters.</summary>
public sealed record StoreStats(
    long PunchCount,
    long RealtimeCount,
    long ReconciliationCount,
    long DuplicateCount,
    long FutureHoldCount,
    long RejectedCount,
    long BatchesCommitted,
    long BatchesFailed,
    long BusyEvents,
    long SqliteExceptions,
    long DbSizeBytes,
    DateTimeOffset? OldestPendingSeenAt,
    int DeviceCount);
