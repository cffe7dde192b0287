/*
 * Sends one batch of outbox records as a JSON POST and reduces the reply to an UploadHttpResult.
 * UploadBatchAsync first rewrites each record's device_id through MapDeviceId, then waits for a
 * concurrency slot before sending. Classify sorts the status code into a failure class, and it
 * delegates 2xx bodies to ParseAck, which pairs reply entries with the sent records by position.
 * The semaphore is the only state that calls on one instance share, and it caps how many uploads
 * are in flight at once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Upload;

/// <summary>
/// Posts one outbox batch to the central API and turns the answer into per-record outcomes, or into
/// the failure class that tells the worker whether the batch may be tried again. The token goes only
/// into the Authorization header, never into a log line.
/// </summary>
public sealed class HttpUploadApiClient : IUploadApiClient
{
    private readonly HttpClient _http;
    private readonly UploadClientOptions _options;
    private readonly ILogger _log;
    /// <summary>
    /// Shared by every UploadBatchAsync call on this instance, so it caps simultaneous requests,
    /// not the records in a batch.
    /// </summary>
    private readonly SemaphoreSlim _concurrency;

    public HttpUploadApiClient(HttpClient http, UploadClientOptions options, ILogger? log = null)
    {
        _http = http;
        _options = options;
        _log = log ?? NullLogger.Instance;
        // A MaxConcurrency of zero or less still allows one request, since a semaphore with no
        // slots would block every call.
        _concurrency = new SemaphoreSlim(Math.Max(1, options.MaxConcurrency));
    }

    public async Task<UploadHttpResult> UploadBatchAsync(string batchId, IReadOnlyList<UploadRecord> records,
        CancellationToken cancellationToken = default)
    {
        // Payloads are parsed here, before a slot is taken, so malformed record JSON throws
        // without holding the semaphore.
        var body = new JsonObject
        {
            ["batch_id"] = batchId,
            ["records"] = new JsonArray(records.Select(r => (JsonNode?)MapDeviceId(r.PayloadJson)).ToArray()),
        };
        // Awaited outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not get.
        await _concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
        var sw = Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The limit covers both sending and reading the body, not only the response headers.
            timeout.CancelAfter(_options.Timeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.BaseAddress, _options.BatchPath))
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiToken);
            using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            var result = Classify(response.StatusCode, text, batchId, records);
            // The class field logs "None" on success, so a 2xx with an unreadable body shows its
            // Unknown class.
            _log.LogInformation("UPLOAD_HTTP batch={Batch} records={N} status={Status} transportOk={Ok} class={Class} ms={Ms}",
                batchId, records.Count, (int)response.StatusCode, result.TransportOk,
                result.TransportOk ? "None" : result.FailureClass, sw.ElapsedMilliseconds);
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning("UPLOAD_HTTP_NO_ANSWER batch={Batch} records={N} ms={Ms} error={Error}",
                batchId, records.Count, sw.ElapsedMilliseconds, ex.Message);
            return new UploadHttpResult(false, 0, null, FailureClass.RetryableTransport, ex.Message);
        }
        finally
        {
            _concurrency.Release();
        }
    }

    private JsonNode? MapDeviceId(string payloadJson)
    {
        var record = JsonNode.Parse(payloadJson);
        if (record is JsonObject fields)
        {
            var deviceId = fields["device_id"]?.GetValue<string>();
            // A configured fixed id replaces device_id on every object record; otherwise only ids
            // found in the map change, and unknown or missing ids pass through unchanged.
            if (_options.PayloadDeviceId is { } fixedId) fields["device_id"] = fixedId;
            else if (deviceId is not null && _options.DeviceIdMap.TryGetValue(deviceId, out var mapped)) fields["device_id"] = mapped;
        }
        return record;
    }

    private static UploadHttpResult Classify(HttpStatusCode status, string text, string batchId, IReadOnlyList<UploadRecord> records)
    {
        var code = (int)status;
        // A 2xx counts as transport success only if its body parses; otherwise the result carries
        // FailureClass.Unknown and the parse error.
        if (code is >= 200 and < 300)
        {
            try
            {
                return new UploadHttpResult(true, code, ParseAck(text, batchId, records), FailureClass.Unknown, null);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                return new UploadHttpResult(false, code, null, FailureClass.Unknown, "unreadable answer: " + ex.Message);
            }
        }
        // Any other 4xx, such as 404 or 409, is permanent, while 5xx and non-2xx codes outside
        // 400–499, such as 304, are retryable.
        var failure = code switch
        {
            401 or 403 => FailureClass.PermanentAuth,
            400 or 422 => FailureClass.PermanentValidation,
            429 => FailureClass.RetryableThrottle,
            >= 400 and < 500 => FailureClass.PermanentBusiness,
            _ => FailureClass.RetryableHttp,
        };
        // Truncate keeps the message short, so a large error page adds at most 200 characters.
        return new UploadHttpResult(false, code, null, failure, $"HTTP {code}: {Truncate(text)}");
    }

    /// <summary>Results are matched to records by index; a record without one is retried.</summary>
    private static BatchAck ParseAck(string text, string batchId, IReadOnlyList<UploadRecord> records)
    {
        var answer = JsonNode.Parse(text) ?? throw new FormatException("empty body");
        var receivedText = answer["received_at"]?.GetValue<string>();
        // A missing received_at falls back to the local clock, but a malformed one throws
        // FormatException, which Classify turns into an unreadable answer.
        var receivedAt = receivedText is null ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(receivedText, System.Globalization.CultureInfo.InvariantCulture);
        var results = new Dictionary<int, JsonNode>();
        // Entries without an integer index are skipped, and when an index repeats, the last entry
        // wins.
        foreach (var result in answer["results"]?.AsArray() ?? [])
            if (result?["index"]?.GetValue<int>() is { } index) results[index] = result;

        var acks = records.Select((record, index) =>
        {
            // For three records with results only at indices 0 and 2, record 1 becomes a
            // RetryableError, and results at indices outside the batch are ignored.
            if (!results.TryGetValue(index, out var result))
                return new RecordAck(record.Identity, RecordOutcome.RetryableError, "no result for this record", null, receivedAt);
            // Any status other than the three known words, including a missing one, is treated as
            // retryable.
            var outcome = result["status"]?.GetValue<string>() switch
            {
                "accepted" => RecordOutcome.AcceptedNew,
                "duplicate" => RecordOutcome.AlreadyExists,
                "rejected" => RecordOutcome.RejectedInvalid,
                _ => RecordOutcome.RetryableError,
            };
            return new RecordAck(record.Identity, outcome, result["reason"]?.GetValue<string>() ?? "",
                result["receipt_id"]?.GetValue<string>(), receivedAt);
        }).ToList();
        // The batch id echoed by the server takes precedence, and the id that was sent is used
        // only when the reply omits it.
        return new BatchAck(answer["batch_id"]?.GetValue<string>() ?? batchId, receivedAt, acks);
    }

    private static string Truncate(string text) => text.Length <= 200 ? text : text[..200];
}
