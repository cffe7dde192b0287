/*
 * Wraps one CZKEMClass COM object (an RCW) so that every call into it happens inside a delegate
 * passed to a dedicated ComOwnerThread's InvokeAsync. StartAsync creates the owner and then builds
 * the RCW on it. ConnectAsync, RegEventAsync and DisconnectAsync all go through the generic
 * InvokeAsync, which logs timing, the executing thread id and the SDK's last error. RecreateAsync
 * tears down the old RCW and owner, starts a new owner, rebuilds, connects and re-registers, and
 * advances the generation once a new owner exists. DisposeAsync runs the same teardown once and
 * then stops the owner; _rcw, _rcwConnected and the sink callbacks are state shared by all these
 * delegates.
 */
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.InteropServices;

namespace AttendanceHub.Sync.Com;

public sealed class DeviceSessionWorker : IAsyncDisposable
{
    private readonly string _deviceId;
    private readonly int _machineNumber;
    private readonly int _commTimeoutSeconds;
    private readonly ILogger _log;
    /// <summary>
    /// Guards the _disposed check-and-set in DisposeAsync and the _owner assignment in CreateOwner;
    /// other reads of _owner take no lock.
    /// </summary>
    private readonly object _lifecycleGate = new();

    /// <summary>
    /// Null before StartAsync, between stopping the old owner and creating the new one in
    /// RecreateAsync, and after DisposeAsync; InvokeAsync and TryPost treat null as not started.
    /// </summary>
    private ComOwnerThread? _owner;
    private zkemkeeper.CZKEMClass? _rcw;
    /// <summary>
    /// Mirrors the last Connect_Net result; Disconnect is only called on the RCW while this is
    /// true, and every teardown path resets it to false.
    /// </summary>
    private bool _rcwConnected;
    /// <summary>
    /// Starts at 1 and grows by one for each RecreateAsync that got as far as creating a new owner,
    /// whether or not the reconnect then succeeded; it appears in every log line and ZkSdkException
    /// so entries can be tied to one owner lifetime.
    /// </summary>
    private int _generation = 1;
    private int _ownerThreadStarts;
    /// <summary>
    /// Set to 1 by the first StartAsync through Interlocked.Exchange, so a second StartAsync throws
    /// even if the first failed afterwards; RecreateAsync does not look at this gate.
    /// </summary>
    private int _startGate;
    /// <summary>
    /// Managed thread id of the last ReleaseRcwOnOwner call that did not throw.
    /// </summary>
    private int _lastRcwReleaseThreadId;
    private bool _disposed;
    private DateTimeOffset? _rcwCreatedAt;
    private string _sdkVersion = "";
    /// <summary>
    /// Optional callbacks from RegisterEventSinks: attach runs only after a Connect_Net that
    /// returned true, detach runs before each disconnect or release, both with the current RCW.
    /// </summary>
    private Action<zkemkeeper.CZKEMClass>? _attachSinks;
    private Action<zkemkeeper.CZKEMClass>? _detachSinks;

    public string DeviceId => _deviceId;
    public int MachineNumber => _machineNumber;
    public int Generation => _generation;
    /// <summary>
    /// These read _owner without a lock, so during a recreate they report the stopped defaults (0,
    /// "Stopped", false).
    /// </summary>
    public int OwnerThreadId => _owner?.OwnerManagedThreadId ?? 0;
    public string ApartmentState => _owner?.ApartmentState ?? "Stopped";
    public bool IsRunning => _owner?.IsRunning ?? false;
    public bool PumpAlive => _owner?.PumpAlive ?? false;
    public long LastPumpTickMs => _owner?.LastPumpTickMs ?? 0;
    public string? CurrentOperation => _owner?.CurrentOperation;
    public long CurrentOperationDurationMs => _owner?.CurrentOperationDurationMs ?? 0;
    public long CrossThreadAccessViolations => _owner?.CrossThreadAccessViolations ?? 0;
    public int OwnerThreadStarts => _ownerThreadStarts;
    public string SdkVersion => _sdkVersion;
    public DateTimeOffset? RcwCreatedAt => _rcwCreatedAt;
    public int LastRcwReleaseThreadId => _lastRcwReleaseThreadId;
    public bool RcwConnected => _rcwConnected;

    public DeviceSessionWorker(string deviceId, int machineNumber, int commTimeoutSeconds,
        ILogger? log = null)
    {
        _deviceId = deviceId;
        _machineNumber = machineNumber;
        _commTimeoutSeconds = commTimeoutSeconds;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>
    /// Replaces both callbacks; registering after a connect means attach is not run for the current
    /// connection, only at the next successful Connect_Net.
    /// </summary>
    public void RegisterEventSinks(Action<zkemkeeper.CZKEMClass> attach, Action<zkemkeeper.CZKEMClass> detach)
    {
        _attachSinks = attach;
        _detachSinks = detach;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Interlocked.Exchange(ref _startGate, 1) == 1)
            throw new InvalidOperationException(
                $"DeviceSessionWorker '{_deviceId}' already started (ownerTid={OwnerThreadId}).");
        // CreateOwner publishes _owner before the RCW exists, so an InvokeAsync arriving in
        // between fails with "CZKEMClass not created" rather than "not started".
        var owner = CreateOwner();
        await CreateRcwAsync(owner, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Generic entry for RCW calls: reads _owner once so a concurrent recreate cannot swap it
    /// mid-call, runs body inside owner.InvokeAsync with the caller's timeout and token, then reads
    /// GetLastError in the same delegate. Success and failure are each logged with start/end UTC
    /// and elapsed milliseconds; exceptions are logged and rethrown unchanged.
    /// </summary>
    public async Task<T> InvokeAsync<T>(string api, Func<zkemkeeper.CZKEMClass, T> body,
        TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var owner = _owner;
        if (owner is null)
            throw new ZkSdkException(api, "DeviceSessionWorker not started", null, 0,
                _generation, 0, Environment.CurrentManagedThreadId);
        var startUtc = DateTimeOffset.UtcNow;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var (v, execTid, nativeErr) = await owner.InvokeAsync(() =>
            {
                owner.AssertOwnerThread(api);
                // _rcw is read inside the delegate rather than captured earlier, so the call uses
                // whatever RCW exists when it executes; after a teardown or release this is null
                // and the call throws ZkSdkException.
                var rcw = _rcw;
                if (rcw is null)
                    throw new ZkSdkException(api, "CZKEMClass not created", null, 0,
                        _generation, owner.OwnerManagedThreadId, Environment.CurrentManagedThreadId);
                var value = body(rcw);
                var execTid = Environment.CurrentManagedThreadId;
                // Queried after every body, including successful ones, so the success log always
                // carries a last error; null means GetLastError itself threw.
                var err = TryNativeErrorCore(rcw);
                return (value, execTid, err);
            }, api, timeout, cancellationToken).ConfigureAwait(false);
            sw.Stop();
            _log.LogInformation(
                "COM_OP device={Device} api={Api} generation={Gen} ownerTid={OwnerTid} " +
                "apartment={Apt} execTid={ExecTid} startUtc={Start} endUtc={End} durationMs={Ms} " +
                "ok=true nativeLastError={Err}",
                _deviceId, api, _generation, owner.OwnerManagedThreadId,
                owner.ApartmentState, execTid, startUtc.ToString("o"),
                DateTimeOffset.UtcNow.ToString("o"), sw.ElapsedMilliseconds, nativeErr);
            return v;
        }
        catch (Exception ex)
        {
            sw.Stop();
            _log.LogError(ex,
                "COM_OP_FAILED device={Device} api={Api} generation={Gen} ownerTid={OwnerTid} " +
                "apartment={Apt} startUtc={Start} endUtc={End} durationMs={Ms} ok=false",
                _deviceId, api, _generation, owner.OwnerManagedThreadId,
                owner.ApartmentState, startUtc.ToString("o"),
                DateTimeOffset.UtcNow.ToString("o"), sw.ElapsedMilliseconds);
            // The failure log has no nativeLastError because the delegate never returned its
            // tuple.
            throw;
        }
    }

    /// <summary>
    /// Returns a ConnectResult instead of throwing for a false Connect_Net or a COM exception; only
    /// ZkSdkException escapes from inside the delegate, besides failures raised by InvokeAsync
    /// itself.
    /// </summary>
    public async Task<ConnectResult> ConnectAsync(string ip, int port,
        CancellationToken cancellationToken = default)
    {
        return await InvokeAsync("Connect_Net", zk =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var raw = zk.Connect_Net(ip, port);
                sw.Stop();
                var err = TryNativeErrorCore(zk);
                // Sinks are attached only when Connect_Net returned true, and _rcwConnected
                // follows that result so later disconnects are only attempted on an open
                // connection.
                _rcwConnected = raw;
                if (raw && _attachSinks is not null) _attachSinks(zk);
                _log.LogInformation(
                    "COM_CONNECT_OWNER_THREAD=ONLY_OWNER device={Device} api=Connect_Net ok={Ok} " +
                    "lastError={Err} elapsedMs={Ms} ownerThread={Tid} generation={Gen}",
                    _deviceId, raw, err, sw.ElapsedMilliseconds, OwnerThreadId, _generation);
                return new ConnectResult(raw, "Connect_Net", raw, err, sw.ElapsedMilliseconds,
                    raw ? null : "Connect_Net returned false");
            }
            catch (ZkSdkException) { throw; }
            catch (Exception ex)
            {
                sw.Stop();
                _rcwConnected = false;
                _log.LogError(ex, "Connect_Net COM_EXCEPTION elapsedMs={Ms} ownerThread={Tid} generation={Gen}",
                    sw.ElapsedMilliseconds, OwnerThreadId, _generation);
                // No native error is queried on this path; the exception text becomes the result's
                // message.
                return new ConnectResult(false, "Connect_Net", false, null,
                    sw.ElapsedMilliseconds, ex.ToString());
            }
        }, DefaultOpTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Detaches sinks first, then disconnects only when connected; both failures are logged and
    /// swallowed, so this fails only when InvokeAsync does. The RCW is kept, so ConnectAsync can
    /// reuse it afterwards.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await InvokeAsync("Disconnect", zk =>
        {
            try { _detachSinks?.Invoke(zk); }
            catch (Exception ex) { _log.LogWarning(ex, "COM_DETACH_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} phase=disconnect", _deviceId, _generation, OwnerThreadId); }
            if (_rcwConnected) { try { zk.Disconnect(); } catch (Exception ex) { _log.LogWarning(ex, "COM_DISCONNECT_FAILED device={Device} generation={Gen} ownerTid={OwnerTid}", _deviceId, _generation, OwnerThreadId); } }
            _rcwConnected = false;
            _log.LogInformation("COM_DISCONNECT_OWNER_THREAD=ONLY_OWNER device={Device} ownerThread={Tid} generation={Gen} at={Ts}", _deviceId, OwnerThreadId, _generation, DateTimeOffset.UtcNow.ToString("o"));
            return true;
        }, DefaultOpTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike ConnectAsync, a false RegEvent becomes a ZkSdkException carrying the native error,
    /// which InvokeAsync then logs and rethrows.
    /// </summary>
    public async Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default)
    {
        await InvokeAsync("RegEvent", zk =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var raw = zk.RegEvent(_machineNumber, eventMask);
            sw.Stop();
            var err = TryNativeErrorCore(zk);
            _log.LogInformation(
                "COM_EVENT_REG_OWNER_THREAD=ONLY_OWNER api=RegEvent mask={Mask} ok={Ok} " +
                "lastError={Err} elapsedMs={Ms} ownerThread={Tid} generation={Gen}",
                eventMask, raw, err, sw.ElapsedMilliseconds, OwnerThreadId, _generation);
            if (!raw) throw new ZkSdkException("RegEvent", "RegEvent failed", err,
                sw.ElapsedMilliseconds, _generation, OwnerThreadId, Environment.CurrentManagedThreadId);
            return true;
        }, DefaultOpTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when no owner exists, such as mid-recreate or after dispose; otherwise the
    /// owner's result decides. The action is not given the RCW.
    /// </summary>
    public bool TryPost(Action action, string context)
    {
        return _owner?.TryPost(action, context) ?? false;
    }

    /// <summary>
    /// Order matters: teardown runs on the old owner before that owner is disposed, a teardown
    /// failure is logged and the owner is stopped anyway, then a new owner, RCW, connection and
    /// event registration are built in that order. Any failure after the new owner exists
    /// propagates to the caller.
    /// </summary>
    public async Task RecreateAsync(string ip, int port, int regMask,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Captured so the stop log reports the torn-down generation.
        var oldGeneration = _generation;
        _log.LogWarning(
            "SESSION_OWNER_RECREATE_BEGIN device={Device} oldGeneration={Gen} oldOwnerTid={Tid}",
            _deviceId, oldGeneration, OwnerThreadId);

        // swapped means a new owner exists, bumped means the success path already incremented; the
        // finally uses both so each new owner gets exactly one new generation. Example: at
        // generation 3, a failed connect leaves bumped false and finally sets 4; a full success
        // sets 4 on the main path and finally skips.
        var swapped = false;
        var bumped = false;
        try
        {
            var oldOwner = _owner;
            if (oldOwner is not null)
            {
                try
                {
                    await oldOwner.InvokeAsync(() =>
                    {
                        oldOwner.AssertOwnerThread("SessionTeardown");
                        if (_rcw is not null)
                        {
                            try { _detachSinks?.Invoke(_rcw); }
                            catch (Exception ex) { _log.LogWarning(ex, "COM_DETACH_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} phase=recreate_teardown", _deviceId, _generation, oldOwner.OwnerManagedThreadId); }
                            if (_rcwConnected)
                                try { _rcw.Disconnect(); } catch (Exception ex) { _log.LogWarning(ex, "COM_DISCONNECT_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} phase=recreate_teardown", _deviceId, _generation, oldOwner.OwnerManagedThreadId); }
                            // ReleaseRcwOnOwner also clears _rcw and _rcwCreatedAt; the assignment
                            // below covers an RCW that was already null.
                            ReleaseRcwOnOwner(_rcw, "recreate_teardown");
                        }
                        _rcw = null;
                        _rcwConnected = false;
                        _log.LogInformation(
                            "SESSION_TEARDOWN device={Device} ownerThread={Tid} generation={Gen} at={Ts}",
                            _deviceId, oldOwner.OwnerManagedThreadId, _generation,
                            DateTimeOffset.UtcNow.ToString("o"));
                        return true;
                    }, "SessionTeardown", DefaultOpTimeout, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex,
                        "SESSION_TEARDOWN_OP_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} - continuing to stop owner",
                        _deviceId, _generation, oldOwner.OwnerManagedThreadId);
                }

                // Owner stop failures are logged, not thrown, so a new owner is still created.
                try { await oldOwner.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { _log.LogError(ex, "COM_OWNER_STOP_FAILED device={Device} ownerTid={OldTid}", _deviceId, oldOwner.OwnerManagedThreadId); }
                // From here until CreateOwner, InvokeAsync and TryPost see no owner.
                _owner = null;
                _log.LogInformation(
                    "SESSION_OWNER_STOPPED device={Device} oldOwnerTid={Tid} oldGeneration={Gen}",
                    _deviceId, oldOwner.OwnerManagedThreadId, oldGeneration);
            }

            // swapped is set only after CreateOwner returns, so if starting the owner throws the
            // generation stays unchanged.
            var newOwner = CreateOwner();
            swapped = true;
            await CreateRcwAsync(newOwner, cancellationToken).ConfigureAwait(false);
            // These calls still log the old generation number; it is incremented only after
            // RegEvent succeeds.
            var conn = await ConnectAsync(ip, port, cancellationToken).ConfigureAwait(false);
            if (!conn.Success)
                throw new ZkSdkException("Connect_Net", "Session recreate failed to connect", conn.LastError,
                    conn.ElapsedMs, _generation, OwnerThreadId, Environment.CurrentManagedThreadId);
            await RegEventAsync(regMask, cancellationToken).ConfigureAwait(false);
            _generation++;
            bumped = true;
            _log.LogInformation(
                "SESSION_OWNER_RECREATE_OK device={Device} newGeneration={Gen} newOwnerTid={Tid} apartment={Apt}",
                _deviceId, _generation, OwnerThreadId, ApartmentState);
        }
        finally
        {
            if (swapped && !bumped)
            {
                _generation++;
                _log.LogWarning(
                    "SESSION_OWNER_RECREATE_GEN_INCREMENTED device={Device} newGeneration={Gen} newOwnerTid={Tid} reason=owner_swapped_after_failure",
                    _deviceId, _generation, OwnerThreadId);
            }
        }
    }

    /// <summary>
    /// Only the first caller passes the locked check; later calls return at once. The release step
    /// uses DefaultOpTimeout and no cancellation token, and its failures are logged before the
    /// owner is stopped anyway.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_lifecycleGate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        var owner = _owner;
        // Never started: nothing to release, but _disposed stays true.
        if (owner is null) return;
        try
        {
            await owner.InvokeAsync(() =>
            {
                owner.AssertOwnerThread("COM_RELEASE");
                if (_rcw is not null)
                {
                    try { _detachSinks?.Invoke(_rcw); }
                    catch (Exception ex) { _log.LogWarning(ex, "COM_DETACH_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} phase=dispose", _deviceId, _generation, owner.OwnerManagedThreadId); }
                    if (_rcwConnected)
                        try { _rcw.Disconnect(); } catch (Exception ex) { _log.LogWarning(ex, "COM_DISCONNECT_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} phase=dispose", _deviceId, _generation, owner.OwnerManagedThreadId); }
                    ReleaseRcwOnOwner(_rcw, "dispose");
                }
                _rcwConnected = false;
                _log.LogInformation("COM_RELEASE_OWNER_THREAD=ONLY_OWNER device={Device} ownerThread={Tid} generation={Gen}",
                    _deviceId, owner.OwnerManagedThreadId, _generation);
                return true;
            }, "COM_RELEASE", DefaultOpTimeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "COM_RELEASE_OP_FAILED device={Device} generation={Gen} ownerTid={OwnerTid}", _deviceId, _generation, owner.OwnerManagedThreadId);
        }
        try { await owner.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { _log.LogError(ex, "COM_OWNER_STOP_FAILED device={Device} ownerTid={OwnerTid}", _deviceId, owner.OwnerManagedThreadId); }
        _owner = null;
        _log.LogInformation("COM_WORKER_DISPOSED device={Device} generation={Gen}", _deviceId, _generation);
    }

    /// <summary>
    /// Start runs before _owner is assigned, so _owner never refers to an unstarted owner and a
    /// throwing Start leaves it unchanged; the start counter includes owners from recreates.
    /// </summary>
    private ComOwnerThread CreateOwner()
    {
        var owner = new ComOwnerThread(_deviceId, _log);
        owner.Start();
        lock (_lifecycleGate) { _owner = owner; }
        Interlocked.Increment(ref _ownerThreadStarts);
        _log.LogInformation(
            "DEVICE_SESSION_WORKER_OWNER_START device={Device} generation={Gen} starts={Starts} ownerTid={Tid} apartment={Apt}",
            _deviceId, _generation, _ownerThreadStarts, owner.OwnerManagedThreadId, owner.ApartmentState);
        return owner;
    }

    /// <summary>
    /// Builds the RCW on the owner, records creation time and SDK version, then applies the
    /// communication timeout; a false SetCommuTimeOut is only logged. Any previous _rcw value is
    /// overwritten without a release.
    /// </summary>
    private Task CreateRcwAsync(ComOwnerThread owner, CancellationToken cancellationToken)
    {
        return owner.InvokeAsync(() =>
        {
            owner.AssertOwnerThread("COM_CREATE");
            _rcw = new zkemkeeper.CZKEMClass();
            _rcwCreatedAt = DateTimeOffset.UtcNow;
            _sdkVersion = SafeGetSdkVersionCore(_rcw);
            _log.LogInformation(
                "COM_CREATE_OWNER_THREAD=ONLY_OWNER device={Device} pid={Pid} worker={Worker} " +
                "ownerThread={Tid} apartment={Apt} generation={Gen} sdk={Sdk} createdAt={Ts}",
                _deviceId, Environment.ProcessId, _deviceId,
                owner.OwnerManagedThreadId, owner.ApartmentState,
                _generation, _sdkVersion, _rcwCreatedAt);

            var okTimeout = _rcw.SetCommuTimeOut(_commTimeoutSeconds);
            var err = TryNativeErrorCore(_rcw);
            _log.LogInformation("SetCommuTimeOut seconds={S} ok={Ok} lastError={Err}",
                _commTimeoutSeconds, okTimeout, err);
            return true;
        }, "COM_CREATE", DefaultOpTimeout, cancellationToken);
    }

    /// <summary>
    /// FinalReleaseComObject drops the runtime's references to the COM object; non-COM values are
    /// skipped. Both fields are cleared even when the release threw, so a failed release is not
    /// attempted again.
    /// </summary>
    private void ReleaseRcwOnOwner(zkemkeeper.CZKEMClass zk, string phase)
    {
        try
        {
            if (Marshal.IsComObject(zk)) Marshal.FinalReleaseComObject(zk);
            _lastRcwReleaseThreadId = Environment.CurrentManagedThreadId;
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "COM_RELEASE_FAILED device={Device} generation={Gen} ownerTid={OwnerTid} execTid={ExecTid} phase={Phase}",
                _deviceId, _generation, OwnerThreadId, Environment.CurrentManagedThreadId, phase);
        }
        _rcw = null;
        _rcwCreatedAt = null;
    }

    /// <summary>
    /// Returns an empty string both when the SDK reports failure and when the call throws.
    /// </summary>
    private string SafeGetSdkVersionCore(zkemkeeper.CZKEMClass zk)
    {
        try
        {
            var v = "";
            return zk.GetSDKVersion(ref v) ? v : "";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "COM_SDK_VERSION_QUERY_FAILED device={Device} generation={Gen} ownerTid={OwnerTid}",
                _deviceId, _generation, OwnerThreadId);
            return "";
        }
    }

    /// <summary>
    /// The bool result of GetLastError is not checked; e starts at 0 and is returned as the call
    /// left it.
    /// </summary>
    private int? TryNativeErrorCore(zkemkeeper.CZKEMClass zk)
    {
        try { var e = 0; zk.GetLastError(ref e); return e; }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "COM_NATIVE_ERROR_QUERY_FAILED device={Device} generation={Gen} ownerTid={OwnerTid}",
                _deviceId, _generation, OwnerThreadId);
            return null;
        }
    }

    /// <summary>
    /// Used for every internal owner call, including create, teardown and release; only InvokeAsync
    /// callers pick their own timeout.
    /// </summary>
    private static readonly TimeSpan DefaultOpTimeout = TimeSpan.FromSeconds(30);
}
