/*
 * Turns the JSON "upload" section into an UploadConfig and runs upload cycles per device. RunAsync
 * asks the device provider for a fresh list on each pass. It calls RunOnceAsync for each device in
 * turn, and RunOnceAsync hands the work to UploadWorker, then logs the store's upload counters.
 * The loop waits pollingIntervalMs between passes until the token is cancelled. A failure on one
 * device is logged and the loop goes on to the next device. DisposeAsync disposes only the
 * HttpClient passed as ownedHttp; the store and client are left to their owner.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Upload;

namespace AttendanceHub.Sync.Host;

public sealed class UploadRuntime : IAsyncDisposable
{
    private readonly ISyncStore _store;
    private readonly UploadWorker _worker;
    private readonly ILogger _log;
    /// <summary>
    /// Optional client whose lifetime this runtime takes over; DisposeAsync is the only place it is
    /// released.
    /// </summary>
    private readonly HttpClient? _ownedHttp;

    public UploadRuntime(ISyncStore store, IUploadApiClient client,
        ILogger? log = null, RetryPolicy? retry = null, HttpClient? ownedHttp = null)
    {
        _store      = store;
        _log        = log ?? NullLogger.Instance;
        _worker     = new UploadWorker(store, client, retry ?? RetryPolicy.Default, _log);
        _ownedHttp  = ownedHttp;
    }

    /// <summary>
    /// Only a JSON true in "enabled" turns upload on; a missing property or the string "true"
    /// returns null. Any exception returns null as well, so callers cannot tell disabled from
    /// malformed. Examples are a missing baseAddress or apiToken, a non-integer timeoutSeconds, or
    /// a relative baseAddress that new Uri rejects.
    /// </summary>
    public static UploadConfig? ParseFromElement(JsonElement upload)
    {
        try
        {
            if (!upload.TryGetProperty("enabled", out var ev) || ev.ValueKind != JsonValueKind.True) return null;

            var baseAddress = upload.GetProperty("baseAddress").GetString();
            if (string.IsNullOrWhiteSpace(baseAddress)) return null;

            var apiToken     = upload.GetProperty("apiToken").GetString() ?? "";
            // The default path applies both when the property is absent and when it is JSON null.
            var batchPath    = upload.TryGetProperty("batchPath", out var bpv) ? bpv.GetString() ?? "/api/v1/sync/punches" : "/api/v1/sync/punches";
            var timeoutSec   = upload.TryGetProperty("timeoutSeconds", out var tov) ? tov.GetInt32() : 30;
            var batchSize    = upload.TryGetProperty("batchSize", out var bsv) ? bsv.GetInt32() : 200;
            var maxConc      = upload.TryGetProperty("maxConcurrency", out var mcv) ? mcv.GetInt32() : 1;
            var pollInt      = upload.TryGetProperty("pollingIntervalMs", out var piv) ? piv.GetInt32() : 15000;

            string? deviceId = null;
            if (upload.TryGetProperty("deviceId", out var dv) && dv.ValueKind == JsonValueKind.String)
            {
                // A blank or whitespace deviceId becomes null, the same as when it is absent.
                deviceId = string.IsNullOrWhiteSpace(dv.GetString()) ? null : dv.GetString();
            }

            return new UploadConfig(
                new Uri(baseAddress), apiToken, batchPath,
                TimeSpan.FromSeconds(timeoutSec), batchSize, maxConc, pollInt, deviceId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike ParseFromElement, errors from reading the file or parsing the JSON propagate to the
    /// caller. Only a missing "upload" section yields null here.
    /// </summary>
    public static UploadConfig? ParseFromFile(string configPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
        return doc.RootElement.TryGetProperty("upload", out var upload)
            ? ParseFromElement(upload)
            : null;
    }

    public async Task<UploadCycleResult> RunOnceAsync(string deviceId, int batchSize, CancellationToken ct = default)
    {
        var startUtc = DateTimeOffset.UtcNow;
        // Worker exceptions reach the caller. Only the stats query below is guarded, so a stats
        // failure still returns the cycle result.
        var cycle = await _worker.RunOnceAsync([deviceId], batchSize, ct).ConfigureAwait(false);
        try
        {
            var stats = await _store.GetUploadStatsAsync(deviceId, ct).ConfigureAwait(false);
            _log.LogInformation(
                "UPLOAD_CYCLE device={Device} startUtc={Start} endUtc={End} success={S} retry={R} dlq={D} " +
                "pending={P} sending={Sn} sent={Se} retryState={Rs} dlqState={Dl} lastSuccessAt={Ls}",
                deviceId, startUtc.ToString("o"), DateTimeOffset.UtcNow.ToString("o"),
                cycle.TotalSuccess, cycle.TotalRetry, cycle.TotalDlq,
                stats.Pending, stats.Sending, stats.Sent, stats.Retry, stats.Dlq, stats.LastSuccessAt);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "UPLOAD_STATS_FAILED device={Device}", deviceId);
        }
        return cycle;
    }

    public Task RunAsync(string deviceId, int batchSize, int pollingIntervalMs, CancellationToken ct) =>
        RunAsync(() => [deviceId], batchSize, pollingIntervalMs, ct);

    /// <summary>
    /// The provider is called once per pass, so device list changes take effect on the next pass. A
    /// null list or a throwing provider skips the pass but still waits out the interval.
    /// </summary>
    public async Task RunAsync(Func<IReadOnlyList<string>> deviceIdsProvider,
        int batchSize, int pollingIntervalMs, CancellationToken ct)
    {
        _log.LogInformation("UPLOAD_LOOP_START devices=dynamic batchSize={B} pollMs={P}", batchSize, pollingIntervalMs);

        while (!ct.IsCancellationRequested)
        {
            string[] currentDevices;
            try
            {
                var list = deviceIdsProvider();
                // Copied to an array so the provider's list can change during the pass without
                // affecting it.
                currentDevices = list is null ? [] : list.ToArray();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "UPLOAD_DEVICE_LIST_FAILED — cycle skipped");
                currentDevices = [];
            }

            if (currentDevices.Length == 0)
            {
                _log.LogDebug("UPLOAD_CYCLE_SKIPPED reason=no_devices");
            }
            else
            {
                foreach (var deviceId in currentDevices)
                {
                    try
                    {
                        await RunOnceAsync(deviceId, batchSize, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Leaves the device loop; the cancellation check after it then ends the
                        // outer loop.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Logged and skipped, so a failing device does not block the devices after
                        // it.
                        _log.LogError(ex, "UPLOAD_LOOP_ERROR device={Device} — delivery only, acquisition unaffected", deviceId);
                    }
                }
            }

            if (ct.IsCancellationRequested) break;

            // The delay comes after a full pass over all devices. With 3 devices and 15000 ms,
            // each device is revisited after 15 s plus the time the other cycles take.
            try { await Task.Delay(pollingIntervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        _log.LogInformation("UPLOAD_LOOP_STOP devices=dynamic");
    }

    public ValueTask DisposeAsync()
    {
        _ownedHttp?.Dispose();
        return ValueTask.CompletedTask;
    }
}

public sealed record UploadConfig(
    Uri BaseAddress,
    string ApiToken,
    string BatchPath,
    TimeSpan Timeout,
    int BatchSize,
    int MaxConcurrency,
    int PollingIntervalMs,
    string? DeviceId = null);
