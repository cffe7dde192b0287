/*
 * Starts the sync host and keeps it running until it is told to stop. If there is no interactive
 * console, it first sends console output to a rotating log file. It then finds and validates the
 * JSON config and exits with code 2 or 3, before anything is connected, if the file is missing or
 * has error findings. After that it opens the SQLite store, fills the device hub from either the
 * static device or a remotely refreshed registry, and starts the optional upload and heartbeat
 * loops plus the watchdog and ledger maintenance, all tied to one shared cancellation source. A
 * console command loop runs until that source is cancelled, and then the loops are awaited with
 * bounded timeouts and disposed in a fixed order.
 */
using System.Text.Json;
using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Oversight;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Composition root. It wires components together — it must contain NO business logic:
/// no decode, no dedupe, no ledger/upload decision. If something here ever needs an IF about a
/// punch, the decision is in the wrong layer.
///
/// Runs as a Windows Service (UseWindowsService) while staying a plain console app for `dotnet
/// run` development. Ctrl+C handling is live only when a human owns the console; under SCM the
/// service runs silent and is stopped by the service-stop signal.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns 0 after a normal stop, 2 when no config file exists, and 3 when validation reports
    /// at least one error. Once the host has started, any exception still reaches the finally that
    /// stops it.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // SERVICE LOG TARGET. Under the SCM this process has no console at all, so every log line
        // would be dropped on the floor silently. Redirect console output to a rotating file in
        // logs/ beside the executable.
        if (!Environment.UserInteractive)
        {
            // 32 MiB per file; with 2 archives kept, the log directory holds about 96 MiB at most.
            const long rotationBytes = RotatingFileWriter.DefaultMaxBytes;
            const int keepArchives = RotatingFileWriter.DefaultKeep;
            var logDir = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(logDir);
            string logPath = Path.Combine(logDir, "attendancehub_sync.log");
            // The same writer replaces both Console.Out and Console.Error, so the FATAL and
            // CONFIG_REJECTED lines written to stderr further down land in this file too.
            var serviceLog = new RotatingFileWriter(logPath, rotationBytes, keepArchives);
            Console.SetOut(serviceLog);
            Console.SetError(serviceLog);
            // Written first so the file itself records where redirection began and the rotation
            // limits it is running under.
            Console.WriteLine(
                $"{DateTimeOffset.UtcNow:o} SERVICE_CONSOLE_REDIRECT path={logPath} " +
                $"rotationBytes={rotationBytes} keep={keepArchives}");
        }

        // Config path: first CLI arg ending in .json > config/phase1.device.json beside the exe >
        // up the tree (dotnet run from the build output) > known dev path.
        string? cfgPath = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                          ?? FindDefaultConfig();
        // cfgPath is null when no argument ends in .json and no default candidate exists. The
        // File.Exists check also catches a .json argument that names a missing file. Exit code 2
        // keeps this case apart from a config that exists but is rejected.
        if (cfgPath is null || !File.Exists(cfgPath))
        {
            Console.Error.WriteLine("ERROR: phase1.device.json not found. Pass a path or place config/phase1.device.json beside the host.");
            return 2;
        }

        // PRE-FLIGHT — runs before the host connects to anything, and refuses to start on findings
        // that mean the file does not describe how this process will actually behave.
        // A warning is printed, not acted on.
        var findings = ConfigValidator.Validate(File.ReadAllText(cfgPath));
        // Every finding is printed before any decision is made, errors to stderr and warnings to
        // stdout, each with its own timestamp, so one run shows all problems rather than only the
        // first.
        foreach (ConfigFinding finding in findings)
        {
            string stamp = $"{DateTimeOffset.UtcNow:o}";
            if (finding.IsError)
            {
                Console.Error.WriteLine($"{stamp} FATAL CONFIG_INVALID code={finding.Code} {finding.Message}");
            }
            else
            {
                Console.WriteLine($"{stamp} warn CONFIG_WARN code={finding.Code} {finding.Message}");
            }
        }
        // A config with only warnings carries on. Example: two errors and one warning print three
        // finding lines, then CONFIG_REJECTED reporting "2 error(s)", and Main returns 3.
        if (findings.Any(f => f.IsError))
        {
            Console.Error.WriteLine(
                $"{DateTimeOffset.UtcNow:o} CONFIG_REJECTED — refusing to start rather than run on a config " +
                $"that does not mean what it says ({findings.Count(f => f.IsError)} error(s) above). " +
                "Nothing has been connected to and no punch has been read. Fix the findings and restart.");
            return 3;
        }

        // Only the lifetime and the service name are taken from this host. Every component below
        // is created by hand rather than resolved from its service container.
        IHost host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
            .UseWindowsService(o => o.ServiceName = "ZKTecoSyncService")
            .Build();
        await host.StartAsync();

        // Everything from here on is inside this try, so host.StopAsync in the finally runs even
        // when loading the config or initializing the store throws.
        try
        {
            using ILoggerFactory loggerFactory = LoggerFactory.Create(o =>
                           {
                               // This separate factory, not the host's logging, produces every
                               // component's log lines: one line each, millisecond timestamps,
                               // Information level and above.
                               o.AddSimpleConsole(x =>
                               {
                                   x.SingleLine = true;
                                   x.TimestampFormat = "HH:mm:ss.fff ";
                               });

                               o.SetMinimumLevel(LogLevel.Information);
                           });

            ILogger log = loggerFactory.CreateLogger("Host");

            // Reads the same file that just passed validation. The upload, devices, heartbeat and
            // dedupe sections are each parsed again from this path by their own readers below.
            Phase1DeviceConfig cfg = Phase1ConfigLoader.Load(cfgPath);

            // UPLOAD CHANNEL — optional and deliberately fail-SAFE: if it cannot be enabled
            // the host still runs and acquires, it simply does not deliver (logged loudly).
            UploadConfig? uploadCfg = null;
            // A parse failure leaves uploadCfg null. That skips upload activation and also blocks
            // heartbeat, which takes its address and token from the upload section.
            try
            {
                uploadCfg = UploadRuntime.ParseFromFile(cfgPath);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "UPLOAD_CONFIG_PARSE_FAILED — delivery stays disabled, acquisition unaffected");
            }

            // MULTI-DEVICE AUTHORITY: Laravel is authoritative for the device list when
            // configured. A missing address or token is taken from the upload section.
            DevicesConfig? devicesCfgEarly = DevicesConfigParser.ParseFromFile(cfgPath);
            // Only blank values are filled in, so explicit values in the devices section win. The
            // filling happens before the registry and BuildDeviceIdMap read this object.
            if (devicesCfgEarly is not null)
            {
                if (string.IsNullOrWhiteSpace(devicesCfgEarly.BaseAddress) && uploadCfg is not null)
                {
                    // AbsoluteUri gives the full string form; the registry client later turns it
                    // back into a Uri.
                    devicesCfgEarly.BaseAddress = uploadCfg.BaseAddress.AbsoluteUri;
                }

                if (string.IsNullOrWhiteSpace(devicesCfgEarly.ApiToken) && uploadCfg is not null)
                {
                    devicesCfgEarly.ApiToken = uploadCfg.ApiToken;
                }
            }

            // With no devices section, the line shows deviceSource=static and refreshSec=0.
            log.LogInformation("PHASE1_HOST_START config={Config} staticDevice={Device} {Ip}:{Port} deviceSource={Src} refreshSec={Ref}",
                cfgPath, cfg.Device.DeviceId, cfg.Device.Ip, cfg.Device.Port,
                devicesCfgEarly?.Source ?? "static", devicesCfgEarly?.RefreshSeconds ?? 0);

            HeartbeatConfig heartbeatCfg = HeartbeatConfig.ParseFromFile(cfgPath);
            // The database path comes from the executable's folder, not the config's, so every
            // config run from one install uses the same ledger file.
            string dbPath = Path.Combine(AppContext.BaseDirectory, "attendancehub_v2.db");
            bool dedupeLogEnabled = ReadDedupeLogFlag(cfgPath);

            // await using declarations are disposed in reverse order when the try block exits, so
            // this store is closed only after the hub declared below has been disposed.
            await using var store = new SQLiteSyncStore(dbPath, loggerFactory.CreateLogger("Sqlite"), dedupeLogEnabled);

            await store.InitializeAsync();
            log.LogInformation(
                "PHASE1_PERSISTENCE_WIRED db={Db} dedupeLog={Dedupe} identity=device_id|personnel_code|punch_time_device_local paths=LIVE_ingress+READ_reconciliation",
                dbPath, dedupeLogEnabled);

            // Created with no devices; the device set is supplied later through ApplyAsync, both
            // initially and on every registry update.
            await using var hub = new SyncHub(cfg, loggerFactory, store, TimeSpan.FromMinutes(5));

            // Shared by all background loops, the registry callback and the command loop.
            // Cancelling it is the single stop signal for all of them.
            using var cts = new CancellationTokenSource();

            if (Environment.UserInteractive)
            {
                Console.CancelKeyPress += (_, e) =>
                {
                    // Setting Cancel keeps Ctrl+C from killing the process, so shutdown goes
                    // through the bounded waits and disposals below.
                    e.Cancel = true;
                    log.LogInformation("HOST_CANCEL requested");
                    cts.Cancel();
                };
            }

            // SERVICE STOP ⇒ same cooperative cancel path as Ctrl+C (loops unwrap, stores flush).
            IHostApplicationLifetime lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // Under the SCM there is no console to cancel from, so this registration is the only
            // route from a service stop to cts; without it the loops below would keep running
            // after the stop signal. It is disposed before cts, so the host's own stop in finally
            // never cancels a disposed source.
            using var stopRegistration = lifetime.ApplicationStopping.Register(() =>
            {
                log.LogInformation("HOST_STOP_SIGNAL source=SCM");
                cts.Cancel();
            });
            // The configured device is the default list and also the fallback for every failure
            // path that follows.
            var staticDevice = cfg.Device;

            IReadOnlyList<DeviceEndpoint> initialEndpoints = new[] { staticDevice };
            DeviceRegistry? deviceRegistry = null;
            HttpClient? deviceRegistryHttp = null;

            // Any exception from building the client, the first refresh or StartAsync is caught
            // below. initialEndpoints then keeps whatever it last held, which is the static device
            // unless the first refresh had already returned.
            try
            {
                // The registry is used only when the source matches the expected value
                // case-insensitively and a base address exists, possibly borrowed from the upload
                // section. Otherwise the skip is logged and the static device stays in effect.
                if (devicesCfgEarly is not null &&
                    string.Equals(devicesCfgEarly.Source, "laravel", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(devicesCfgEarly.BaseAddress))
                {
                    // Integer division, then a 5-second floor. Example: RefreshSeconds 60 gives a
                    // 30 s timeout; 9 gives 4, which is raised to 5.
                    deviceRegistryHttp = new HttpClient
                    {
                        BaseAddress = new Uri(devicesCfgEarly.BaseAddress),
                        Timeout = TimeSpan.FromSeconds(Math.Max(5, devicesCfgEarly.RefreshSeconds / 2))
                    };

                    deviceRegistry = new DeviceRegistry(
                        devicesCfgEarly,
                        deviceRegistryHttp,
                        staticDevice,
                        loggerFactory.CreateLogger<DeviceRegistry>());

                    // The first refresh is awaited before Updated is subscribed, so its result is
                    // applied directly further down rather than through the event handler.
                    initialEndpoints = await deviceRegistry.RefreshAsync(cts.Token);
                    // The handler only queues work and returns at once. A cancellation during
                    // shutdown is swallowed quietly; any other failure is logged, and the hub
                    // keeps the set it already had.
                    deviceRegistry.Updated += endpoints =>
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await hub.ApplyAsync(endpoints, cts.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (cts.IsCancellationRequested)
                            {
                            }
                            catch (Exception ex)
                            {
                                log.LogError(ex, "DEVICE_APPLY_FAILED — previous device set kept");
                            }
                        });
                    };

                    // Started after the Updated handler is attached, so every update it raises
                    // from now on reaches the hub.
                    await deviceRegistry.StartAsync(cts.Token);
                }
                else
                {
                    log.LogInformation(
                        "DEVICE_REGISTRY_SKIPPED source={Src} baseAddress=\"{Ba}\" — static device list in effect (count=1)",
                        devicesCfgEarly?.Source ?? "(no devices section)",
                        devicesCfgEarly?.BaseAddress ?? "");
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "DEVICE_REGISTRY_START_FAILED — falling back to the static device list");
            }

            // An empty result from the registry would leave the hub with no devices, so the static
            // device is put back.
            if (initialEndpoints.Count == 0)
            {
                log.LogWarning("DEVICE_LIST_EMPTY — falling back to the static device {Device}", staticDevice.DeviceId);
                initialEndpoints = new[] { staticDevice };
            }

            // The hub's DeviceIds reflect this set from here on, which is why the plan print and
            // every later delegate read it only after this call.
            await hub.ApplyAsync(initialEndpoints, cts.Token);
            log.LogInformation("DEVICES_ACTIVE count={N} ids={Ids}",
                hub.DeviceIds.Count, string.Join(",", hub.DeviceIds));

            // Printed after the devices are applied, so the plan shows the ids actually active
            // rather than the configured ones.
            EffectivePlan.Print(log, staticDevice, devicesCfgEarly, hub.DeviceIds, uploadCfg, heartbeatCfg, cfg.Read, cfg.Supervisor, cfg.Sdk, dbPath);

            UploadRuntime? uploadRuntime = null;
            Task uploadLoopTask = Task.CompletedTask;

            if (uploadCfg is not null)
            {
                try
                {
                    var uploadHttp = new HttpClient { BaseAddress = uploadCfg.BaseAddress, Timeout = uploadCfg.Timeout };
                    // Maps payload device ids to physical identifiers. An empty map is logged
                    // below as "(identity)".
                    IReadOnlyDictionary<string, string> deviceIdMap = BuildDeviceIdMap(cfg, devicesCfgEarly);
                    var apiClient = new HttpUploadApiClient(
                        uploadHttp,
                        new UploadClientOptions
                        {
                            BaseAddress = uploadCfg.BaseAddress,
                            ApiToken = uploadCfg.ApiToken,
                            BatchPath = uploadCfg.BatchPath,
                            Timeout = uploadCfg.Timeout,
                            BatchSize = uploadCfg.BatchSize,
                            MaxConcurrency = uploadCfg.MaxConcurrency,
                            PayloadDeviceId = uploadCfg.DeviceId,
                            DeviceIdMap = deviceIdMap
                        },
                        loggerFactory.CreateLogger<HttpUploadApiClient>());
                    uploadRuntime = new UploadRuntime(store, apiClient, loggerFactory.CreateLogger<UploadRuntime>(), RetryPolicy.Default, uploadHttp);
                    log.LogInformation(
                        "UPLOAD_ACTIVATED endpoint={Endpoint} batchSize={B} maxConcurrency={C} pollMs={P} timeoutSec={T} deviceMap={M} (token configured — value not logged)",
                        new Uri(uploadCfg.BaseAddress, uploadCfg.BatchPath),
                        uploadCfg.BatchSize, uploadCfg.MaxConcurrency, uploadCfg.PollingIntervalMs,
                        (int)uploadCfg.Timeout.TotalSeconds,
                        deviceIdMap.Count == 0 ? "(identity)" : string.Join(",", deviceIdMap.Select(kv => kv.Key + "->" + kv.Value)));
                    // The device ids are passed as a delegate rather than a list, so devices added
                    // or removed by registry updates are seen without restarting the upload loop.
                    uploadLoopTask = Task.Run(() => uploadRuntime.RunAsync(() => hub.DeviceIds, uploadCfg.BatchSize, uploadCfg.PollingIntervalMs, cts.Token));
                }
                catch (Exception ex)
                {
                    // Both are reset so the shutdown sequence waits on a completed task and skips
                    // disposing a half-built runtime.
                    log.LogError(ex, "UPLOAD_ACTIVATION_FAILED — delivery disabled, acquisition unaffected");
                    uploadRuntime = null;
                    uploadLoopTask = Task.CompletedTask;
                }
            }
            else
            {
                log.LogWarning(
                    "UPLOAD_INACTIVE — upload.enabled=false or section missing. This host is ACQUISITION-ONLY: punches will be captured to the local ledger but NEVER delivered to the API/MySQL. If delivery is expected, fix the upload section in the config this process loaded and restart.");
            }

            // Created whether or not upload is active, reading the store and the current device
            // ids through the same delegate pattern as the upload loop.
            var watchdog = new DeliveryWatchdog(store, () => hub.DeviceIds, loggerFactory.CreateLogger<DeliveryWatchdog>());
            watchdog.Start(cts.Token);

            HeartbeatReporter? heartbeatReporter = null;
            Task heartbeatLoopTask = Task.CompletedTask;

            // Needs both heartbeat.enabled and a parsed upload section, because the reporter uses
            // the upload base address and token.
            if (heartbeatCfg.Enabled && uploadCfg is not null)
            {
                try
                {
                    heartbeatReporter = new HeartbeatReporter(
                        () => hub.Supervisors,
                        uploadCfg.BaseAddress,
                        uploadCfg.ApiToken,
                        heartbeatCfg.IntervalSeconds,
                        loggerFactory.CreateLogger<HeartbeatReporter>());
                    // The reporter reads hub.Supervisors through its delegate, so its reports
                    // follow the same live device set.
                    heartbeatLoopTask = Task.Run(() => heartbeatReporter.RunAsync(cts.Token));
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "HEARTBEAT_ACTIVATION_FAILED — liveness reporting disabled, acquisition and delivery unaffected");
                    heartbeatReporter = null;
                    heartbeatLoopTask = Task.CompletedTask;
                }
            }

            // Kept outside the activation branch so the misconfiguration gets its own warning
            // rather than silently doing nothing.
            if (heartbeatCfg.Enabled && uploadCfg is null)
            {
                log.LogWarning("HEARTBEAT_INACTIVE — heartbeat.enabled=true but the upload section is missing or disabled, so there is no endpoint or token to report with. Devices will appear offline in the panel even while acquisition is healthy.");
            }

            var ledgerMaintenance = new LedgerMaintenance(store, loggerFactory.CreateLogger<LedgerMaintenance>());
            // Ledger maintenance runs in every configuration, including acquisition-only.
            Task ledgerMaintenanceTask = Task.Run(() => ledgerMaintenance.RunAsync(cts.Token));
            log.LogInformation("COMMANDS: status | read | recreate | devices | rt | quit");

            while (!cts.IsCancellationRequested)
            {
                // With redirected input (as under the service) there is no operator to read from,
                // so the loop only waits for cancellation; a null line from ReadLine (end of input)
                // cancels like quit, so the loops below stop instead of running out their timeouts.
                if (Console.IsInputRedirected)
                {
                    try { await Task.Delay(1000, cts.Token); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }

                Console.Write("phase1> ");
                string? line = Console.ReadLine();
                // A null line means input has ended; it is treated like quit so the shutdown
                // sequence runs instead of the loop spinning on null reads.
                if (line is null) { cts.Cancel(); break; }

                // Trimming and lowercasing let inputs such as " Status " match.
                string cmd = line.Trim().ToLowerInvariant();
                switch (cmd)
                {
                    case "status":
                        // Logs two lines per supervisor. Supervisors whose Worker is null are
                        // skipped rather than reported.
                        foreach (var sup in hub.Supervisors)
                        {
                            var worker = sup.Worker;
                            if (worker is null)
                            {
                                continue;
                            }

                            var h = worker.Health;
                            log.LogInformation(
                                "STATUS device={Device} state={State} connected={C} reads={Rd} err={Err} gen={Gen}",
                                sup.WorkerId,
                                h.State, h.Connected, h.ReadsCompleted, h.LastError, h.LiveGeneration);
                            log.LogInformation(
                                "DUAL_STATUS device={Device} live={LC}/{LG}/pump={LP} lastLiveEvent={LE} readEv={REV} pingFail={PF} window={WS} lastFull={LFu} read={RC}/{RG}/pump={RP} lastReadOk={LS} lastCount={N} lastReadMs={Ms} consecFail={CF} liveStale={LSt}",
                                sup.WorkerId,
                                h.LiveConnected, h.LiveGeneration, h.LivePumpAlive, h.LastLiveEventAt, h.ReadSessionEvents, h.LivePingFailures + h.ReadPingFailures,
                                h.WindowedReads, h.LastFullReadAt,
                                h.ReadConnected, h.ReadGeneration, h.ReadPumpAlive, h.LastReadSuccessAt,
                                h.LastReadRecordCount, h.LastReadDurationMs,
                                h.ConsecutiveReadFailures, h.LiveStaleOccurrences);
                        }
                        break;
                    case "read":
                        foreach (var sup in hub.Supervisors)
                        {
                            var worker = sup.Worker;
                            if (worker is null)
                            {
                                continue;
                            }

                            // Uses CancellationToken.None, so a console-triggered read is not cut
                            // short by cancelling the shared source.
                            var res = await worker.ReadOnceAsync(CancellationToken.None);
                            log.LogInformation("READ device={Device} status={Status} api={Api} count={Count} ms={Ms} err={Err}",
                                sup.WorkerId, res.Status, res.ApiUsed, res.Records.Count, res.ElapsedMs, res.Error);
                            // Only the first five records of each device are printed; the count
                            // line above gives the full total.
                            foreach (var rec in res.Records.Take(5))
                            {
                                log.LogInformation("  punch pin={Pin} {Y}-{Mo:00}-{D:00} {H:00}:{Mi:00}:{S:00} state={St} verify={V}",
                                    rec.PersonnelCode, rec.Year, rec.Month, rec.Day, rec.Hour, rec.Minute, rec.Second, rec.AttendanceState, rec.VerifyMethod);
                            }
                        }
                        break;

                    case "recreate":
                        // Runs the recreate on every supervisor through the hub, with the shared
                        // token.
                        await hub.ForEachAsync(s => s.ForceRecreateAsync(), cts.Token);
                        break;
                    case "devices":
                        log.LogInformation("DEVICES count={N} ids={Ids}", hub.DeviceIds.Count, string.Join(",", hub.DeviceIds));
                        break;
                    case "rt":
                        foreach (var sup in hub.Supervisors)
                        {
                            var worker = sup.Worker;
                            if (worker is null)
                            {
                                continue;
                            }
                            // StaleGenerationRejections comes from the worker itself, not from its
                            // Health snapshot.
                            log.LogInformation("RT device={Device} total={N} readSessionEv={R} staleRejected={S}",
                                sup.WorkerId, worker.Health.RealtimeReceived, worker.Health.ReadSessionEvents, worker.StaleGenerationRejections);
                        }
                        break;

                    case "quit":
                    case "exit":
                        // Cancelling here ends the loop at its next condition check and starts the
                        // shutdown sequence below.
                        cts.Cancel();
                        break;

                    default:
                        // A blank line just shows the prompt again; any other unknown text prints
                        // the command list.
                        if (!string.IsNullOrWhiteSpace(line))
                        { Console.WriteLine("commands: status | read | recreate | devices | rt | quit"); }
                        break;
                }
            }

            try
            {
                // Each wait catches every exception, including the TimeoutException from
                // WaitAsync, so one slow loop cannot hold up the rest. The worst-case waits add
                // up: 35 + 10 + 15 = 60 seconds, before any disposal time.
                await uploadLoopTask.WaitAsync(TimeSpan.FromSeconds(35));
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "UPLOAD_LOOP_STOP_TIMEOUT (best effort)");
            }

            try
            {
                await ledgerMaintenanceTask.WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "LEDGER_MAINTENANCE_STOP_TIMEOUT (best effort)");
            }

            if (uploadRuntime is not null)
            {
                // Disposed only after its loop has finished or its wait has timed out.
                await uploadRuntime.DisposeAsync();
            }

            try
            {
                // Disposing the watchdog is the only stop step it gets, so its exceptions are
                // caught like the timed waits.
                await watchdog.DisposeAsync();
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "DELIVERY_WATCHDOG_STOP_TIMEOUT (best effort)");
            }

            try
            {
                await heartbeatLoopTask.WaitAsync(TimeSpan.FromSeconds(15));
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "HEARTBEAT_LOOP_STOP_TIMEOUT (best effort)");
            }

            if (heartbeatReporter is not null)
            {
                await heartbeatReporter.DisposeAsync();
            }

            if (deviceRegistry is not null)
            {
                // The registry is disposed before the HttpClient it was given, which is disposed
                // on the next line.
                await deviceRegistry.DisposeAsync();
            }
            deviceRegistryHttp?.Dispose();
            // Logged before the hub and store are disposed by their await using declarations as
            // the try block exits.
            log.LogInformation("PHASE1_HOST_STOP devices={N}", hub.DeviceIds.Count);
            return 0;
        }
        finally
        {
            // Runs after every using declaration in the try has been disposed. The
            // ApplicationStopping registration is therefore already gone, and this stop cannot
            // reach cts.
            await host.StopAsync();
        }
    }

    /// <summary>
    /// Keys are device ids and values are physical identifiers, compared case-insensitively. The
    /// static device adds an entry only when its IP is set and differs from its id. Override
    /// entries are applied afterwards, so an override naming the same id replaces that entry; for
    /// example, a static "front" mapped to its IP becomes "front" mapped to the override's physical
    /// value.
    /// </summary>
    static IReadOnlyDictionary<string, string> BuildDeviceIdMap(Phase1DeviceConfig config, DevicesConfig? devicesCfg)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(config.Device.Ip) &&
            !string.Equals(config.Device.DeviceId, config.Device.Ip, StringComparison.OrdinalIgnoreCase))
        {
            map[config.Device.DeviceId] = config.Device.Ip;
        }

        if (devicesCfg is not null)
        {
            // Each override pair is keyed by the physical value, so the map stores it reversed.
            // Entries with either side blank are ignored.
            foreach (var (physical, deviceId) in devicesCfg.IdOverrides)
            {
                if (!string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(physical))
                {
                    map[deviceId] = physical;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Only the JSON literal true enables the flag. A string "true", a number, a missing section,
    /// an unreadable file or invalid JSON all return false.
    /// </summary>
    static bool ReadDedupeLogFlag(string configPath)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            if (doc.RootElement.TryGetProperty("persistence", out var p) && p.TryGetProperty("dedupeLogEnabled", out var flag))
            {
                return flag.ValueKind == JsonValueKind.True;
            }
        }
        catch
        {
            // default: do not emit one DEDUPE_LEDGER_SKIPPED per dirty row.
        }

        return false;
    }

    /// <summary>
    /// Candidates are checked in order and the first existing file wins, so a config/ subfolder is
    /// preferred over a file directly beside the executable. Returns null when none exists.
    /// </summary>
    static string? FindDefaultConfig()
    {
        string[] candidates =
        {
            Path.Combine(AppContext.BaseDirectory, "config", "phase1.device.json"),
            Path.Combine(AppContext.BaseDirectory, "phase1.device.json"),
            // dotnet run from the build output
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "config", "phase1.device.json")),
            // dotnet run from repo src root (AttendanceHub.Sync.Host)
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "config", "phase1.device.json")),
            // the deployment dev host path
            @"G:\WEB-SERVER\htdocs\AttendanceHub\ZKTecoSyncService-V2\config\phase1.device.json",
        };
        // File.Exists is used as the predicate, so a candidate counts once it exists, whether or
        // not it can be read.
        return candidates.FirstOrDefault(File.Exists);
    }
}
