using System.Collections.Concurrent;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Oversight;

/// <summary>
/// Supervises ONE <see cref="DeviceWorker"/> for ONE device. OWNS the full conversation
/// chain (live session → read session → worker). The wrapped worker's point-to-point
/// "conversation owner" contract is therefore STILL SATISFIED: each device has exactly
/// one conversation owner — this supervisor — and never any cross-device cascade.
///
/// This supervisor also OWNS an optional
/// <see cref="ISyncStore"/> and an optional <see cref="LivePunchIngress"/>. When a
/// store is wired (i.e. <see cref="SyncHub"/> was given one), the per-device
/// <see cref="DeviceWorker"/> is constructed with a <see cref="ReconciliationPersistence"/>
/// + this supervisor's <see cref="LivePunchIngress"/>, so:
///
///   - the startup / soft / urgent / hard-flap reconciliations are durably persisted
///     (source Reconciliation, idempotent) into this device's punch rows, and
///   - the live OnAttTransactionEx callback pushes land, WITHOUT DELAY, in the SAME persistence
///     table (source Realtime) via a bounded non-blocking buffer, and
///   - on a HARD flap (<see cref="ForceRecreateAsync"/>, or the worker's own hard-flap
///     path) the chain is recreated and a forced reconcile re-persists — still
///     idempotent, so the table is identical to continuous all-device operation.
///
/// When no store is wired (<c>store == null</c>, e.g. unit / live-device-demo runs),
/// both stay null and read punches are logged as READ_PERSIST_SKIPPED, not stored — BIT-FOR-BIT the
/// pre-persistence behaviour, so no other behaviour (timings, counts, recovery) changes.
///
/// IDENTITY / CONCURRENCY / RECOVERY / KILL-SWITCH semantics are all unchanged — this
/// is purely additive transport + persistence.
/// </summary>
public sealed class Supervisor : IAsyncDisposable
{
    private readonly Phase1DeviceConfig _config;
    private readonly ILogger _log;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISyncStore? _store;          // null = in-memory only (no DB)
    private readonly TimeSpan _futureTolerance;
    private readonly TimeSpan _ingestRetention;

    private DeviceWorker? _worker;                // supervisor OWNS the chain transport
    private LivePunchIngress? _ingress;           // null when no store (in-memory only)
    private int _recreateCount;

    public string WorkerId => _config.Device.DeviceId;
    public DeviceWorker? Worker => _worker;
    public int SessionRecreateCount => _recreateCount;
    public string Ip => _config.Device.Ip;
    public int Port => _config.Device.Port;

    /// <summary>
    /// Create a supervisor for one device. Pass a <paramref name="store"/> to enable
    /// persistence (reconciliations → the punches table, plus a 2048-deep
    /// <see cref="LivePunchIngress"/> for prompt live push). Pass
    /// <c>store == null</c> for in-memory-only operation (unit / device demo).
    ///
    /// <paramref name="ingestRetention"/> is the RAW-DATA RETENTION floor (≥ the source
    /// ERP's 7-day rule) threaded into BOTH the <see cref="LivePunchIngress"/> buffer
    /// floor AND the <see cref="ReconciliationPersistence"/> raw-event retention inside
    /// this supervisor's DeviceWorker. When <c>null</c>, defaults to
    /// <see cref="RetentionPolicy.PunchRetention"/>.
    /// </summary>
    public Supervisor(Phase1DeviceConfig config, ILoggerFactory? loggerFactory = null,
        ISyncStore? store = null,
        TimeSpan? persistenceFutureTolerance = null, TimeSpan? ingestRetention = null)
    {
        _config = config;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _log = _loggerFactory.CreateLogger<Supervisor>();
        _store = store;
        // Five minutes by default: punches stamped further ahead than this are treated by the
        // persistence pair as future-dated.
        _futureTolerance = persistenceFutureTolerance ?? TimeSpan.FromMinutes(5);
        _ingestRetention = ingestRetention ?? RetentionPolicy.PunchRetention;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _log.LogInformation(
            "SUPERVISOR_START worker={Worker} device={Ip}:{Port} machineNumber={Mn} expectedSdk={Sdk} persistence={P}",
            WorkerId, _config.Device.Ip, _config.Device.Port,
            _config.Device.MachineNumber, _config.Sdk.ExpectedSdkVersion,
            _store is null ? "off" : "on");
        // The runtime is built fresh on every start, so calling StartAsync twice leaves the first
        // worker unreferenced rather than reusing it.
        var runtime = DeviceRuntime.Create(_config, _loggerFactory);

        // One PERSISTENCE pair per device, owned by this supervisor. Both operate on
        // this device_id only (DeviceId baked in). When _store == null both stay null
        // and the worker stores nothing (READ_PERSIST_SKIPPED).
        ReconciliationPersistence? persistence = null;
        if (_store is not null)
        {
            // The ingress is created only when a store exists and is kept in a field so
            // DisposeAsync can drain it; its buffer holds at most 2048 live punches.
            _ingress = new LivePunchIngress(
                _store, WorkerId, _futureTolerance,
                capacity: 2048,
                log: _loggerFactory.CreateLogger("LiveIngress:" + WorkerId),
                ingestRetention: _ingestRetention);
            // ReconciliationPersistence upserts each read's rows into the same ISyncStore
            // and advances the device's watermark only after a fully committed batch.
            persistence = new ReconciliationPersistence(
                _store, _futureTolerance,
                _loggerFactory.CreateLogger("Recon:" + WorkerId),
                _ingestRetention);
            _log.LogInformation(
                "SUPERVISOR_PERSISTENCE_WIRED worker={Worker} futureToleranceMin={Tol} ingestRetentionDays={Ret} canonicalIdentity=device_id|personnel_code|punch_time_device_local",
                WorkerId, _futureTolerance.TotalMinutes, _ingestRetention.TotalDays);
        }

        // The supervisor constructs+owns the per-device worker, threading the
        // persistence pair through the DeviceWorker seam. The SAME pair (the same
        // LivePunchIngress instance) survives a hard-flap recreate across both
        // sessions — the chain is genuinely recreated, ownership is not
        // mutated.
        _worker = new DeviceWorker(
            runtime.LiveSession,
            runtime.ReadSession,
            _config,
            _loggerFactory.CreateLogger<DeviceWorker>(),
            persistence,
            _ingress);
        // The worker is assigned before it starts, so a failed start still leaves it reachable for
        // DisposeAsync to tear down.
        await _worker.StartAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Recreate this supervisor's device chain in place under ITS ownership: tears
    /// down worker + both sessions and constructs FRESH ones (new session
    /// generation), WITH its persistence wired so the forced post-recreate reconcile
    /// re-persists (idempotent). Observable; never opaque.
    /// </summary>
    public async Task ForceRecreateAsync()
    {
        // Before StartAsync, or with no worker built, a forced recreate does nothing and the count
        // stays unchanged.
        if (_worker is null)
        {
            return;
        }

        await _worker.RecreateAsync().ConfigureAwait(false);
        // The count rises only after RecreateAsync returns; a recreate that throws is not counted.
        _recreateCount++;
        _log.LogInformation(
            "SUPERVISOR_RECREATE worker={Worker} count={N} scope=BOTH reason=operator_forced",
            WorkerId, _recreateCount);
    }

    public async ValueTask DisposeAsync()
    {
        // The supervisor owns the whole chain: DeviceWorker tears the chain down and
        // disposes both sessions.
        if (_worker is not null)
        {
            // The worker goes first so nothing is still pushing into the ingress when the ingress
            // is disposed after it.
            await _worker.DisposeAsync().ConfigureAwait(false);
        }

        // The supervisor owns (and disposes) the live ingress.
        if (_ingress is not null)
        {
            await _ingress.DisposeAsync().ConfigureAwait(false);
            // Clearing the field makes a second DisposeAsync skip the ingress; the worker has no
            // such guard and is disposed again.
            _ingress = null;
        }
    }
}

/// <summary>
/// Holds one <see cref="Supervisor"/> per device and applies a reconcilable device list to
/// the LIVE set: starts ONLY NEW device IDs, LEAVES existing ones untouched, and STOPS +
/// disposes ONLY removed ones (disposing a removed Supervisor tears down its
/// DeviceWorker AND its whole session chain, which disposes both sessions). NEVER
/// rebuilds the list wholesale (which would bounce every device), NEVER reconnects devices
/// that weren't removed.
///
/// When constructed WITH a store, each new device's <see cref="Supervisor"/> is handed the
/// same store so its <see cref="DeviceWorker"/> persists reconciliations into THAT
/// device's punch rows. DeviceWorker (the FOUNDATION) and the session chain are
/// UNTOUCHED — persistence is layered onto the per-device worker seam, additively. With no
/// store (demo) each Supervisor runs in-memory only and behaviour is unchanged.
/// </summary>
public sealed class SyncHub : IAsyncDisposable
{
    private readonly Phase1DeviceConfig _base;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISyncStore? _store;          // null = in-memory demo; one shared store for all devices
    private readonly TimeSpan _futureTolerance;
    private readonly TimeSpan _ingestRetention;
    /// <summary>
    /// Device IDs match case-insensitively, so "A1" and "a1" name one supervisor and one device
    /// chain.
    /// </summary>
    private readonly ConcurrentDictionary<string, Supervisor> _supervisors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises ApplyAsync with itself and with DisposeAsync so two device lists never start or
    /// stop the same ID at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILogger _log;
    private int _disposed;

    /// <summary>
    /// Create the hub. Pass a <paramref name="store"/> to enable persistence for every
    /// device; leave it null for an in-memory-only run (e.g. the live-device demo).
    /// <paramref name="ingestRetention"/> (the raw-data retention floor, ≥ the source
    /// ERP's 7-day rule) is forwarded to every per-device <see cref="Supervisor"/>, which
    /// threads it into both the session-backed time buffer and the
    /// ReconciliationPersistence raw-event retention. When null it defaults to
    /// <see cref="RetentionPolicy.PunchRetention"/>.
    /// </summary>
    public SyncHub(Phase1DeviceConfig baseConfig, ILoggerFactory? loggerFactory = null,
        ISyncStore? store = null,
        TimeSpan? persistenceFutureTolerance = null, TimeSpan? ingestRetention = null)
    {
        _base = baseConfig;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _log = _loggerFactory.CreateLogger<SyncHub>();
        _store = store;
        _futureTolerance = persistenceFutureTolerance ?? TimeSpan.FromMinutes(5);
        _ingestRetention = ingestRetention ?? RetentionPolicy.PunchRetention;
    }

    public IReadOnlyList<string> DeviceIds => _supervisors.Keys.ToArray();
    public IReadOnlyList<Supervisor> Supervisors => _supervisors.Values.ToArray();

    /// <summary>
    /// Apply a reconcilable device list to the live set: start new IDs, leave existing
    /// device IDs untouched, and stop/dispose removed ones. Returns the live device
    /// count.
    /// </summary>
    public async Task<int> ApplyAsync(IReadOnlyList<DeviceEndpoint> devices, CancellationToken cancellationToken = default)
    {
        // Waiting on the token can throw before the gate is taken; in that case the finally block
        // is never reached and nothing is released.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var added = 0;
            var removed = 0;

            // Start supervisors for NEW device IDs. LEAVE existing device IDs
            // alone — their supervisors and connections keep running, untouched.
            foreach (var device in devices)
            {
                // A duplicate ID in one list starts only once, because the first occurrence is
                // stored before the second is checked.
                if (!_supervisors.ContainsKey(device.DeviceId))
                {
                    // Only the device changes; SDK and other settings come from the base config
                    // shared by every device.
                    var cfg = _base with { Device = device };
                    // Each new Supervisor OWNS its device chain and — when a store was
                    // supplied — its own persistence pair bound to THIS device_id, so the
                    // per-device DeviceWorker persists into this device's rows only. With
                    // _store == null this is the in-memory demo (behaviour unchanged).
                    var sup = new Supervisor(cfg, _loggerFactory, _store,
                        persistenceFutureTolerance: _futureTolerance, ingestRetention: _ingestRetention);
                    // The supervisor is stored only after a successful start; if StartAsync
                    // throws, it is disposed with whatever chain it built, the ID stays absent,
                    // the list is abandoned mid-way and removals are not applied.
                    try { await sup.StartAsync(cancellationToken).ConfigureAwait(false); }
                    catch { await sup.DisposeAsync().ConfigureAwait(false); throw; }
                    _supervisors[device.DeviceId] = sup;
                    added++;
                    _log.LogInformation(
                        "DEVICE_SUPERVISOR_STARTED device={Device} ip={Ip}:{Port} machineNumber={Mn} total={T}",
                        device.DeviceId, device.Ip, device.Port, device.MachineNumber, _supervisors.Count);
                }
            }

            // STOP + dispose ONLY the supervisors whose device ID was removed. The rest
            // are untouched. Disposing the supervisor tears its DeviceWorker down and
            // its whole session chain down, which disposes both sessions.
            var expected = devices.Select(d => d.DeviceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keys are copied first so entries can be removed while iterating.
            foreach (var key in _supervisors.Keys.ToList())
            {
                // TryRemove happens before disposal so the ID is gone from the live set even if
                // disposal throws.
                if (!expected.Contains(key) && _supervisors.TryRemove(key, out var sup))
                {
                    // A failing disposal is logged and counted as removed, so one bad device
                    // cannot stop the rest of the list being applied.
                    try { await sup.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception exception) { _log.LogWarning(exception, "DEVICE_SUPERVISOR_STOP_FAILED device={Device}", key); }
                    removed++;
                    _log.LogWarning("DEVICE_SUPERVISOR_STOPPED device={Device} reason=removed_from_device_list", key);
                }
            }

            // An unchanged list logs nothing, keeping repeated polls quiet.
            if (added > 0 || removed > 0)
            {
                _log.LogInformation("DEVICE_LIST_APPLIED total={T} added={A} removed={R}", _supervisors.Count, added, removed);
            }
            return _supervisors.Count;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ForEachAsync(Func<Supervisor, Task> action, CancellationToken cancellationToken = default)
    {
        // Iterates a snapshot, so supervisors added or removed meanwhile are not seen; the gate is
        // not taken, so this can overlap ApplyAsync.
        foreach (var supervisor in Supervisors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Actions run one device at a time; a throwing action stops the loop for the remaining
            // devices.
            await action(supervisor).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller disposes; later calls return at once without waiting for it to
        // finish.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var key in _supervisors.Keys.ToList())
            {
                if (_supervisors.TryRemove(key, out var sup))
                {
                    try { await sup.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception exception) { _log.LogWarning(exception, "DEVICE_SUPERVISOR_DISPOSE_FAILED device={Device}", key); }
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        // The gate is disposed after release; any ApplyAsync called afterwards throws
        // ObjectDisposedException.
        _gate.Dispose();
    }
}
