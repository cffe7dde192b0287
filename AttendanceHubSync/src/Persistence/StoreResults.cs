/*
 * Positional records describe the outcome of a single punch upsert, a batched persist run and a
 * ledger prune.
 */
using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Persistence;

public sealed record PunchUpsertResult(
    PunchUpsertKind Kind,
    PunchIdentity Identity,
    string? Reason);

public sealed record BatchPersistResult(
    int Attempted,
    int Inserted,
    int Duplicates,
    int Rejected,
    int Expired,
    bool AllCommitted,
    int BatchesCommitted,
    int BatchesFailed,
    string? Error,
    IReadOnlyList<NormalizedPunch> InsertedRows,
    IReadOnlyList<NormalizedPunch> RejectedRows)
{
    /// <summary>
    /// True whenever at least one row was inserted, regardless of rejections, expiries or failed
    /// batches; for example, Inserted 3 with BatchesFailed 1 still yields true.
    /// </summary>
    public bool HasDurableRows => Inserted > 0;
}

public sealed record LedgerPruneResult(
    int PunchesDeleted,
    int DlqDeleted,
    bool Vacuumed,
    long FreelistBytesBefore,
    long DbBytesAfter);
