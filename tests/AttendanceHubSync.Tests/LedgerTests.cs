/*
 * Tests the SQLite sync store against a new temporary database file for each test. The areas
 * covered are live ingress deduplication, the reconciliation watermark, outbox claims and acks,
 * recovery of expired leases, reopening a file and pruning. Each test drives the store through its
 * public calls and then checks the result in one of two ways. One is the store's own queries; the
 * other is raw SQL through Count, which opens a separate connection on the same file. The store is
 * created in InitializeAsync and disposed in DisposeAsync, and one test swaps it for a reopened
 * instance in between.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Microsoft.Data.Sqlite;

namespace AttendanceHub.Sync.Tests;

public sealed class LedgerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own database file
    /// and never sees another test's rows.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"ahs-ledger-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Assigned in InitializeAsync, not the constructor; the reopen test disposes it and assigns a
    /// new store, and DisposeAsync then disposes that one.
    /// </summary>
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // The dedupe log is switched on here so the ingress test can count ingest_dedupe_log rows.
        // The reopened store leaves it at its default.
        _store = new SQLiteSyncStore(_dbPath, dedupeLogEnabled: true);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync() => await _store.DisposeAsync();

    /// <summary>
    /// Copies the year-to-second fields of a device-local wall-clock time into a raw event with the
    /// given pin. UploadTests reuses it to build its punches.
    /// </summary>
    internal static RawAttendanceEvent Raw(string pin, DateTime deviceLocal) =>
        new(1, pin, false, 0, 1, deviceLocal.Year, deviceLocal.Month, deviceLocal.Day, deviceLocal.Hour,
            deviceLocal.Minute, deviceLocal.Second, 0, "SSR_GetGeneralLogData", DateTimeOffset.UtcNow);

    private async Task<IReadOnlyList<UploadRecord>> StoreAndClaimAsync(string device, params DateTime[] times)
    {
        // Pin "p" plus the index gives each time its own identity, so three times become p0, p1
        // and p2 and none of them collapse as duplicates.
        var punches = times.Select((t, i) => PunchNormalizer.FromRaw(Raw("p" + i, t), device, PunchSource.Reconciliation,
            DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5))).ToList();
        await _store.UpsertBatchAsync(punches);
        // Claims up to 100 pending rows under a 5-minute lease. Callers index the result as
        // claimed[i] for times[i]; the outbox test relies on claimed[0] being the earliest time.
        return await _store.ClaimPendingBatchAsync(device, 100, TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow);
    }

    private long Count(string sql)
    {
        // Pooling=False makes disposing the connection really close it, so no pooled handle stays
        // open on the test's file.
        using var connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public async Task Live_ingress_stores_new_punches_once_and_answers_duplicates_expired_and_invalid_ones()
    {
        var now = TestDevices.Now;
        await using var ingress = new LivePunchIngress(_store, "dev", TimeSpan.FromMinutes(5));

        // The last argument is the session generation, which shows up later as SessionGeneration
        // 3. Sending the same punch twice should store one row and count one duplicate.
        ingress.EnqueueFromCom(Raw("1", now), 3);
        ingress.EnqueueFromCom(Raw("1", now), 3);
        // The 200-day-old punch is expected to count as expired and the 1999 punch as rejected, so
        // neither is stored.
        ingress.EnqueueFromCom(Raw("2", now.AddDays(-200)), 3);
        ingress.EnqueueFromCom(Raw("3", new DateTime(1999, 1, 1)), 3);
        await ingress.FlushAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((1, 1, 1, 1), (ingress.Persisted, ingress.Duplicates, ingress.Expired, ingress.Rejected));
        // The identity is the device-local time with a zero offset, the same value the ingress
        // used when it stored the punch.
        var stored = await _store.FindPunchAsync(new PunchIdentity("dev", "1",
            new DateTimeOffset(now, TimeSpan.Zero)));
        Assert.NotNull(stored);
        // OccurrenceCount is 2 because the duplicate raised the count on the stored row instead of
        // adding a second row.
        Assert.Equal((PunchSource.Realtime, 2, 3, "Pending"), (stored.Source, stored.OccurrenceCount, stored.SessionGeneration, stored.UploadState));
        Assert.Single(await _store.ListPunchesAsync("dev"));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM ingest_dedupe_log"));
    }

    [Fact]
    public async Task Reconcile_watermark_advances_after_a_committed_batch_and_holds_behind_a_later_rejected_row()
    {
        var now = TestDevices.Now;
        var persistence = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5));
        var overlap = TimeSpan.FromMinutes(5);

        // Both rows in the first batch are valid, so the watermark moves to the newer one, ten
        // minutes ago.
        var first = await persistence.PersistReadAsync("dev", [Raw("1", now.AddMinutes(-20)), Raw("2", now.AddMinutes(-10))],
            PunchSource.Reconciliation, 1, overlap, TimeSpan.FromMinutes(2));
        // This batch inserts a row from five minutes ago but also rejects the 2101 row. The
        // watermark is expected to stay at ten minutes ago even though a newer row was committed.
        var second = await persistence.PersistReadAsync("dev", [Raw("3", now.AddMinutes(-5)), Raw("4", new DateTime(2101, 1, 1))],
            PunchSource.Reconciliation, 1, overlap, TimeSpan.FromMinutes(2));
        var watermark = await persistence.LoadWatermarkAsync("dev");

        var tenMinutesAgo = new DateTimeOffset(now.AddMinutes(-10), TimeSpan.Zero);
        Assert.True(first.WatermarkAdvanced);
        Assert.Equal(tenMinutesAgo, first.WatermarkAfter);
        Assert.False(second.WatermarkAdvanced);
        Assert.Equal((1, 1), (second.Batch.Inserted, second.Batch.Rejected));
        Assert.Equal(tenMinutesAgo, watermark?.LastPersistedPunchTime);
        Assert.Equal(overlap, watermark?.Overlap);
    }

    [Fact]
    public async Task Outbox_claims_due_rows_and_acks_end_in_sent_retry_permanent_failure_or_the_dlq()
    {
        var now = TestDevices.Now;
        // All four rows are claimed here, so the immediate second claim comes back empty because
        // their leases are still running.
        var claimed = await StoreAndClaimAsync("dev", now.AddMinutes(-4), now.AddMinutes(-3), now.AddMinutes(-2), now.AddMinutes(-1));
        Assert.Equal(4, claimed.Count);
        Assert.Empty(await _store.ClaimPendingBatchAsync("dev", 100, TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow));
        // punch_time in the payload is the device-local time in "yyyy-MM-dd HH:mm:ss" form, with
        // no offset.
        Assert.Contains("\"punch_time\":\"" + now.AddMinutes(-4).ToString("yyyy-MM-dd HH:mm:ss") + "\"", claimed[0].PayloadJson);
        Assert.Contains("\"source\":\"Reconciliation\"", claimed[0].PayloadJson);

        var utcNow = DateTimeOffset.UtcNow;
        // The four acks should end in four states. AcceptedNew becomes Sent, RetryableError
        // becomes Retry, and RejectedInvalid becomes PermanentFailure with its reason kept. A
        // retryable error with MaxAttempts 1 goes to the DLQ as RetryExhausted.
        await _store.ApplyAckAsync(claimed[0].LocalId, RecordOutcome.AcceptedNew, null, "r1", utcNow, RetryPolicy.Default);
        await _store.ApplyAckAsync(claimed[1].LocalId, RecordOutcome.RetryableError, "503", null, utcNow, RetryPolicy.Default);
        await _store.ApplyAckAsync(claimed[2].LocalId, RecordOutcome.RejectedInvalid, "bad pin", null, utcNow, RetryPolicy.Default);
        await _store.ApplyAckAsync(claimed[3].LocalId, RecordOutcome.RetryableError, "503", null, utcNow,
            RetryPolicy.Default with { MaxAttempts = 1 });

        var stats = await _store.GetUploadStatsAsync("dev");
        Assert.Equal((0, 1, 1, 1, 1), (stats.Pending, stats.Sent, stats.Retry, stats.PermanentFailure, stats.Dlq));
        Assert.NotNull(stats.LastSuccessAt);
        var rejected = await _store.FindPunchAsync(claimed[2].Identity);
        Assert.Equal(("PermanentFailure", "bad pin"), (rejected!.UploadState, rejected.LastUploadError));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM client_dlq WHERE failure_class = 'RetryExhausted'"));
        // At the ack time the retry row is not yet due; one hour later the backoff has passed and
        // it is the only claimable row.
        Assert.Empty(await _store.ClaimPendingBatchAsync("dev", 100, TimeSpan.FromMinutes(5), utcNow));
        var due = await _store.ClaimPendingBatchAsync("dev", 100, TimeSpan.FromMinutes(5), utcNow.AddHours(1));
        Assert.Equal(claimed[1].LocalId, Assert.Single(due).LocalId);
    }

    [Fact]
    public async Task A_sending_row_whose_lease_ended_is_recovered_for_retry()
    {
        var claimed = await StoreAndClaimAsync("dev", TestDevices.Now.AddMinutes(-1));

        // The lease is 5 minutes. At the claim time nothing has expired, which gives 0; six
        // minutes later the one Sending row is recovered, which gives 1.
        var early = await _store.RecoverStaleSendingAsync(TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow);
        var late = await _store.RecoverStaleSendingAsync(TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow.AddMinutes(6));

        Assert.Equal((0, 1), (early, late));
        Assert.Equal(claimed[0].LocalId, Assert.Single(
            await _store.ClaimPendingBatchAsync("dev", 100, TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow.AddMinutes(6))).LocalId);
    }

    [Fact]
    public async Task A_reopened_file_keeps_its_rows_and_runs_no_migration_twice()
    {
        await StoreAndClaimAsync("dev", TestDevices.Now.AddMinutes(-1));
        // Disposing releases the file so the second store can open it as a fresh instance.
        await _store.DisposeAsync();

        _store = new SQLiteSyncStore(_dbPath);
        await _store.InitializeAsync();

        Assert.Single(await _store.ListPunchesAsync(null));
        // Two schema_version rows after the second initialize show that the migrations were
        // recorded only once.
        Assert.Equal(2, Count("SELECT COUNT(*) FROM schema_version"));
    }

    [Fact]
    public async Task Prune_removes_only_old_delivered_punches_and_old_dlq_rows()
    {
        var now = TestDevices.Now;
        var utcNow = DateTimeOffset.UtcNow;
        // Five punches: three from 10 days ago, one from 9 days ago and one from a minute ago.
        // Rows 0 and 4 are then sent, and rows 2 and 3 go to the DLQ.
        var claimed = await StoreAndClaimAsync("dev", now.AddDays(-10), now.AddDays(-10).AddMinutes(1),
            now.AddDays(-10).AddMinutes(2), now.AddDays(-9), now.AddMinutes(-1));
        // Rows 0 and 4 are acked at the same instant and differ only in punch time. The prune
        // removes only row 0, the 10-day-old one.
        await _store.ApplyAckAsync(claimed[0].LocalId, RecordOutcome.AcceptedNew, null, "r1", utcNow, RetryPolicy.Default);
        await _store.ApplyAckAsync(claimed[4].LocalId, RecordOutcome.AcceptedNew, null, "r2", utcNow, RetryPolicy.Default);
        // With 30-day DLQ retention, the DLQ row dated 40 days back is removed and the one dated
        // now stays.
        await _store.MoveToClientDlqAsync(claimed[2].LocalId, "PermanentValidation", "422", utcNow.AddDays(-40));
        await _store.MoveToClientDlqAsync(claimed[3].LocalId, "PermanentValidation", "422", utcNow);

        var result = await _store.PruneLedgerAsync(utcNow, TimeSpan.FromDays(1), TimeSpan.FromDays(30));

        Assert.Equal((1, 1, true), (result.PunchesDeleted, result.DlqDeleted, result.Vacuumed));
        Assert.Null(await _store.FindPunchAsync(claimed[0].Identity));
        // Four punches remain, so the two rows moved to the DLQ are still listed as punches after
        // the prune.
        Assert.Equal(4, (await _store.ListPunchesAsync("dev")).Count);
        Assert.Equal(1, Count("SELECT COUNT(*) FROM client_dlq"));
        Assert.True(result.DbBytesAfter > 0);
    }
}
