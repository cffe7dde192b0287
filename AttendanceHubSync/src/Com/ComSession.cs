using System.Diagnostics;
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Com;

/// <summary>
/// One terminal session over one <see cref="DeviceSessionWorker"/>: every SDK call runs on that
/// worker's owner thread, and live punches are raised there too, tagged with the generation of the
/// session that saw them so a recreated session can tell stale events apart.
/// </summary>
public sealed class ComSession : IZkComSession
{
    /// <summary>
    /// Every read drains through this call, whichever load call filled the device buffer, and
    /// results report it as the drain API.
    /// </summary>
    private const string DrainApi = "SSR_GetGeneralLogData";
    private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Reads may walk the whole device log, so they get minutes where single calls get OpTimeout.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromMinutes(5);

    private readonly string _workerId;
    private readonly string _ip;
    private readonly int _port;
    private readonly int _machineNumber;
    private readonly ILogger _log;
    private readonly DeviceSessionWorker _worker;
    private int? _regMask;
    private DateTimeOffset? _connectedAt;
    private DateTimeOffset? _disconnectedAt;
    private long _eventsDirectOnOwner;
    private long _eventsHandedToOwner;
    private long _eventsDropped;

    public ComSession(string workerId, string ip, int port, int machineNumber, int commTimeoutSeconds,
        ILogger log, bool createSinks)
    {
        _workerId = workerId;
        _ip = ip;
        _port = port;
        _machineNumber = machineNumber;
        _log = log;
        _worker = new DeviceSessionWorker(workerId, machineNumber, commTimeoutSeconds, log);
        // Without sinks, AttendanceReceived is never raised; only reads return records. The worker
        // attaches the handler only after a successful connect.
        if (createSinks)
            _worker.RegisterEventSinks(zk => zk.OnAttTransactionEx += OnAttTransactionEx,
                zk => zk.OnAttTransactionEx -= OnAttTransactionEx);
    }

    public event Action<RawAttendanceEvent>? AttendanceReceived;

    public int Generation => _worker.Generation;
    public int OwnerThreadId => _worker.OwnerThreadId;
    public bool IsConnected => _worker.RcwConnected;
    public bool PumpAlive => _worker.PumpAlive;
    public long EventsDirectOnOwner => Interlocked.Read(ref _eventsDirectOnOwner);
    public long EventsHandedToOwner => Interlocked.Read(ref _eventsHandedToOwner);
    public long EventsDropped => Interlocked.Read(ref _eventsDropped);

    public ZkSessionInfo Info => new(Environment.ProcessId, _workerId, _worker.OwnerThreadId, _worker.ApartmentState,
        _worker.Generation, _worker.SdkVersion, _worker.RcwCreatedAt, _connectedAt, _disconnectedAt);

    public Task InitializeAsync(CancellationToken cancellationToken = default) => _worker.StartAsync(cancellationToken);

    public async Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var result = await _worker.ConnectAsync(_ip, _port, cancellationToken).ConfigureAwait(false);
        // A failed connect keeps the previous timestamp.
        if (result.Success) _connectedAt = DateTimeOffset.UtcNow;
        return result;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _worker.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        _disconnectedAt = DateTimeOffset.UtcNow;
    }

    public async Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default)
    {
        await _worker.RegEventAsync(eventMask, cancellationToken).ConfigureAwait(false);
        // The mask is stored only after the worker call returns, because a failed RegEvent throws
        // and the previous mask must remain.
        _regMask = eventMask;
    }

    /// <summary>Re-registers the last mask after the rebuild, so live punches keep flowing.</summary>
    public async Task RecreateSessionAsync(CancellationToken cancellationToken = default)
    {
        // If no RegEventAsync call has succeeded yet, mask 1 is used.
        await _worker.RecreateAsync(_ip, _port, _regMask ?? 1, cancellationToken).ConfigureAwait(false);
        _connectedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>A real round trip to the device, unlike the interface default that only echoes IsConnected.</summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        // This answers without queueing onto the owner thread when not connected.
        if (!IsConnected) return false;
        try
        {
            return await _worker.InvokeAsync("GetDeviceStatus", zk =>
            {
                var value = 0;
                // Only the call's success counts here; the status value is discarded.
                return zk.GetDeviceStatus(_machineNumber, 6, ref value);
            }, OpTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public Task<DeviceCapability> ProbeCapabilityAsync(CancellationToken cancellationToken = default) =>
        _worker.InvokeAsync("ProbeCapability", zk =>
        {
            // Each field is null when its call returns false. The counts below stay 0 on failure,
            // because those results are not checked.
            var serial = zk.GetSerialNumber(_machineNumber, out var sn) ? sn : null;
            var firmwareText = "";
            var firmware = zk.GetFirmwareVersion(_machineNumber, ref firmwareText) ? firmwareText : null;
            int attCount = 0, userCount = 0;
            zk.GetDeviceStatus(_machineNumber, 6, ref attCount);
            zk.GetDeviceStatus(_machineNumber, 2, ref userCount);
            return new DeviceCapability(serial, null, null, firmware, null, _worker.SdkVersion, null, _ip,
                false, attCount, 0, 0, userCount, DrainApi, "OnAttTransactionEx",
                ["GetSerialNumber", "GetFirmwareVersion", "GetDeviceStatus"]);
        }, OpTimeout, cancellationToken);

    public async Task<FunctionalHealth> GetFunctionalHealthAsync(CancellationToken cancellationToken = default)
    {
        DeviceCapability? capability = null;
        string? error = null;
        // A failed probe is recorded, but the log read is still attempted. The ??= below keeps the
        // first error.
        try { capability = await ProbeCapabilityAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested) { error = ex.Message; }

        var sw = Stopwatch.StartNew();
        int? logs = null;
        try
        {
            logs = await _worker.InvokeAsync("ReadGeneralLogData", zk =>
            {
                // Null means the load call returned false. The drain only counts records and keeps
                // none.
                if (!zk.ReadGeneralLogData(_machineNumber)) return (int?)null;
                var count = 0;
                var workCode = 0;
                while (zk.SSR_GetGeneralLogData(_machineNumber, out _, out _, out _, out _, out _, out _, out _,
                           out _, out _, ref workCode))
                    count++;
                return count;
            }, ReadTimeout, cancellationToken).ConfigureAwait(false);
            if (logs is null) error ??= "ReadGeneralLogData returned false";
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested) { error ??= ex.Message; }
        sw.Stop();

        // A failed read reports 0 logs. Its loaded flag stays false, so it is not mistaken for an
        // empty log.
        return new FunctionalHealth(IsConnected, capability is not null, logs is not null, "ReadGeneralLogData",
            logs ?? 0, sw.ElapsedMilliseconds, error, capability);
    }

    public async Task<AttendanceReadResult> ReadAttendanceAsync(AttendanceReadRequest request,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // This returns Disconnected without a round trip through the owner thread.
        if (!IsConnected)
            return new AttendanceReadResult(AttendanceReadStatus.Disconnected, "", DrainApi, [], 0, null,
                "session not connected");
        try
        {
            return await _worker.InvokeAsync("ReadAttendance", zk => ReadOnOwner(zk, request, sw),
                ReadTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            // The read may still be running on the owner thread after this timeout, and later
            // queued work waits behind it.
            return new AttendanceReadResult(AttendanceReadStatus.Timeout, "", DrainApi, [], sw.ElapsedMilliseconds,
                null, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new AttendanceReadResult(AttendanceReadStatus.ComException, "", DrainApi, [], sw.ElapsedMilliseconds,
                (ex as ZkSdkException)?.LastError, ex.Message);
        }
    }

    public ValueTask DisposeAsync() => _worker.DisposeAsync();

    /// <summary>
    /// Loads the device buffer with the call the request asks for, falls back to the full log when
    /// allowed, then drains it and keeps the newest records inside [Start, End].
    /// </summary>
    private AttendanceReadResult ReadOnOwner(zkemkeeper.CZKEMClass zk, AttendanceReadRequest request, Stopwatch sw)
    {
        string api;
        bool loaded;
        // Auto mode tries the time window only when TryTimeWindow is set. Otherwise it falls to
        // the full log below.
        if (request.Mode == AttendanceReadMode.TimeWindow || (request.Mode == AttendanceReadMode.Auto && request.TryTimeWindow))
        {
            api = "ReadTimeGLogData";
            loaded = zk.ReadTimeGLogData(_machineNumber, DeviceLabel(request.Start), DeviceLabel(request.End));
        }
        else if (request.Mode == AttendanceReadMode.NewOnly)
        {
            api = "ReadNewGLogData";
            loaded = zk.ReadNewGLogData(_machineNumber);
        }
        else
        {
            api = "ReadGeneralLogData";
            loaded = zk.ReadGeneralLogData(_machineNumber);
        }
        // This is taken before any fallback, so it is true only when the windowed load itself
        // succeeded.
        var windowedLoad = loaded && api == "ReadTimeGLogData";
        // Fallback happens only when a narrower load failed and the request allows it. NewOnly can
        // fall back too.
        if (!loaded && api != "ReadGeneralLogData" && request.AllowFallback)
        {
            _log.LogWarning("READ_FALLBACK worker={Worker} from={From} to=ReadGeneralLogData", _workerId, api);
            api = "ReadGeneralLogData";
            loaded = zk.ReadGeneralLogData(_machineNumber);
        }
        var lastError = 0;
        if (!loaded)
        {
            // If GetLastError fails, the reported error stays 0.
            zk.GetLastError(ref lastError);
            return new AttendanceReadResult(AttendanceReadStatus.ReadFailure, api, DrainApi, [], sw.ElapsedMilliseconds,
                lastError, api + " returned false");
        }

        var records = new List<(DateTimeOffset At, RawAttendanceEvent Event)>();
        var workCode = 0;
        while (zk.SSR_GetGeneralLogData(_machineNumber, out var pin, out var verify, out var inOut,
                   out var year, out var month, out var day, out var hour, out var minute, out var second, ref workCode))
        {
            // Records whose fields cannot form a device time are skipped without a count.
            if (!DeviceClock.TryComposeDeviceLabelled(year, month, day, hour, minute, second, out var labelled)) continue;
            var at = DeviceClock.ToInstant(labelled);
            // The inclusive window is applied whichever load succeeded, so a fallback to the full
            // log still returns only [Start, End].
            if (at < request.Start || at > request.End) continue;
            records.Add((at, new RawAttendanceEvent(Generation, pin, false, inOut, verify, year, month, day, hour, minute,
                second, workCode, DrainApi, DateTimeOffset.UtcNow)));
        }
        // This keeps the newest MaxRecords by time. For example, 1,200 records with MaxRecords
        // 1,000 drop the 200 oldest. A MaxRecords of 0 or less empties the list. Under the limit,
        // device order is kept unsorted.
        if (records.Count > request.MaxRecords)
            records = records.OrderBy(r => r.At).Skip(records.Count - Math.Max(0, request.MaxRecords)).ToList();
        zk.GetLastError(ref lastError);
        // TrueEmpty means the load succeeded but nothing fell inside the window.
        return new AttendanceReadResult(records.Count > 0 ? AttendanceReadStatus.Success : AttendanceReadStatus.TrueEmpty,
            api, DrainApi, records.Select(r => r.Event).ToList(), sw.ElapsedMilliseconds, lastError, "", windowedLoad);
    }

    /// <summary>
    /// Invariant culture keeps the label format independent of the thread's culture.
    /// </summary>
    private static string DeviceLabel(DateTimeOffset instant) =>
        DeviceClock.ToDeviceLabelled(instant).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs wherever the SDK raises the event; the punch is raised to subscribers on the owner thread,
    /// handed there when it arrived elsewhere.
    /// </summary>
    private void OnAttTransactionEx(string enrollNumber, int isInvalid, int attState, int verifyMethod,
        int year, int month, int day, int hour, int minute, int second, int workCode)
    {
        // The generation is read when the event fires, so a punch seen before a recreate carries
        // the old value.
        var evt = new RawAttendanceEvent(Generation, enrollNumber, isInvalid != 0, attState, verifyMethod,
            year, month, day, hour, minute, second, workCode, "OnAttTransactionEx", DateTimeOffset.UtcNow);
        if (Environment.CurrentManagedThreadId == _worker.OwnerThreadId)
        {
            Interlocked.Increment(ref _eventsDirectOnOwner);
            AttendanceReceived?.Invoke(evt);
        }
        else if (_worker.TryPost(() => AttendanceReceived?.Invoke(evt), "OnAttTransactionEx"))
        {
            Interlocked.Increment(ref _eventsHandedToOwner);
        }
        else
        {
            // This happens when no owner exists or the owner is stopping, for example
            // mid-recreate.
            Interlocked.Increment(ref _eventsDropped);
            _log.LogWarning("EVENT_DROPPED worker={Worker} pin={Pin} generation={Gen} reason=owner_unavailable",
                _workerId, enrollNumber, evt.Generation);
        }
    }
}
