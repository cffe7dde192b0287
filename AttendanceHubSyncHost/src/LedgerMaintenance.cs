using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence.Sqlite;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Keeps the ledger file from growing without bound: at start and then daily it prunes delivered
/// punches past the punch retention and DLQ rows past the DLQ retention. Pruning only touches the
/// local ledger; a failed pass is logged and the next one runs on schedule.
/// </summary>
public sealed class LedgerMaintenance
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    public static readonly TimeSpan DlqRetention = TimeSpan.FromDays(30);

    private readonly SQLiteSyncStore _store;
    private readonly ILogger _log;

    public LedgerMaintenance(SQLiteSyncStore store, ILogger log)
    {
        _store = store;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var result = await _store.PruneLedgerAsync(DateTimeOffset.UtcNow, RetentionPolicy.PunchRetention,
                        DlqRetention, ct).ConfigureAwait(false);
                    _log.LogInformation(
                        "LEDGER_PRUNE punchesDeleted={P} dlqDeleted={D} vacuumed={V} freelistBytesBefore={F} dbBytesAfter={B} punchRetentionDays={PR} dlqRetentionDays={DR}",
                        result.PunchesDeleted, result.DlqDeleted, result.Vacuumed, result.FreelistBytesBefore, result.DbBytesAfter,
                        RetentionPolicy.PunchRetentionDays, (int)DlqRetention.TotalDays);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log.LogError(ex, "LEDGER_PRUNE_FAILED — retrying at the next interval");
                }
                await Task.Delay(Interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}
