/*
 * Supervises one attendance device through a LIVE session that receives pushed punch events and a
 * READ session that pulls the attendance log. StartAsync initializes both sessions and then starts
 * LoopAsync. Each loop pass reconnects whichever session is down, using backoff and recreating it
 * after repeated failures. It then runs health, pump and ping checks, waits out the read interval,
 * runs one read cycle under the read gate, and drains the realtime channel into a counter. Session
 * callbacks discard events from an older session generation, stamp Health, and push events to the
 * bounded channel and the optional ingress. Read cycles switch between full and time-windowed
 * reads through a small state machine that a probe settles by comparing against the last full
 * read.
 */
using System.Diagnostics;
using System.Threading.Channels;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Workers;

/// <summary>
/// Owns ONE ZKTeco device through TWO independent sessions:
///   • READ — reserved for attendance-log reads. May be slow, long-running,
///     or stuck; never blocks LIVE.
///   • LIVE — RegEvent + OnAttTransaction and nothing else. Reads never run here.
/// Each session has its own owner thread, generation and reconnect loop; a dead
/// READ session is recreated on its own — LIVE is never touched.
/// </summary>
public sealed class DeviceWorker : IAsyncDisposable
{
    /// <summary>
    /// LIVE and READ may be the same object; the constructor and DisposeAsync compare them with
    /// ReferenceEquals and subscribe or unsubscribe only once in that case.
    /// </summary>
    private readonly IZkComSession _live;
    private readonly IZkComSession _read;
    private readonly Phase1DeviceConfig _config;
    private readonly ILogger _log;
    /// <summary>
    /// Optional. When null, the watermark is never loaded and read records are logged as skipped
    /// rather than persisted.
    /// </summary>
    private readonly ReconciliationPersistence? _reconciliation;
    private readonly LivePunchIngress? _ingress;
    /// <summary>
    /// Passed unchanged to PersistReadAsync as its overlap and clock-skew arguments on every
    /// persisted read.
    /// </summary>
    private static readonly TimeSpan ReconOverlap = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReconClockSkew = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Lower bound for the configured reconnect delay, so a configured value of 0 or 200 ms still
    /// waits 500 ms between connect attempts.
    /// </summary>
    private static readonly TimeSpan ConnectRetryDelayFloor = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// After six consecutive failed connects on one channel, that channel's session is recreated
    /// and its failure counter returns to 0. The backoff still applies afterwards.
    /// </summary>
    private const int ConnectFailureRecreateThreshold = 6;

    /// <summary>
    /// Cancelled by DisposeAsync; its token flows into initialization, the loop, every session call
    /// and every delay.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// One permit shared by loop read cycles and ReadOnceAsync, so only one attendance read runs at
    /// a time. The health tick also reads CurrentCount to skip the READ ping while a read holds it.
    /// </summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);

    public string WorkerId { get; }
    /// <summary>
    /// An immutable record replaced wholesale with `with` from the loop and from session callback
    /// threads without a lock. A concurrent write can overwrite fields the other writer just set;
    /// the next health tick rewrites most of them from the sessions.
    /// </summary>
    public DeviceWorkerHealth Health { get; private set; } =
        new("Created", false, false, false, null, null, 0, 0);
    /// <summary>
    /// Created in the constructor with DropOldest, so a full channel evicts its oldest event to
    /// make room instead of refusing the write.
    /// </summary>
    private readonly Channel<RawAttendanceEvent> _rtChannel;
    public ChannelReader<RawAttendanceEvent> RealtimeReader => _rtChannel.Reader;

    private Task? _loop;
    /// <summary>
    /// Updated with Interlocked.Increment because both session callbacks can reject events
    /// concurrently.
    /// </summary>
    private int _staleRejected;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call through Interlocked.Exchange; later calls see 1 and
    /// return immediately.
    /// </summary>
    private int _disposed;
    private int _liveConnectFailures;
    private int _readConnectFailures;
    /// <summary>
    /// Counts read failures across attempts and cycles until a successful or empty read. Every
    /// failed attempt adds one, and the loop compares it with ReadRecreateThreshold after each
    /// cycle.
    /// </summary>
    private int _consecutiveReadFailures;
    /// <summary>
    /// Current un-jittered reconnect delay in milliseconds per channel. Zero means the next failure
    /// starts from the base delay.
    /// </summary>
    private int _liveBackoffMs;
    private int _readBackoffMs;
    private int _liveStaleOccurrences;
    /// <summary>
    /// Starts as Unknown; only EvaluateWindowProbe and RecordReadFailure change it.
    /// </summary>
    private WindowReadState _windowState;
    /// <summary>
    /// Counts window-probe outcomes while the state is Unknown. It is shared by both success
    /// evaluation and failure accounting, and three attempts settle the state.
    /// </summary>
    private int _windowValidationAttempt;
    /// <summary>
    /// Number of records the last full read returned inside the window the probe will reuse,
    /// counted with CountInWindow.
    /// </summary>
    private int _windowValidationBaseline;
    /// <summary>
    /// Window bounds captured from the full read that armed the probe. The probe branch reuses them
    /// so probe and baseline cover the same range.
    /// </summary>
    private DateTimeOffset? _probeWindowStart;
    private DateTimeOffset? _probeWindowEnd;
    /// <summary>
    /// Null forces the next cycle to read fully. It is set after each successful full read and
    /// cleared after any failed windowed attempt.
    /// </summary>
    private DateTimeOffset? _lastFullReadAt;
    /// <summary>
    /// Set only when a persisted read actually inserted rows. The LIVE staleness alarm treats it as
    /// proof that new punches exist.
    /// </summary>
    private DateTimeOffset? _lastReadInsertAt;
    /// <summary>
    /// Snapshot of whether the current attempt asked for a time window, so RecordReadFailure knows
    /// whether to penalise window mode.
    /// </summary>
    private bool _attemptWindowed;
    /// <summary>
    /// MinValue makes the connect, or the health tick, due on the next check. Success resets it
    /// there; backoff and liveness failure move it.
    /// </summary>
    private DateTimeOffset _nextLiveConnectAt = DateTimeOffset.MinValue;
    private DateTimeOffset _nextReadConnectAt = DateTimeOffset.MinValue;
    private DateTimeOffset _nextHealthAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Current step label. The loop's catch block recreates LIVE when the label starts with "LIVE"
    /// and READ for every other value, including IDLE and HEALTH.
    /// </summary>
    private string _phase = "IDLE";
    /// <summary>
    /// Reset in StartAsync. It stands in for the last LIVE event time when no event has arrived
    /// yet, so the staleness alarm measures idle time from start.
    /// </summary>
    private DateTimeOffset _startedAt = DateTimeOffset.UtcNow;

    public int StaleGenerationRejections => _staleRejected;

    /// <summary>
    /// Only stores dependencies, sizes the realtime channel from config, and subscribes to session
    /// events. No connection is attempted until StartAsync.
    /// </summary>
    public DeviceWorker(IZkComSession liveSession, IZkComSession readSession,
        Phase1DeviceConfig config, ILogger? log = null,
        ReconciliationPersistence? reconciliation = null,
        LivePunchIngress? ingress = null)
    {
        _live = liveSession;
        _read = readSession;
        _config = config;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _reconciliation = reconciliation;
        _ingress = ingress;
        WorkerId = config.Device.DeviceId;
        // Capacity comes from config.Realtime.ChannelCapacity. SingleWriter is false because the
        // LIVE and READ callbacks can write from different threads; the loop is the single reader.
        _rtChannel = Channel.CreateBounded<RawAttendanceEvent>(
            new BoundedChannelOptions(config.Realtime.ChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });
        _live.AttendanceReceived += OnRealtime;
        // With a shared session only OnRealtime is attached, so every event is labelled LIVE and
        // the READ event counters stay at zero.
        if (!ReferenceEquals(_read, _live))
        {
            // Events raised on a separate READ session are labelled as READ.
            _read.AttendanceReceived += OnReadRealtime;
            // Returning here skips the shared-session log line, which is reached only when both
            // parameters are the same object.
            return;
        }
        _log.LogInformation("WORKER_DUAL_SUBSCRIBE device={Device} mode=shared_session — READ and LIVE are the same session, single realtime subscriber used", WorkerId);
    }

    /// <summary>
    /// Total events raised by a separate READ session, read with Interlocked.Read in the health
    /// tick and the staleness alarm.
    /// </summary>
    private long _readSessionEvents;
    private DateTimeOffset? _lastReadSessionEventAt;
    /// <summary>
    /// Set by the LIVE callback beside Health, so a loop write of Health that races the callback
    /// cannot lose the last live event time: the health tick and the staleness alarm read it here.
    /// </summary>
    private DateTimeOffset? _lastLiveEventAt;
    /// <summary>
    /// Handles events from the LIVE session, and from the READ session too when both are the same
    /// object.
    /// </summary>
    private void OnRealtime(RawAttendanceEvent evt)
    {
        // LIVE-session callback.
        HandleRealtime(evt, _live, "LIVE");
    }

    /// <summary>
    /// Counts and timestamps READ-session events before the shared handling, so they are recorded
    /// even if the event is later rejected as stale.
    /// </summary>
    private void OnReadRealtime(RawAttendanceEvent evt)
    {
        // Only reachable when READ owns a session of its own.
        Interlocked.Increment(ref _readSessionEvents);
        // Written without a lock from the READ owner thread; HandleRealtime copies it into Health
        // right after, and the health tick copies it again.
        _lastReadSessionEventAt = DateTimeOffset.UtcNow;
        HandleRealtime(evt, _read, "READ");
    }

    /// <summary>
    /// Rejects an event whose generation differs from the session's current generation. For
    /// example, an event stamped 3 arriving after a recreate moved the session to 4 is counted and
    /// dropped, reaching neither the channel nor the ingress. Accepted events update Health, are
    /// logged, written to the channel and handed to the ingress.
    /// </summary>
    private void HandleRealtime(RawAttendanceEvent evt, IZkComSession session, string channel)
    {
        // Every exception is caught and logged, so a failure here never propagates back into the
        // session that raised the event.
        try
        {
            if (evt.Generation != session.Generation)
            {
                Interlocked.Increment(ref _staleRejected);
                _log.LogWarning("STALE_GENERATION_REJECTED device={Device} channel={Ch} evtGen={G} sessionGen={S}",
                    WorkerId, channel, evt.Generation, session.Generation);
                return;
            }
            // The assignment expression stores one timestamp into both the field and Health. The
            // field keeps the value even if a concurrent loop write replaces Health.
            if (channel == "LIVE")
                Health = Health with { LastLiveEventAt = _lastLiveEventAt = DateTimeOffset.UtcNow };
            else
                Health = Health with { LastReadSessionEventAt = _lastReadSessionEventAt };
            _log.LogInformation("RT device={Device} channel={Ch} gen={Gen} pin={Pin} state={State} verify={Verify} time={Y}-{Mo:00}-{D:00} {H:00}:{Mi:00}:{S:00} src={Src}",
                WorkerId, channel, evt.Generation, evt.PersonnelCode, evt.AttendanceState, evt.VerifyMethod,
                evt.Year, evt.Month, evt.Day, evt.Hour, evt.Minute, evt.Second, evt.SourceApi);
            // TryWrite returning false is logged; with DropOldest a full channel makes room by
            // evicting rather than by refusing.
            if (!_rtChannel.Writer.TryWrite(evt))
                _log.LogWarning("RT_CHANNEL_DROP device={Device} channel={Ch} generation={G}",
                    WorkerId, channel, evt.Generation);
            // Durability does not depend on the supervisor loop's next
            // rt-channel tick. Observability handlers stay on the channel.
            _ingress?.EnqueueFromCom(evt, session.Generation);
        }
        catch (Exception exEnq)
        {
            _log.LogError(exEnq, "RT_ENQUEUE_FAILURE device={Device} channel={Ch}", WorkerId, channel);
        }
    }

    /// <summary>
    /// Logs the wiring, initializes LIVE then READ, and only then starts the background loop. If
    /// either initialization throws, the exception reaches the caller and no loop is started.
    /// </summary>
    public async Task StartAsync()
    {
        _log.LogInformation("WORKER_START device={Device} mode=DUAL_SESSION live={L} read={R} reconWired={Recon} ingressWired={Ingress} windowedReads={Win} windowedIntervalMs={Wi} fullEveryMin={Fm}",
            WorkerId, _live.Info.WorkerId, _read.Info.WorkerId,
            _reconciliation is not null, _ingress is not null,
            _config.Read.TryTimeWindow, _config.Read.WindowedIntervalMs, _config.Read.FullReconcileMinutes);
        _startedAt = DateTimeOffset.UtcNow;
        Health = Health with { State = "Starting" };
        // Both sessions initialize BEFORE the connect loop runs.
        await _live.InitializeAsync(_cts.Token).ConfigureAwait(false);
        await _read.InitializeAsync(_cts.Token).ConfigureAwait(false);
        // The loop runs on the thread pool; DisposeAsync later waits on this task.
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>
    /// Derives clamped timings once, then repeats connect, health, wait, read and drain until
    /// cancelled. For example, with ReconnectDelayMs 200 and MaxReconnectDelayMs 100, the retry
    /// delay becomes 500 ms and the maximum is raised to 500 ms.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        // Health interval has a 500 ms floor regardless of configuration.
        var healthInterval = TimeSpan.FromMilliseconds(Math.Max(500, _config.Supervisor.HealthIntervalMs));
        var connectRetryDelay = TimeSpan.FromMilliseconds(Math.Max(ConnectRetryDelayFloor.TotalMilliseconds,
            _config.Supervisor.ReconnectDelayMs));
        var maxConnectDelay = TimeSpan.FromMilliseconds(Math.Max(connectRetryDelay.TotalMilliseconds,
            _config.Supervisor.MaxReconnectDelayMs));

        try
        {
            while (!ct.IsCancellationRequested)
            {
                _phase = "IDLE";
                try
                {
                    // ---- LIVE channel: connect + RegEvent, independent of READ.
                    var now = DateTimeOffset.UtcNow;
                    // Attempts a LIVE connect only while disconnected and after any scheduled
                    // backoff has passed.
                    if (!_live.IsConnected && now >= _nextLiveConnectAt)
                    {
                        _phase = "LIVE_CONNECT";
                        var r = await _live.ConnectAsync(ct).ConfigureAwait(false);
                        if (r.Success)
                        {
                            _phase = "LIVE_REGEVENT";
                            // Events are registered immediately after each successful connect. If
                            // this throws, the phase is LIVE_REGEVENT, so the catch block
                            // recreates LIVE.
                            await _live.RegEventAsync(_config.Realtime.EventMask, ct).ConfigureAwait(false);
                            // Failure count, backoff and schedule reset only after both the
                            // connect and the event registration have succeeded.
                            _liveConnectFailures = 0;
                            _liveBackoffMs = 0;
                            _nextLiveConnectAt = DateTimeOffset.MinValue;
                            Health = Health with
                            {
                                LiveConnected = true,
                                LiveGeneration = _live.Generation,
                                LiveOwnerThreadId = _live.Info.OwnerThreadId,
                            };
                            _log.LogInformation("LIVE_READY device={Device} generation={G} ownerTid={Tid} apt={Apt} mask={Mask}",
                                WorkerId, _live.Generation, _live.Info.OwnerThreadId, _live.Info.ApartmentState, _config.Realtime.EventMask);
                        }
                        else
                        {
                            _liveConnectFailures++;
                            Health = Health with { LiveConnected = false };
                            _log.LogWarning("LIVE_CONNECT_FAILED device={Device} failures={N} err={Err}",
                                WorkerId, _liveConnectFailures, r.Error);
                            // Recreating does not cancel the backoff below, so the first connect
                            // on the fresh session still waits.
                            if (_liveConnectFailures >= ConnectFailureRecreateThreshold)
                            {
                                _phase = "LIVE_RECREATE";
                                _log.LogWarning("SESSION_LIVE_RECREATE device={Device} reason=connect_failures n={N}",
                                    WorkerId, _liveConnectFailures);
                                await _live.RecreateSessionAsync(ct).ConfigureAwait(false);
                                _liveConnectFailures = 0;
                                _log.LogInformation("LIVE_SESSION_RECREATED device={Device} generation={G}",
                                    WorkerId, _live.Generation);
                            }
                            // Measured from the time after any recreate, using the doubling
                            // backoff that persists across failures.
                            _nextLiveConnectAt = DateTimeOffset.UtcNow + NextBackoff(ref _liveBackoffMs, connectRetryDelay, maxConnectDelay);
                        }
                    }

                    // ---- READ channel: connect + capability probe.
                    now = DateTimeOffset.UtcNow;
                    // Mirrors the LIVE block on its own counters and schedule, so a failing READ
                    // never delays or resets LIVE.
                    if (!_read.IsConnected && now >= _nextReadConnectAt)
                    {
                        _phase = "READ_CONNECT";
                        var r = await _read.ConnectAsync(ct).ConfigureAwait(false);
                        if (r.Success)
                        {
                            _phase = "READ_PROBE";
                            // If the capability probe throws, the phase is READ_PROBE, so the
                            // catch block recreates READ.
                            var cap = await _read.ProbeCapabilityAsync(ct).ConfigureAwait(false);
                            _readConnectFailures = 0;
                            _readBackoffMs = 0;
                            _nextReadConnectAt = DateTimeOffset.MinValue;
                            Health = Health with
                            {
                                ReadConnected = true,
                                ReadGeneration = _read.Generation,
                                ReadOwnerThreadId = _read.Info.OwnerThreadId,
                                Capability = cap,
                                DeviceInfoOk = true,
                            };
                            _log.LogInformation("READ_READY device={Device} generation={G} ownerTid={Tid} apt={Apt} serial={Serial}",
                                WorkerId, _read.Generation, _read.Info.OwnerThreadId, _read.Info.ApartmentState, cap.Serial);
                        }
                        else
                        {
                            _readConnectFailures++;
                            Health = Health with { ReadConnected = false };
                            _log.LogWarning("READ_CONNECT_FAILED device={Device} failures={N} err={Err}",
                                WorkerId, _readConnectFailures, r.Error);
                            if (_readConnectFailures >= ConnectFailureRecreateThreshold)
                            {
                                // A wedged READ session gets a fresh session;
                                // LIVE never sees any of this.
                                _phase = "READ_RECREATE";
                                _log.LogWarning("SESSION_READ_RECREATE device={Device} reason=connect_failures n={N}",
                                    WorkerId, _readConnectFailures);
                                await _read.RecreateSessionAsync(ct).ConfigureAwait(false);
                                _readConnectFailures = 0;
                                _log.LogInformation("READ_SESSION_RECREATED device={Device} generation={G}",
                                    WorkerId, _read.Generation);
                            }
                            _nextReadConnectAt = DateTimeOffset.UtcNow + NextBackoff(ref _readBackoffMs, connectRetryDelay, maxConnectDelay);
                        }
                    }

                    // Runs before the wait so a health tick that is due is not delayed by a long
                    // read interval.
                    await EnsureHealthDueAsync(healthInterval, ct).ConfigureAwait(false);

                    // Sleeps in slices of at most one second and checks health between slices. A
                    // 5-second interval therefore gives the health tick up to five chances to run.
                    var waitEnd = DateTimeOffset.UtcNow + CurrentReadInterval();
                    while (DateTimeOffset.UtcNow < waitEnd && !ct.IsCancellationRequested)
                    {
                        await EnsureHealthDueAsync(healthInterval, ct).ConfigureAwait(false);
                        var remaining = waitEnd - DateTimeOffset.UtcNow;
                        if (remaining <= TimeSpan.Zero) break;
                        await Task.Delay(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                    }
                    _phase = "READ_CYCLE";
                    // The read cycle runs every pass, even if the READ connect above just failed;
                    // it then logs a skip and returns.
                    await RunReadCycleAsync(ct).ConfigureAwait(false);
                    // Checked after the cycle so the failures of that cycle count. After a
                    // recreate attempt the streak and backoff reset, and the next READ connect
                    // waits one base retry delay.
                    if (_consecutiveReadFailures >= _config.Supervisor.ReadRecreateThreshold)
                    {
                        _phase = "READ_RECREATE";
                        _log.LogWarning("SESSION_READ_RECREATE device={Device} reason=consecutive_read_failures n={N} threshold={T}",
                            WorkerId, _consecutiveReadFailures, _config.Supervisor.ReadRecreateThreshold);
                        try
                        {
                            await _read.RecreateSessionAsync(ct).ConfigureAwait(false);
                            _log.LogInformation("READ_SESSION_RECREATED device={Device} generation={G} reason=consecutive_read_failures",
                                WorkerId, _read.Generation);
                        }
                        catch (Exception exRec)
                        {
                            _log.LogError(exRec, "SESSION_RECREATE_FAILED device={Device} phase={Phase}", WorkerId, _phase);
                        }
                        // Reset even when the recreate threw, so the same streak does not trigger
                        // again on the next pass.
                        _consecutiveReadFailures = 0;
                        _readBackoffMs = 0;
                        _nextReadConnectAt = DateTimeOffset.UtcNow + connectRetryDelay;
                    }

                    // Events are only counted here; persistence has already happened through the
                    // ingress in HandleRealtime.
                    while (_rtChannel.Reader.TryRead(out _))
                        Health = Health with { RealtimeReceived = Health.RealtimeReceived + 1 };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation from the worker's own token ends the loop quietly; the finally
                    // block marks the worker Stopped.
                    return;
                }
                catch (Exception ex)
                {
                    // Marks Health Recovering with the message, recreates one session chosen by
                    // the phase prefix, then waits one retry delay before the next pass.
                    _log.LogError(ex, "WORKER_LOOP_ERROR device={Device} phase={Phase}", WorkerId, _phase);
                    Health = Health with { State = "Recovering", LastError = ex.Message };
                    // Only the session whose channel failed is recreated.
                    try
                    {
                        if (_phase.StartsWith("LIVE", StringComparison.Ordinal))
                        {
                            _log.LogWarning("SESSION_LIVE_RECREATE device={Device} reason=loop_error phase={Phase}", WorkerId, _phase);
                            await _live.RecreateSessionAsync(ct).ConfigureAwait(false);
                            _log.LogInformation("LIVE_SESSION_RECREATED device={Device} generation={G}", WorkerId, _live.Generation);
                        }
                        else
                        {
                            _log.LogWarning("SESSION_READ_RECREATE device={Device} reason=loop_error phase={Phase}", WorkerId, _phase);
                            await _read.RecreateSessionAsync(ct).ConfigureAwait(false);
                            _log.LogInformation("READ_SESSION_RECREATED device={Device} generation={G}", WorkerId, _read.Generation);
                        }
                    }
                    catch (Exception exRec)
                    {
                        _log.LogError(exRec, "SESSION_RECREATE_FAILED device={Device} phase={Phase}", WorkerId, _phase);
                    }
                    // A cancellation during this delay is not covered by the filtered catch above,
                    // so it leaves LoopAsync through the finally block; DisposeAsync absorbs it.
                    await Task.Delay(connectRetryDelay, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            Health = Health with { State = "Stopped" };
            _log.LogInformation("WORKER_STOP device={Device}", WorkerId);
        }
    }

    /// <summary>
    /// Chooses a full or windowed plan, then attempts the read up to FailureRetryLimit + 1 times.
    /// It updates Health, the window state and the failure streak, and persists successful records.
    /// With limit 2, attempts 1, 2 and 3 run and the cycle gives up after the third failure.
    /// </summary>
    private async Task RunReadCycleAsync(CancellationToken ct)
    {
        AttendanceReadResult result;
        // A disconnected READ is skipped without counting a failure, so it does not feed the
        // recreate threshold; the connect block handles it.
        if (!_read.IsConnected)
        {
            _log.LogWarning("READ_CYCLE_SKIPPED device={Device} reason=read_not_connected", WorkerId);
            return;
        }
        // Held for the whole cycle, including retries, backoff delays and persistence, and
        // released in the finally block.
        await _readGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Mapping is exact and case-sensitive; any other string, including null, selects Auto.
            var mode = _config.Read.Mode switch
            {
                "TimeWindow" => AttendanceReadMode.TimeWindow,
                "NewOnly" => AttendanceReadMode.NewOnly,
                "LegacyFull" => AttendanceReadMode.LegacyFull,
                _ => AttendanceReadMode.Auto,
            };
            // Used only for logs and Health, and replaced by result.ApiUsed whenever the session
            // reports one.
            var apiLabel = mode switch
            {
                AttendanceReadMode.TimeWindow => "ReadTimeGLogData",
                AttendanceReadMode.NewOnly => "ReadNewGLogData",
                AttendanceReadMode.LegacyFull => "ReadGeneralLogData",
                _ => "Auto",
            };
            var nowUtc = DateTimeOffset.UtcNow;
            // Windowed-read watermark state -----------------------------------
            var lookback = TimeSpan.FromMinutes(Math.Max(1, _config.Read.LookbackMinutes));
            // A full read is due when none has succeeded yet, or when FullReconcileMinutes have
            // passed since the last one.
            var fullDue =
                _lastFullReadAt is null ||
                (nowUtc - _lastFullReadAt.Value) >= TimeSpan.FromMinutes(Math.Max(1, _config.Read.FullReconcileMinutes));
            // Loaded every cycle while persistence is wired; only the Valid branch uses it for the
            // window start, the other plans only log it.
            ReconciliationWatermark? watermark = null;
            if (_reconciliation is not null)
                watermark = await _reconciliation.LoadWatermarkAsync(WorkerId, ct).ConfigureAwait(false);
            bool tryWindow = false;
            string plan = "FULL";
            DateTimeOffset start, end;
            // Full-read branch. The label records why. For example, TryTimeWindow off and no
            // reconcile due gives FULL(disabled); a first read gives FULL(initial).
            if (!_config.Read.TryTimeWindow || _windowState == WindowReadState.Invalid || fullDue)
            {
                // Full plans ask for now minus lookback up to two minutes ahead.
                start = nowUtc - lookback; end = nowUtc.AddMinutes(2);
                plan = !fullDue ? (_windowState == WindowReadState.Invalid ? "FULL(window_invalid)" : "FULL(disabled)")
                     : (_lastFullReadAt is null ? "FULL(initial)" : "FULL(reconcile)");
            }
            else if (_windowState == WindowReadState.Valid)
            {
                // MinValue marks "no watermark", which selects the lookback start on the device
                // clock instead.
                var wm = watermark?.LastPersistedPunchTime ?? DateTimeOffset.MinValue;
                var overlap = TimeSpan.FromMinutes(Math.Max(1, _config.Read.OverlapMinutes));
                // The start is computed in device-labelled time and then converted. A watermark of
                // 10:00 with 5 minutes overlap gives a labelled 09:55.
                var labelled = wm != DateTimeOffset.MinValue
                    ? wm - overlap
                    : DeviceClock.Now() - lookback;
                start = DeviceClock.ToInstant(labelled);
                // Bound the window: no earlier than now - lookback and never in the future.
                if (start < nowUtc - lookback) start = nowUtc - lookback;
                if (start > nowUtc) start = nowUtc - lookback;            // incorrect watermark → safe restart
                // DateTimeOffset.Now is the same instant as UtcNow with the local offset, so the
                // end is ten minutes ahead.
                end = DateTimeOffset.Now + TimeSpan.FromMinutes(10);
                plan = "WINDOW(watermark)";
                tryWindow = true;
            }
            else
            {
                // Validation probe: window request, judged against the baseline of the last full read.
                start = _probeWindowStart ?? nowUtc - lookback;
                end = _probeWindowEnd ?? DateTimeOffset.Now + TimeSpan.FromMinutes(10);
                // Probe branch runs only with TryTimeWindow on, state Unknown and no full read
                // due, reusing the bounds of the full read that set the baseline.
                plan = "WINDOW(probe)";
                tryWindow = true;
            }

            var attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                // Attempt numbering is what the retry limit and window-probe accounting see.
                attempt++;
                // Reset on every attempt so RecordReadFailure reflects the current plan.
                _attemptWindowed = tryWindow;
                var startUtc = DateTimeOffset.UtcNow;
                var sw = Stopwatch.StartNew();
                _log.LogInformation(
                    "READ_ATTEMPT device={Device} generation={G} ownerTid={Tid} api={Api} plan={Plan} start={Start} end={End} attempt={A} retry={R} wm={Wm} windowState={Ws}",
                    WorkerId, _read.Generation, _read.Info.OwnerThreadId, apiLabel, plan,
                    start.ToString("o"), end.ToString("o"), attempt, attempt > 1,
                    watermark?.LastPersistedPunchTime,
                    _windowState);
                try
                {
                    // AllowFallback lets the session choose another API; the result's ApiUsed and
                    // WindowedLoad report what actually ran.
                    result = await _read.ReadAttendanceAsync(
                        new AttendanceReadRequest(start, end, mode, _config.Read.MaxRecordsPerRead,
                            AllowFallback: true, TryTimeWindow: tryWindow),
                        ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation propagates to LoopAsync, where its filtered catch ends the
                    // loop.
                    throw;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    // An exception counts as one failure with status EXCEPTION, exactly like a
                    // failed status.
                    RecordReadFailure(apiLabel, startUtc, sw.ElapsedMilliseconds, attempt, ex.Message, "EXCEPTION");
                    if (attempt > _config.Read.FailureRetryLimit)
                    {
                        _log.LogWarning("READ_RETRY_EXHAUSTED device={Device} generation={G} ownerTid={Tid} api={Api} attempts={A} limit={L} consecutiveFailures={C}",
                            WorkerId, _read.Generation, _read.Info.OwnerThreadId, apiLabel, attempt, _config.Read.FailureRetryLimit, _consecutiveReadFailures);
                        // Giving up leaves the streak in place for the loop's
                        // ReadRecreateThreshold check.
                        return;
                    }
                    _log.LogInformation(
                        "READ_RETRY device={Device} generation={G} ownerTid={Tid} api={Api} attempt={A} nextAttemptInMs={B} reason=exception consecutive={C}",
                        WorkerId, _read.Generation, _read.Info.OwnerThreadId, apiLabel, attempt,
                        _config.Read.FailureRetryBackoffMs, _consecutiveReadFailures);
                    // Fixed delay between attempts; there is no exponential growth within a cycle.
                    await Task.Delay(_config.Read.FailureRetryBackoffMs, ct).ConfigureAwait(false);
                    continue;
                }

                sw.Stop();
                var endUtc = DateTimeOffset.UtcNow;
                // TrueEmpty is treated as success, so an empty log clears the failure streak just as
                // records do.
                if (result.Status is AttendanceReadStatus.Success or AttendanceReadStatus.TrueEmpty)
                {
                    // Recovery must be observable and always clears the
                    // failure streak.
                    var wasFailing = _consecutiveReadFailures > 0;
                    // Captured before reset so the recovery log can report how many failures
                    // preceded it.
                    var priorFailures = _consecutiveReadFailures;
                    _consecutiveReadFailures = 0;
                    if (wasFailing)
                        _log.LogInformation(
                            "READ_RECOVERY device={Device} generation={G} ownerTid={Tid} api={Api} startUtc={Start} endUtc={End} durationMs={Ms} recordCount={N} nativeLastError={E} status=Success priorConsecutiveFailures={P}",
                            WorkerId, _read.Generation, _read.Info.OwnerThreadId, result.ApiUsed ?? apiLabel,
                            startUtc.ToString("o"), endUtc.ToString("o"), sw.ElapsedMilliseconds, result.Records.Count,
                            result.LastError, priorFailures);
                    else
                        _log.LogInformation(
                            "READ_SUCCESS device={Device} generation={G} ownerTid={Tid} api={Api} startUtc={Start} endUtc={End} durationMs={Ms} recordCount={N} nativeLastError={E} status=Success",
                            WorkerId, _read.Generation, _read.Info.OwnerThreadId, result.ApiUsed ?? apiLabel,
                            startUtc.ToString("o"), endUtc.ToString("o"), sw.ElapsedMilliseconds, result.Records.Count,
                            result.LastError);
                    // State is derived again instead of set to Ready, since a disconnect or ping
                    // failures can still make it Connecting or Degraded.
                    Health = Health with
                    {
                        State = DeriveState(),
                        FunctionalReadOk = true,
                        ReadsCompleted = Health.ReadsCompleted + 1,
                        LastReadSuccessAt = DateTimeOffset.UtcNow,
                        LastReadRecordCount = result.Records.Count,
                        LastReadDurationMs = sw.ElapsedMilliseconds,
                        LastReadApi = result.ApiUsed ?? apiLabel,
                        ConsecutiveReadFailures = 0,
                    };
                    // Only full reads refresh the reconcile timer and can arm a probe; windowed
                    // reads go through EvaluateWindowProbe instead.
                    if (!tryWindow)
                    {
                        _lastFullReadAt = DateTimeOffset.UtcNow;
                        // Arm a window probe once we've seen a full successful fetch.
                        if (_config.Read.TryTimeWindow && (_windowState == WindowReadState.Unknown))
                        {
                            _probeWindowStart = start;
                            _probeWindowEnd = end;
                            _windowValidationBaseline = CountInWindow(result.Records, start, end);   // baseline from THIS read
                        }
                    }
                    else
                    {
                        // After the state is settled this returns immediately, so it only acts on
                        // probe reads.
                        EvaluateWindowProbe(result);
                    }
                    // Empty results end the cycle here without loading or writing anything.
                    if (result.Records.Count > 0)
                    {
                        if (_reconciliation is null)
                        {
                            // Loudly: a missing persistence layer means punches
                            // are read but never stored.
                            _log.LogWarning("READ_PERSIST_SKIPPED device={Device} reason=persistence_not_wired records={N}",
                                WorkerId, result.Records.Count);
                            // Returns without persisting; the success bookkeeping above has
                            // already been recorded.
                            return;
                        }
                        // Records are stored with the reconciliation source and READ's generation;
                        // the persistence layer reports inserts, duplicates and watermark
                        // movement.
                        var recon = await _reconciliation.PersistReadAsync(
                            WorkerId, result.Records,
                            PunchSource.Reconciliation,
                            _read.Generation, ReconOverlap, ReconClockSkew, true, ct).ConfigureAwait(false);
                        // Only actual inserts count as evidence of new punches for the LIVE
                        // staleness alarm; duplicates do not.
                        if (recon.Batch.Inserted > 0)
                            _lastReadInsertAt = DateTimeOffset.UtcNow;
                        _log.LogInformation("READ_RECONCILED device={Device} records={N} inserted={I} duplicates={D} watermarkAdvanced={W} wm={WM}",
                            WorkerId, result.Records.Count, recon.Batch.Inserted, recon.Batch.Duplicates,
                            recon.WatermarkAdvanced, recon.WatermarkAfter);
                    }
                    return;
                }

                // Non-success statuses are recorded like exceptions, also carrying the native
                // error code and any partial record count.
                RecordReadFailure(apiLabel, startUtc, sw.ElapsedMilliseconds, attempt,
                    result.Error ?? result.Status.ToString(), result.Status.ToString(),
                    result.LastError, result.Records.Count);

                // A disconnect is not retried within the cycle; the failure already counted stays
                // in the streak.
                if (result.Status == AttendanceReadStatus.Disconnected)
                {
                    _log.LogWarning("READ_SESSION_DISCONNECTED device={Device} — reconnect happens on next ensure pass; LIVE unaffected",
                        WorkerId);
                    return;
                }

                if (attempt > _config.Read.FailureRetryLimit)
                {
                    _log.LogWarning(
                        "READ_RETRY_EXHAUSTED device={Device} generation={G} ownerTid={Tid} api={Api} attempts={A} limit={L} consecutiveFailures={C}",
                        WorkerId, _read.Generation, _read.Info.OwnerThreadId, apiLabel, attempt, _config.Read.FailureRetryLimit, _consecutiveReadFailures);
                    return;
                }

                _log.LogInformation(
                    "READ_RETRY device={Device} generation={G} ownerTid={Tid} api={Api} attempt={A} nextAttemptInMs={B} reason=read_failure consecutive={C}",
                    WorkerId, _read.Generation, _read.Info.OwnerThreadId, apiLabel, attempt,
                    _config.Read.FailureRetryBackoffMs, _consecutiveReadFailures);
                await Task.Delay(_config.Read.FailureRetryBackoffMs, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Released even on cancellation or exceptions, so ReadOnceAsync and later cycles are
            // not blocked.
            _readGate.Release();
        }
    }

    /// <summary>
    /// Adds one to the streak and marks Health Degraded. A failed windowed attempt forces the next
    /// cycle to read fully. While the window state is Unknown it also counts toward disabling
    /// window mode: on the third counted attempt the state becomes Invalid.
    /// </summary>
    private void RecordReadFailure(string api, DateTimeOffset startUtc, long durationMs, int attempt,
        string error, string status, int? nativeLastError = null, int recordCount = 0)
    {
        _consecutiveReadFailures++;
        _log.LogWarning(
            "READ_FAILURE device={Device} generation={G} ownerTid={Tid} api={Api} startUtc={Start} endUtc={End} durationMs={Ms} recordCount={N} nativeLastError={E} status={Status} attempt={A} consecutive={C} error={Err}",
            WorkerId, _read.Generation, _read.Info.OwnerThreadId, api,
            startUtc.ToString("o"), DateTimeOffset.UtcNow.ToString("o"), durationMs, recordCount,
            nativeLastError, status, attempt, _consecutiveReadFailures, error);
        Health = Health with
        {
            State = "Degraded",
            FunctionalReadOk = false,
            ConsecutiveReadFailures = _consecutiveReadFailures,
            LastReadFailureAt = DateTimeOffset.UtcNow,
            LastReadFailureError = error,
            LastReadApi = api,
            LastReadDurationMs = durationMs,
        };
        if (_attemptWindowed)
        {
            _lastFullReadAt = null;     // force a full read on the next cycle
            if (_windowState == WindowReadState.Unknown)
            {
                // This counter is shared with EvaluateWindowProbe. For example, one inconclusive
                // probe followed by two failed windowed attempts reaches 3 and disables window
                // mode.
                _windowValidationAttempt++;
                if (_windowValidationAttempt >= 3)
                {
                    _windowState = WindowReadState.Invalid;
                    _log.LogError("READ_WINDOW_MODE_DISABLED device={Device} reason=probe_repeatedly_failing attempt={A} — full-buffer reads only", WorkerId, _windowValidationAttempt);
                }
            }
        }
    }

    /// <summary>
    /// Precedence: any disconnected session means Connecting, then any read failure or ping failure
    /// means Degraded; otherwise Ready.
    /// </summary>
    private string DeriveState()
    {
        if (!_live.IsConnected || !_read.IsConnected) return "Connecting";
        if (_consecutiveReadFailures > 0) return "Degraded";
        if (_livePingFailures > 0 || _readPingFailures > 0) return "Degraded";
        return "Ready";
    }

    /// <summary>Base-backoff doubling with bounded jitter. <paramref name="backoffMs"/>
    /// tracks the current un-jittered delay and persists across failures; it resets to
    /// the base on success so recovery is immediate.</summary>
    private static TimeSpan NextBackoff(ref int backoffMs, TimeSpan baseDelay, TimeSpan max)
    {
        var prev = backoffMs <= 0 ? (int)baseDelay.TotalMilliseconds : backoffMs;
        // The long multiplication avoids int overflow when doubling a large state; the result
        // never falls below the base or rises above the max.
        var next = (int)Math.Min(max.TotalMilliseconds, Math.Max(baseDelay.TotalMilliseconds, prev * 2L));
        backoffMs = next;
        // Random.Next excludes its upper bound; Max(1, …) keeps the range valid when a quarter of
        // the delay rounds to zero.
        var jitter = Random.Shared.Next(0, Math.Max(1, next / 4));
        return TimeSpan.FromMilliseconds(next + jitter);
    }

    /// <summary>
    /// Consecutive ping failures per channel, reset on a successful ping or after the session is
    /// marked disconnected; DeriveState reports Degraded while either is non-zero.
    /// </summary>
    private int _livePingFailures;
    private int _readPingFailures;

    /// <summary>Interval between READ-channel data reads. Windowed mode runs a
    /// tighter loop ONLY once a full read has validated the session supports
    /// window parameters (<see cref="WindowReadState.Valid"/>); otherwise it
    /// stays at the normal cadence so functional proof is unaffected.</summary>
    private TimeSpan CurrentReadInterval()
    {
        var fallback = TimeSpan.FromMilliseconds(Math.Max(500, _config.Supervisor.ReadIntervalMs));
        if (!_config.Read.TryTimeWindow) return fallback;
        if (_windowState == WindowReadState.Invalid)
            return TimeSpan.FromMinutes(Math.Max(1, _config.Read.FullReconcileMinutes));
        if (_windowState != WindowReadState.Valid) return fallback;
        var windowed = TimeSpan.FromMilliseconds(Math.Max(500, _config.Read.WindowedIntervalMs));
        return windowed < fallback ? windowed : fallback;
    }

    /// <summary>
    /// Counts records whose device-labelled date parts form a valid time and whose converted
    /// instant lies inside the inclusive window; records that fail to compose are skipped, not
    /// counted.
    /// </summary>
    private static int CountInWindow(IReadOnlyList<RawAttendanceEvent> records, DateTimeOffset from, DateTimeOffset to)
    {
        var n = 0;
        foreach (var r in records)
        {
            if (!DeviceClock.TryComposeDeviceLabelled(
                    r.Year, r.Month, r.Day, r.Hour, r.Minute, r.Second,
                    out var labelled)) continue;
            var instant = DeviceClock.ToInstant(labelled);
            if (instant >= from && instant <= to) n++;
        }
        return n;
    }

    /// <summary>
    /// Settles the Unknown state from a successful windowed read. It disables window mode when the
    /// device did not apply the window, returned fewer records than the baseline, or returned far
    /// more. For example, baseline 40 allows 40 to 60 records and baseline 100 allows 100 to 150.
    /// Zero against zero stays Unknown until the third attempt, which then enables it.
    /// </summary>
    private void EvaluateWindowProbe(AttendanceReadResult result)
    {
        if (_windowState != WindowReadState.Unknown) return;
        // Counts every evaluated probe, so the zero-versus-zero case settles as Valid on the third
        // attempt.
        _windowValidationAttempt++;
        if (!result.WindowedLoad)
        {
            _windowState = WindowReadState.Invalid;
            _log.LogError("READ_WINDOW_MODE_DISABLED device={Device} reason=firmware_rejected_window attempt={A} — full-buffer reads only", WorkerId, _windowValidationAttempt);
            return;
        }
        // Judge the probe against the baseline counted from the last full read.
        var probe = result.Records.Count;
        var baseline = _windowValidationBaseline;
        if (probe < baseline)
        {
            _windowState = WindowReadState.Invalid;
            _log.LogError("READ_WINDOW_MODE_DISABLED device={Device} reason=under_fetch probe={P} baseline={B} attempt={A} — window would drop records",
                WorkerId, probe, baseline, _windowValidationAttempt);
            return;
        }
        // The tolerance is the larger of 20 records or half the baseline, above the baseline.
        if (probe > baseline + Math.Max(20, baseline / 2))
        {
            _windowState = WindowReadState.Invalid;
            _log.LogError("READ_WINDOW_MODE_DISABLED device={Device} reason=window_ignored probe={P} baseline={B} attempt={A} — device returned the whole buffer",
                WorkerId, probe, baseline, _windowValidationAttempt);
            return;
        }
        if (probe == 0 && baseline == 0 && _windowValidationAttempt < 3)
        {
            _log.LogInformation("READ_WINDOW_PROBE_INCONCLUSIVE device={Device} attempt={A} probe=0 baseline=0 — nothing to compare, retrying",
                WorkerId, _windowValidationAttempt);
            return;
        }
        // Reaching here enables window mode; the next interval computed by CurrentReadInterval
        // already uses the shorter windowed cadence.
        _windowState = WindowReadState.Valid;
        _log.LogInformation("READ_WINDOW_MODE_ENABLED device={Device} attempt={A} probe={P} baseline={B} intervalMs={I} fullEveryMin={F}",
            WorkerId, _windowValidationAttempt, probe, baseline,
            CurrentReadInterval().TotalMilliseconds, _config.Read.FullReconcileMinutes);
    }

    /// <summary>Runs the health snapshot + liveness/staleness probes at
    /// most once per interval. It is called from inside the connect/read wait
    /// loops, so even with sub-second read intervals the watchdog still gets
    /// its scheduled time.</summary>
    private async Task EnsureHealthDueAsync(TimeSpan healthInterval, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Rate limit: the next due time is advanced before any work, so a slow or failing tick
        // still waits a full interval before running again.
        if (now < _nextHealthAt) return;
        _nextHealthAt = now + healthInterval;
        // Set so that an unexpected failure during the snapshot or pings is attributed to READ by
        // the loop's catch block.
        _phase = "HEALTH";
        // Rebuilt from live session properties and worker fields, correcting anything a racing
        // callback write may have overwritten.
        Health = Health with
        {
            LiveConnected = _live.IsConnected,
            ReadConnected = _read.IsConnected,
            LiveGeneration = _live.Generation,
            ReadGeneration = _read.Generation,
            LiveOwnerThreadId = _live.Info.OwnerThreadId,
            ReadOwnerThreadId = _read.Info.OwnerThreadId,
            LivePumpAlive = _live.PumpAlive,
            ReadPumpAlive = _read.PumpAlive,
            EventsDirectOnOwner = _live.EventsDirectOnOwner,
            EventsHandedToOwner = _live.EventsHandedToOwner,
            EventsDropped = _live.EventsDropped,
            Connected = _live.IsConnected && _read.IsConnected,
            State = DeriveState(),
            ReadSessionEvents = Interlocked.Read(ref _readSessionEvents),
            LastLiveEventAt = _lastLiveEventAt,
            LastReadSessionEventAt = _lastReadSessionEventAt,
            LivePingFailures = _livePingFailures,
            ReadPingFailures = _readPingFailures,
            WindowedReads = _windowState.ToString(),
            LastFullReadAt = _lastFullReadAt,
            LiveStaleOccurrences = _liveStaleOccurrences,
        };
        _log.LogInformation(
            "DUAL_HEALTH device={Device} liveC={LC} liveGen={LG} liveOwner={LO} livePump={LP} liveLastEvent={LE} evDirect={ED} evHanded={EH} evDropped={EDr} readC={RC} readGen={RG} readOwner={RO} readPump={RP} lastReadOk={LS} lastReadFail={LF} consecFail={CF} lastCount={N} lastMs={Ms} readEv={REV} readLastEv={RLE} pingFail={PF} window={WS} lastFull={LFu} liveStale={LSt}",
            WorkerId, Health.LiveConnected, Health.LiveGeneration, Health.LiveOwnerThreadId, Health.LivePumpAlive,
            Health.LastLiveEventAt, Health.EventsDirectOnOwner, Health.EventsHandedToOwner, Health.EventsDropped,
            Health.ReadConnected, Health.ReadGeneration, Health.ReadOwnerThreadId, Health.ReadPumpAlive,
            Health.LastReadSuccessAt, Health.LastReadFailureAt, Health.ConsecutiveReadFailures,
            Health.LastReadRecordCount, Health.LastReadDurationMs,
            Health.ReadSessionEvents, Health.LastReadSessionEventAt, _livePingFailures + _readPingFailures,
            _windowState, _lastFullReadAt, _liveStaleOccurrences);

        // Pump death is CONFIRMED on both channels before anyone recreates:
        // the state is checked again after a grace delay, so a session whose
        // pump comes back during the grace is left alone. READ and LIVE recover
        // independently — LIVE is never touched for a READ death.
        if (_read.IsConnected && !_read.PumpAlive && await PumpConfirmedDeadAsync(_read, ct).ConfigureAwait(false))
        {
            // Set before recreating so that, if the recreate throws, the loop's catch recreates
            // READ again.
            _phase = "READ_RECREATE";
            _log.LogError("READ_PUMP_DEAD device={Device} generation={G} — recreating READ session only", WorkerId, _read.Generation);
            _log.LogWarning("SESSION_READ_RECREATE device={Device} reason=pump_dead generation={G}", WorkerId, _read.Generation);
            await _read.RecreateSessionAsync(ct).ConfigureAwait(false);
            _log.LogInformation("READ_SESSION_RECREATED device={Device} reason=pump_dead generation={G}", WorkerId, _read.Generation);
        }
        if (_live.IsConnected && !_live.PumpAlive && await PumpConfirmedDeadAsync(_live, ct).ConfigureAwait(false))
        {
            // Checked after READ and independently of it, so both sessions can be recreated in the
            // same tick.
            _phase = "LIVE_RECREATE";
            _log.LogError("LIVE_PUMP_DEAD device={Device} generation={G} — recreating LIVE session only", WorkerId, _live.Generation);
            _log.LogWarning("SESSION_LIVE_RECREATE device={Device} reason=pump_dead generation={G}", WorkerId, _live.Generation);
            await _live.RecreateSessionAsync(ct).ConfigureAwait(false);
            _log.LogInformation("LIVE_SESSION_RECREATED device={Device} reason=pump_dead generation={G}", WorkerId, _live.Generation);
        }

        // Active connected-but-silent detection: consecutive ping failures
        // mark the session disconnected so the connect loop reopens it — or
        // escalates to a recreate at the connect-failure threshold. Only the
        // failing channel is affected; READ is probed only while no read holds
        // the gate.
        if (_live.IsConnected)
            await ProbeLivenessAsync(_live, "LIVE", ct).ConfigureAwait(false);
        // The READ ping is skipped while ReadOnceAsync holds the gate; during a loop read cycle
        // the health tick is not running at all.
        if (_read.IsConnected && _readGate.CurrentCount > 0)
            await ProbeLivenessAsync(_read, "READ", ct).ConfigureAwait(false);
        // Uses the tick's start time, not the time after pings and recreates.
        RaiseLiveStalenessAlarm(now);
    }

    /// <summary>Returns true only if the session is STILL connected with a
    /// dead pump after a grace delay — transient scheduling gaps must not
    /// trigger a teardown.</summary>
    private async Task<bool> PumpConfirmedDeadAsync(IZkComSession session, CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
        return session.IsConnected && !session.PumpAlive;
    }

    /// <summary>Liveness ping with consecutive-failure accounting; marks the
    /// session disconnected so the NORMAL connect path (with its recreate
    /// escalation) reopens it. Never marks the sibling session.</summary>
    private async Task ProbeLivenessAsync(IZkComSession session, string label, CancellationToken ct)
    {
        var isRead = label == "READ";
        bool alive;
        try { alive = await session.PingAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "LIVENESS_PROBE_ERROR device={Device} session={S}", WorkerId, label);
            alive = false;
        }
        if (alive)
        {
            if (isRead) _readPingFailures = 0; else _livePingFailures = 0;
            return;
        }
        var failures = isRead ? ++_readPingFailures : ++_livePingFailures;
        var threshold = Math.Max(1, _config.Supervisor.PingFailThreshold);
        _log.LogWarning("LIVENESS_FAILURE device={Device} session={S} consecutive={N} threshold={T}",
            WorkerId, label, failures, threshold);
        // Below the threshold the session stays connected and is not touched.
        if (failures < threshold) return;
        try
        {
            // The phase names the channel being disconnected; a failing disconnect is caught here,
            // so it never reaches the loop's catch.
            _phase = label + "_STALE";
            await session.DisconnectAsync(ct).ConfigureAwait(false);
            // Reset only after a successful disconnect; if DisconnectAsync throws, the count stays
            // at or above the threshold and the next tick tries again.
            if (isRead) _readPingFailures = 0; else _livePingFailures = 0;
            // Reopen promptly rather than waiting out any active backoff.
            if (isRead) _nextReadConnectAt = DateTimeOffset.UtcNow;
            else _nextLiveConnectAt = DateTimeOffset.UtcNow;
            _log.LogWarning("SESSION_MARKED_DISCONNECTED device={Device} session={S} reason=liveness_failures n={N} — reconnect (and recreate if it keeps failing) scheduled",
                WorkerId, label, failures);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "LIVENESS_DISCONNECT_FAILED device={Device} session={S}", WorkerId, label);
        }
    }

    /// <summary>
    /// Time of the last counted staleness alarm; null until the first one.
    /// </summary>
    private DateTimeOffset? _lastLiveStaleLogAt;

    /// <summary>LIVE emits no events while punches demonstrably exist (READ
    /// has recently inserted punches). After <c>LiveStaleMinutes</c> of that
    /// contradiction an alarm is raised, at most once per 5 minutes, because
    /// "connected + pump alive + zero events" is not proven liveness.</summary>
    private void RaiseLiveStalenessAlarm(DateTimeOffset now)
    {
        if (!_live.IsConnected || _lastReadInsertAt is null ||
            now - _lastReadInsertAt.Value > TimeSpan.FromMinutes(5)) return;
        // Without any LIVE event since start, idle time is measured from StartAsync.
        var idleSince = _lastLiveEventAt ?? _startedAt;
        if (now - idleSince < TimeSpan.FromMinutes(Math.Max(1, _config.Supervisor.LiveStaleMinutes))) return;
        // Counted and logged at most once per 5 minutes.
        if (now - (_lastLiveStaleLogAt ?? DateTimeOffset.MinValue) < TimeSpan.FromMinutes(5))
            return;
        _liveStaleOccurrences++;
        _lastLiveStaleLogAt = now;
        _log.LogError("LIVE_STALE_ALARM device={Device} connected=True since={Since} lastLiveEvent={LE} readInsertedAt={RI} readSessionEvents={REV} occurrences={N} — LIVE reports healthy while READ observes new punches",
            WorkerId, idleSince, _lastLiveEventAt, _lastReadInsertAt, Interlocked.Read(ref _readSessionEvents), _liveStaleOccurrences);
    }


    /// <summary>
    /// On-demand full read through the shared gate. It does not check whether READ is connected. It
    /// does not change Health, the failure streak or the window state, and it persists nothing: the
    /// caller receives the raw result.
    /// </summary>
    public async Task<AttendanceReadResult> ReadOnceAsync(CancellationToken ct = default)
    {
        await _readGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var mode = _config.Read.Mode switch
            {
                "TimeWindow" => AttendanceReadMode.TimeWindow,
                "NewOnly" => AttendanceReadMode.NewOnly,
                "LegacyFull" => AttendanceReadMode.LegacyFull,
                _ => AttendanceReadMode.Auto,
            };
            // LookbackMinutes is used without the one-minute floor the loop applies; the window
            // runs from then until two minutes ahead.
            var from = DateTimeOffset.UtcNow.AddMinutes(-_config.Read.LookbackMinutes);
            var to = DateTimeOffset.UtcNow.AddMinutes(2);
            var r = await _read.ReadAttendanceAsync(
                new AttendanceReadRequest(from, to, mode, _config.Read.MaxRecordsPerRead,
                    AllowFallback: true, TryTimeWindow: false),
                ct).ConfigureAwait(false);
            _log.LogInformation("WORKER_READ device={Device} status={Status} api={Api} drain={Drain} count={Count} ms={Ms} err={Err}",
                WorkerId, r.Status, r.ApiUsed, r.DrainApiUsed, r.Records.Count, r.ElapsedMs, r.Error);
            return r;
        }
        finally
        {
            _readGate.Release();
        }
    }



    /// <summary>
    /// Recycles BOTH sessions, READ first, on operator request.
    /// </summary>
    public async Task RecreateAsync(CancellationToken ct = default)
    {
        _log.LogWarning("WORKER_SESSION_RECREATE device={Device} scope=BOTH reason=operator_forced", WorkerId);
        Health = Health with { State = "Recovering" };
        await _read.RecreateSessionAsync(ct).ConfigureAwait(false);
        _log.LogInformation("READ_SESSION_RECREATED device={Device} generation={G} reason=operator_forced", WorkerId, _read.Generation);
        await _live.RecreateSessionAsync(ct).ConfigureAwait(false);
        _log.LogInformation("LIVE_SESSION_RECREATED device={Device} generation={G} reason=operator_forced", WorkerId, _live.Generation);
        // Derived again after both recreates, reflecting whatever connection state the fresh
        // sessions report.
        Health = Health with { State = DeriveState() };
    }

    /// <summary>
    /// Unsubscribes first so no event handler runs during teardown, then cancels the loop and waits
    /// for it. Only after that are the sessions, the token source and the gate disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _live.AttendanceReceived -= OnRealtime;
        if (!ReferenceEquals(_read, _live))
            _read.AttendanceReceived -= OnReadRealtime;
        await _cts.CancelAsync().ConfigureAwait(false);
        // Waits up to ten seconds; a timeout, cancellation or loop exception is swallowed so
        // disposal always continues to the sessions.
        if (_loop is not null) { try { await _loop.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); } catch { } }
        await _live.DisposeAsync().ConfigureAwait(false);
        await _read.DisposeAsync().ConfigureAwait(false);
        _cts.Dispose();
        _readGate.Dispose();
    }

    /// <summary>
    /// Starts Unknown. A probe or repeated windowed failures settle it as Valid or Invalid, and
    /// nothing in this class moves it back afterwards, so the choice lasts for the worker's
    /// lifetime.
    /// </summary>
    private enum WindowReadState
    {
        Unknown = 0,
        Valid = 1,
        Invalid = 2,
    }
}
