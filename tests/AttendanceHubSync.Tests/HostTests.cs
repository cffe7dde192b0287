using System.Net;
using System.Net.Sockets;
using System.Text;
using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Host;
using AttendanceHub.Sync.Oversight;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Tests;

[Collection("Console")]
public sealed class HostMainTests
{
    internal static string SampleConfig
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AttendanceHub.sln"))) dir = dir.Parent!;
            return Path.Combine(dir.FullName, "config", "phase1.device.json");
        }
    }

    [Fact]
    public async Task Main_refuses_to_start_without_a_config_and_on_a_config_with_an_error()
    {
        var bad = Path.Combine(Path.GetTempPath(), $"ahs-bad-{Guid.NewGuid():N}.json");
        File.WriteAllText(bad, File.ReadAllText(SampleConfig).Replace("\"mode\": \"Auto\"", "\"mode\": \"Fast\""));
        var errors = new StringWriter();
        var previous = Console.Error;
        Console.SetError(errors);
        try
        {
            Assert.Equal(2, await Host.Program.Main([Path.Combine(Path.GetTempPath(), "ahs-missing.json")]));
            Assert.Equal(3, await Host.Program.Main([bad]));
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.Contains("CONFIG_INVALID code=READ_MODE_UNKNOWN", errors.ToString());
    }
}

public sealed class HostTests : IAsyncLifetime
{
    private readonly SQLiteSyncStore _store = new(Path.Combine(Path.GetTempPath(), $"ahs-host-{Guid.NewGuid():N}.db"));

    public Task InitializeAsync() => _store.InitializeAsync();

    public async Task DisposeAsync() => await _store.DisposeAsync();

    private static Phase1DeviceConfig Config(int port, string id = "dev") => new(
        new DeviceEndpoint(id, id, "127.0.0.1", port, 1, 0), new SdkConfig(5, ""), new SessionConfig(30000, 10000),
        new RealtimeConfig(1, 64), new ReadConfig("Auto", 10, 100, TryTimeWindow: false),
        new SupervisorConfig(500, 1000, 500));

    [Fact]
    public void The_loader_maps_the_sample_config_which_the_validator_passes()
    {
        var config = Phase1ConfigLoader.Load(HostMainTests.SampleConfig);

        Assert.Empty(ConfigValidator.Validate(File.ReadAllText(HostMainTests.SampleConfig)));
        Assert.Equal(new DeviceEndpoint("SN1", "Gate", "127.0.0.1", 4370, 1, 0), config.Device);
        Assert.Equal((10, 1, "Auto", 20), (config.Sdk.CommTimeoutSeconds, config.Realtime.EventMask, config.Read.Mode,
            config.Read.FullReconcileMinutes));
        Assert.Equal((15000, 2), (config.Supervisor.ReadIntervalMs, config.Supervisor.PingFailThreshold));
        Assert.Equal(new HeartbeatConfig(true, 30), HeartbeatConfig.ParseFromFile(HostMainTests.SampleConfig));
    }

    [Fact]
    public void The_loader_keeps_defaults_for_missing_sections_and_requires_the_device_section()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ahs-min-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, """
            { // comments and trailing commas are fine
              "Device": { "deviceid": "d1", "ip": "127.0.0.1", "port": 4370, "machineNumber": 1, "extra": true, },
              "read": "not an object",
            }
            """);
        var config = Phase1ConfigLoader.Load(path);
        File.WriteAllText(path, """{ "sdk": { "commTimeoutSeconds": 5 } }""");

        Assert.Equal("d1", config.Device.DeviceId);
        Assert.Equal(new ReadConfig("Auto", 60, 5000), config.Read);
        Assert.Equal(new SupervisorConfig(5000, 30000, 60000), config.Supervisor);
        Assert.Contains("device", Assert.Throws<InvalidDataException>(() => Phase1ConfigLoader.Load(path)).Message);
        Assert.Equal(new HeartbeatConfig(false, 60), HeartbeatConfig.ParseFromFile(path));
    }

    [Fact]
    public async Task A_hub_over_the_stand_in_device_persists_read_and_live_punches_and_the_upload_runtime_delivers_them()
    {
        var now = TestDevices.Now;
        var (port, path) = TestDevices.Create("serial=SN-H", TestDevices.Punch("100", now.AddMinutes(-5)));
        var config = Config(port);
        var log = new ListLogger();
        await using (var hub = new SyncHub(config, log, _store))
        {
            await hub.ApplyAsync([config.Device with { CommKey = 918273 }]);
            Assert.True(await TestDevices.WaitUntilAsync(() => _store.ListPunchesAsync("dev").Result.Count == 1));
            // Older than the read lookback, so only the live path can store it.
            File.AppendAllLines(path, [TestDevices.Punch("200", now.AddMinutes(-30))]);
            Assert.True(await TestDevices.WaitUntilAsync(() => _store.ListPunchesAsync("dev").Result.Count == 2));
        }
        var handler = new ApiHandler(records => ApiHandler.Results(records, _ => "accepted"));
        await using var upload = new UploadRuntime(_store,
            new HttpUploadApiClient(new HttpClient(handler), new UploadClientOptions { ApiToken = "t" }));

        var cycle = await upload.RunOnceAsync("dev", 100);

        var punches = await _store.ListPunchesAsync("dev");
        Assert.Equal(new[] { ("100", PunchSource.Reconciliation), ("200", PunchSource.Realtime) },
            punches.Select(p => (p.Identity.PersonnelCode, p.Source)));
        Assert.Equal(2, cycle.TotalSuccess);
        Assert.Equal(2, (await _store.GetUploadStatsAsync("dev")).Sent);
        Assert.Contains(log.Lines, l => l.StartsWith("DEVICE_SUPERVISOR_STARTED device=dev"));
        Assert.DoesNotContain(log.Lines, l => l.Contains("918273"));
    }

    [Fact]
    public async Task HeartbeatReporter_posts_one_beat_per_supervised_device()
    {
        var first = TestDevices.Create("serial=SN-A");
        var second = TestDevices.Create("serial=SN-B");
        await using var hub = new SyncHub(Config(first.Port), NullLoggerFactory.Instance);
        await hub.ApplyAsync([Config(first.Port, "a").Device, Config(second.Port, "b").Device]);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var apiPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{apiPort}/");
        listener.Start();
        await using var reporter = new HeartbeatReporter(() => hub.Supervisors, new Uri($"http://127.0.0.1:{apiPort}"), "tok", 60,
            NullLogger.Instance);
        using var stop = new CancellationTokenSource();

        var run = reporter.RunAsync(stop.Token);
        var beats = new List<(string Path, string? Auth, string Body)>();
        for (var i = 0; i < 2; i++)
        {
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                beats.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
            context.Response.StatusCode = 200;
            context.Response.Close();
        }
        await stop.CancelAsync();
        await run;

        Assert.All(beats, b => Assert.Equal(("/api/v1/sync/heartbeat", "Bearer tok"), (b.Path, b.Auth)));
        Assert.Equal(new[] { first.Port, second.Port }.Order(),
            beats.Select(b => System.Text.Json.JsonDocument.Parse(b.Body).RootElement.GetProperty("device_port").GetInt32()).Order());
    }

    [Fact]
    public async Task DeviceRegistry_falls_back_to_the_static_device_and_raises_Updated_only_when_the_list_changes()
    {
        string? list = null;
        var http = new HttpClient(new FuncHandler(() => list ?? throw new HttpRequestException("connection refused")))
        {
            BaseAddress = new Uri("http://127.0.0.1:8000"),
        };
        var config = new DevicesConfig { Source = "laravel", RefreshSeconds = 1, MachineNumber = 3 };
        config.IdOverrides["SN2"] = "back-door";
        var staticDevice = new DeviceEndpoint("static", "Static", "127.0.0.1", 4370, 1, 0);
        await using var registry = new DeviceRegistry(config, http, staticDevice, NullLogger.Instance);
        var strict = new DeviceRegistry(new DevicesConfig { FallbackToStatic = false }, http, staticDevice, NullLogger.Instance);
        var updates = new List<IReadOnlyList<DeviceEndpoint>>();
        registry.Updated += devices => { lock (updates) updates.Add(devices); };

        Assert.Equal(staticDevice, Assert.Single(await registry.RefreshAsync(default)));
        await Assert.ThrowsAsync<HttpRequestException>(() => strict.RefreshAsync(default));
        list = """
            [{"device_serial_number":"SN1","name":"Gate","ip":"127.0.0.1","port":4371},
             {"device_serial_number":"SN2","ip":"127.0.0.2"},
             {"device_serial_number":"SN3","name":"no ip"}]
            """;
        await registry.StartAsync(default);
        Assert.True(await TestDevices.WaitUntilAsync(() => { lock (updates) return updates.Count == 1; }));
        list = null;
        await Task.Delay(1500);
        list = """[{"device_serial_number":"SN1","name":"Gate","ip":"127.0.0.1","port":4371}]""";
        Assert.True(await TestDevices.WaitUntilAsync(() => { lock (updates) return updates.Count == 2; }));

        Assert.Equal(new[]
        {
            new DeviceEndpoint("SN1", "Gate", "127.0.0.1", 4371, 3, 0),
            new DeviceEndpoint("back-door", "back-door", "127.0.0.2", 4370, 3, 0),
        }, updates[0]);
        Assert.Equal("SN1", Assert.Single(updates[1]).DeviceId);
    }

    private sealed class FuncHandler(Func<string> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body()) });
    }

    [Fact]
    public async Task DeliveryWatchdog_raises_UPLOAD_STALL_after_a_streak_of_growing_samples_and_clears_on_a_flat_one()
    {
        var log = new ListLogger();
        var watchdog = new DeliveryWatchdog(_store, () => ["dev"], log);
        var now = TestDevices.Now;

        for (var i = 0; i < DeliveryWatchdog.StallThreshold; i++)
        {
            Assert.DoesNotContain(log.Lines, l => l.StartsWith("UPLOAD_STALL "));
            await _store.UpsertPunchAsync(PunchNormalizer.FromRaw(LedgerTests.Raw("p" + i, now.AddMinutes(-i)), "dev",
                PunchSource.Realtime, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5)));
            await watchdog.SampleAsync();
        }
        Assert.Contains(log.Lines, l => l.StartsWith("UPLOAD_STALL device=dev owed=10"));
        await watchdog.SampleAsync();

        Assert.Contains(log.Lines, l => l.StartsWith("UPLOAD_STALL_CLEARED device=dev"));
    }

    [Fact]
    public void RotatingFileWriter_rotates_at_its_limit_and_keeps_keep_archives()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ahs-log-{Guid.NewGuid():N}.log");
        using (var writer = new RotatingFileWriter(path, 64 * 1024, keep: 2))
        {
            for (var i = 0; i < 4; i++) writer.Write(new string((char)('a' + i), 70 * 1024));
        }

        Assert.True(File.Exists(path + ".1") && File.Exists(path + ".2"));
        Assert.False(File.Exists(path + ".3"));
        Assert.Contains(new string('d', 10), File.ReadAllText(path + ".1"));
        Assert.Contains(new string('c', 10), File.ReadAllText(path + ".2"));
        Assert.Contains("LOG_ROTATED", File.ReadAllText(path));

        // A rotation whose move fails (a directory stands at .1) fails that write alone.
        var held = Path.Combine(Path.GetTempPath(), $"ahs-log-{Guid.NewGuid():N}.log");
        Directory.CreateDirectory(held + ".1");
        using (var writer = new RotatingFileWriter(held, 64 * 1024, keep: 1))
        {
            Assert.Throws<UnauthorizedAccessException>(() => writer.Write(new string('a', 70 * 1024)));
            writer.Write("after");
        }
        Assert.EndsWith("after", File.ReadAllText(held));
    }

    [Fact]
    public async Task LedgerMaintenance_prunes_delivered_punches_and_dlq_rows_past_retention_at_start()
    {
        var log = new ListLogger();
        var old = TestDevices.Now.AddDays(-RetentionPolicy.PunchRetentionDays - 10);
        await _store.UpsertBatchAsync([PunchNormalizer.FromRaw(LedgerTests.Raw("sent", old), "dev", PunchSource.Realtime,
                DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5), TimeSpan.FromDays(365)),
            PunchNormalizer.FromRaw(LedgerTests.Raw("dlq", old.AddMinutes(1)), "dev", PunchSource.Realtime,
                DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5), TimeSpan.FromDays(365))]);
        var claimed = await _store.ClaimPendingBatchAsync("dev", 10, TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow);
        await _store.ApplyAckAsync(claimed[0].LocalId, RecordOutcome.AcceptedNew, null, "r1", DateTimeOffset.UtcNow, RetryPolicy.Default);
        await _store.MoveToClientDlqAsync(claimed[1].LocalId, "PermanentValidation", "422", DateTimeOffset.UtcNow.AddDays(-31));
        using var stop = new CancellationTokenSource();

        var run = new LedgerMaintenance(_store, log).RunAsync(stop.Token);
        Assert.True(await TestDevices.WaitUntilAsync(() => log.Lines.Any(l => l.StartsWith("LEDGER_PRUNE "))));
        await stop.CancelAsync();
        await run;

        Assert.StartsWith("LEDGER_PRUNE punchesDeleted=1 dlqDeleted=1 vacuumed=True", log.Lines.Single(l => l.StartsWith("LEDGER_PRUNE")));
        Assert.Equal("dlq", Assert.Single(await _store.ListPunchesAsync("dev")).Identity.PersonnelCode);
    }
}
