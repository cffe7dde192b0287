using System.Diagnostics;
using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Upload;

/// <summary>
/// One upload pass per device: recover abandoned sends, claim a batch from the outbox, post it, and
/// write every record's outcome back. A batch the server never judged is retried, except one it
/// refused as invalid or against its rules, which would fail the same way again and goes to the DLQ.
/// </summary>
public sealed class UploadWorker
{
    private readonly ISyncStore _store;
    private readonly IUploadApiClient _client;
    private readonly RetryPolicy _retry;
    private readonly ILogger _log;

    public UploadWorker(ISyncStore store, IUploadApiClient client, RetryPolicy retry, ILogger? log = null)
    {
        _store = store;
        _client = client;
        _retry = retry;
        _log = log ?? NullLogger.Instance;
    }

    public async Task<UploadCycleResult> RunOnceAsync(IReadOnlyList<string> deviceIds, int batchSize,
        CancellationToken cancellationToken = default)
    {
        var results = new List<DeviceUploadResult>(deviceIds.Count);
        foreach (var deviceId in deviceIds)
            results.Add(await RunDeviceAsync(deviceId, batchSize, cancellationToken).ConfigureAwait(false));
        return new UploadCycleResult(results);
    }

    private async Task<DeviceUploadResult> RunDeviceAsync(string deviceId, int batchSize, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        await _store.RecoverStaleSendingAsync(_retry.SendingLease, now, ct).ConfigureAwait(false);
        var records = await _store.ClaimPendingBatchAsync(deviceId, batchSize, _retry.SendingLease, now, ct).ConfigureAwait(false);
        if (records.Count == 0) return new DeviceUploadResult(deviceId, 0, 0, 0, 0, null);

        var batchId = Guid.NewGuid().ToString("N");
        var sw = Stopwatch.StartNew();
        var http = await _client.UploadBatchAsync(batchId, records, ct).ConfigureAwait(false);
        // Outcomes are timed from the answer, so a slow batch still waits its full backoff.
        now = DateTimeOffset.UtcNow;
        int success = 0, retry = 0, dlq = 0;
        var lastError = http.Error;
        foreach (var record in records)
        {
            if (http.Ack is { } ack)
            {
                var recordAck = ack.Records.FirstOrDefault(a => a.Identity == record.Identity);
                var outcome = recordAck?.Outcome ?? RecordOutcome.RetryableError;
                await _store.ApplyAckAsync(record.LocalId, outcome, recordAck?.Reason, recordAck?.ServerReceiptId,
                    now, _retry, ct).ConfigureAwait(false);
                if (outcome.IsTerminalSuccess()) success++;
                else if (outcome.IsRetryable()) retry++;
                // A rejected record leaves the outbox for good, like a DLQ entry.
                else dlq++;
                if (!outcome.IsTerminalSuccess() && !string.IsNullOrEmpty(recordAck?.Reason)) lastError = recordAck.Reason;
            }
            else if (http.FailureClass is FailureClass.PermanentValidation or FailureClass.PermanentBusiness)
            {
                await _store.MoveToClientDlqAsync(record.LocalId, http.FailureClass.ToString(),
                    http.Error ?? http.FailureClass.ToString(), now, ct).ConfigureAwait(false);
                dlq++;
            }
            else
            {
                await _store.ApplyAckAsync(record.LocalId, RecordOutcome.RetryableError, http.Error, null, now, _retry, ct)
                    .ConfigureAwait(false);
                retry++;
            }
        }
        _log.LogInformation(
            "UPLOAD_BATCH device={Device} batch={Batch} claimed={Claimed} status={Status} transportOk={Ok} class={Class} success={S} retry={R} dlq={D} ms={Ms} error={Error}",
            deviceId, batchId, records.Count, http.StatusCode, http.TransportOk, http.Ack is null ? http.FailureClass : "None",
            success, retry, dlq, sw.ElapsedMilliseconds, lastError);
        return new DeviceUploadResult(deviceId, records.Count, success, retry, dlq, lastError);
    }
}
