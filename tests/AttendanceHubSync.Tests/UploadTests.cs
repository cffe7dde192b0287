/*
 * Runs UploadWorker through HttpUploadApiClient against ApiHandler, an in-memory HTTP handler that
 * records each request and answers as the test decides. Punches are first stored in a fresh SQLite
 * file. The tests then check the worker's cycle counts, the store's upload statistics and, for
 * retries, next_retry_at read straight from the punches table. One test answers record by record;
 * the other fails whole batches with 401, a refused connection or 422.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Microsoft.Data.Sqlite;

namespace AttendanceHub.Sync.Tests;

public sealed class UploadTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own database file.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"ahs-upload-{Guid.NewGuid():N}.db");
    private readonly SQLiteSyncStore _store;

    /// <summary>
    /// The constructor only creates the store; xUnit calls InitializeAsync before the test body
    /// runs.
    /// </summary>
    public UploadTests() => _store = new SQLiteSyncStore(_dbPath);

    public Task InitializeAsync() => _store.InitializeAsync();

    public async Task DisposeAsync() => await _store.DisposeAsync();

    private async Task StorePunchesAsync(string device, params string[] pins)
    {
        var now = TestDevices.Now;
        // Realtime punches one minute old. Each pin gives a different identity, so none of them
        // are deduplicated.
        await _store.UpsertBatchAsync(pins.Select(pin => PunchNormalizer.FromRaw(LedgerTests.Raw(pin, now.AddMinutes(-1)), device,
            PunchSource.Realtime, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5))).ToList());
    }

    /// <summary>
    /// Maps local device "dev" to "SN1" and sends token "t0k"; the first test checks both in the
    /// captured request.
    /// </summary>
    private UploadWorker Worker(ApiHandler handler) => new(_store, new HttpUploadApiClient(new HttpClient(handler),
        new UploadClientOptions { ApiToken = "t0k", DeviceIdMap = new Dictionary<string, string> { ["dev"] = "SN1" } }),
        RetryPolicy.Default);

    private List<DateTimeOffset> NextRetryTimes(string device)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT next_retry_at FROM punches WHERE device_id = $device;";
        command.Parameters.AddWithValue("$device", device);
        using var reader = command.ExecuteReader();
        var times = new List<DateTimeOffset>();
        while (reader.Read()) times.Add(DateTimeOffset.Parse(reader.GetString(0), CultureInfo.InvariantCulture));
        return times;
    }

    [Fact]
    public async Task A_batch_ends_sent_for_accepted_and_duplicate_records_and_permanent_failure_for_a_rejected_one()
    {
        await StorePunchesAsync("dev", "accepted", "duplicate", "rejected");
        // Each record's status is its own personnel code, so the pins "accepted", "duplicate" and
        // "rejected" become those three result statuses.
        var handler = new ApiHandler(records => ApiHandler.Results(records, r => r["personnel_code"]!.GetValue<string>()));

        var cycle = await Worker(handler).RunOnceAsync(["dev"], 100);

        var device = Assert.Single(cycle.Devices);
        // Duplicate counts as a success, and the rejected record is counted as Dlq in the cycle
        // while its stored state is PermanentFailure.
        Assert.Equal((3, 2, 0, 1), (device.Claimed, device.Success, device.Retry, device.Dlq));
        var stats = await _store.GetUploadStatsAsync("dev");
        Assert.Equal((2, 1, 0), (stats.Sent, stats.PermanentFailure, stats.Pending));
        var (auth, body) = Assert.Single(handler.Requests);
        Assert.Equal("Bearer t0k", auth);
        // Every record carries the mapped id SN1, not the local name "dev".
        Assert.All(body["records"]!.AsArray(), r => Assert.Equal("SN1", r!["device_id"]!.GetValue<string>()));
        Assert.Equal("Realtime", body["records"]![0]!["source"]!.GetValue<string>());
    }

    [Fact]
    public async Task Unauthorized_and_unreachable_batches_stay_for_retry_and_an_invalid_batch_goes_to_the_dlq()
    {
        await StorePunchesAsync("auth", "1", "2");
        await StorePunchesAsync("down", "1");
        await StorePunchesAsync("invalid", "1");

        var answeredAt = DateTimeOffset.MinValue;
        // answeredAt is set after a one-second sleep, so a backoff counted from the claim would
        // land about a second before the bound checked below.
        var unauthorized = await Worker(new ApiHandler(_ =>
        {
            Thread.Sleep(1000);
            answeredAt = DateTimeOffset.UtcNow;
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        })).RunOnceAsync(["auth"], 100);
        // A thrown HttpRequestException counts as unreachable and leaves the record for retry.
        var unreachable = await Worker(new ApiHandler(_ => throw new HttpRequestException("connection refused"))).RunOnceAsync(["down"], 100);
        // A 422 for the whole batch sends its record to the DLQ instead of retry.
        var invalid = await Worker(new ApiHandler(_ => new HttpResponseMessage(HttpStatusCode.UnprocessableEntity))).RunOnceAsync(["invalid"], 100);

        Assert.Equal(2, unauthorized.TotalRetry);
        Assert.Equal(2, (await _store.GetUploadStatsAsync("auth")).Retry);
        // The backoff runs from the answer, not the claim: ComputeDelay(1) without jitter is BaseDelay.
        Assert.All(NextRetryTimes("auth"), next => Assert.True(next >= answeredAt + RetryPolicy.Default.BaseDelay, $"{next:o} {answeredAt:o}"));
        Assert.Equal(1, unreachable.TotalRetry);
        Assert.Equal(1, (await _store.GetUploadStatsAsync("down")).Retry);
        Assert.Equal(1, invalid.TotalDlq);
        Assert.Equal(1, (await _store.GetUploadStatsAsync("invalid")).Dlq);
    }
}

/// <summary>Answers like the central API: one result per record by index, decided by the test.</summary>
internal sealed class ApiHandler(Func<JsonArray, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Keeps the Authorization header and the parsed body of every request, in the order they were
    /// sent.
    /// </summary>
    public List<(string? Auth, JsonObject Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
        Requests.Add((request.Headers.Authorization?.ToString(), body));
        // The test's callback sees only the "records" array and builds the whole response from it.
        return answer(body["records"]!.AsArray());
    }

    public static HttpResponseMessage Results(JsonArray records, Func<JsonNode, string> status)
    {
        var results = new JsonArray(records.Select((r, i) => (JsonNode?)new JsonObject
        {
            // Each result carries its array index. The reason "bad pin" is set only for
            // "rejected", and the receipt id is "r" plus the index.
            ["index"] = i, ["status"] = status(r!), ["reason"] = status(r!) == "rejected" ? "bad pin" : "", ["receipt_id"] = "r" + i,
        }).ToArray());
        var body = new JsonObject { ["batch_id"] = "b", ["received_at"] = DateTimeOffset.Now.ToString("o"), ["results"] = results };
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
    }
}
