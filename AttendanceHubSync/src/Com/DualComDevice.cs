/*
 * Pairs two ComSession instances on the same device endpoint, suffixed :live and :read, each
 * created with its own sinks. ConnectBothAsync initializes then connects them one after the other
 * and registers events only on Live, while attendance reads go to Read and the attendance event is
 * forwarded from Live. Recreate and dispose act on each session separately.
 */
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Com;

public sealed class DualComDevice : IAsyncDisposable
{
    public string DeviceKey { get; }
    public ComSession Live { get; }
    public ComSession Read { get; }
    private readonly ILogger _log;

    public DualComDevice(string deviceKey, string ip, int port, int machineNumber,
        int commTimeoutSeconds, ILogger? log = null)
    {
        DeviceKey = deviceKey;
        _log = log ?? NullLogger.Instance;
        // Both sessions share ip, port, machine number, timeout and logger; their keys differ only
        // by suffix.
        Live = new ComSession(deviceKey + ":live", ip, port, machineNumber, commTimeoutSeconds, _log, createSinks: true);
        Read = new ComSession(deviceKey + ":read", ip, port, machineNumber, commTimeoutSeconds, _log, createSinks: true);
    }

    /// <summary>
    /// Handlers attach to Live only; anything Read raises is not forwarded through this event.
    /// </summary>
    public event Action<RawAttendanceEvent>? AttendanceReceived
    {
        add => Live.AttendanceReceived += value;
        remove => Live.AttendanceReceived -= value;
    }

    public async Task<DualSessionConnectResult> ConnectBothAsync(CancellationToken ct = default)
    {
        await Live.InitializeAsync(ct).ConfigureAwait(false);
        await Read.InitializeAsync(ct).ConfigureAwait(false);
        // Connect outcomes come back as results, not exceptions, so a failed Read connect does not
        // stop Live's registration.
        var liveConn = await Live.ConnectAsync(ct).ConfigureAwait(false);
        var readConn = await Read.ConnectAsync(ct).ConfigureAwait(false);

        bool regOk = false; string? regErr = null;
        if (liveConn.Success)
        {
            // A registration failure is kept as its message in the returned result instead of
            // being thrown.
            try { await Live.RegEventAsync(1, ct).ConfigureAwait(false); regOk = true; }
            catch (Exception ex) { regErr = ex.Message; }
        }
        _log.LogInformation(
            "DUAL_CONNECT device={Dev} liveOwner={LO} readOwner={RO} liveOk={L} readOk={R} regEvent={G} err={E}",
            DeviceKey, Live.OwnerThreadId, Read.OwnerThreadId, liveConn.Success, readConn.Success, regOk, regErr);

        return new DualSessionConnectResult(
            DeviceKey, Live.OwnerThreadId, Read.OwnerThreadId,
            Live.Info.ApartmentState, Read.Info.ApartmentState,
            Live.Generation, Read.Generation,
            liveConn, readConn, regOk, regErr);
    }

    public Task<AttendanceReadResult> ReadAttendanceAsync(AttendanceReadRequest request, CancellationToken ct = default)
        => Read.ReadAttendanceAsync(request, ct);

    public Task RecreateReadAsync(CancellationToken ct = default) => Read.RecreateSessionAsync(ct);
    public Task RecreateLiveAsync(CancellationToken ct = default) => Live.RecreateSessionAsync(ct);

    /// <summary>
    /// Live is disposed before Read; if Live's dispose throws, Read's dispose is not reached.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Live.DisposeAsync().ConfigureAwait(false);
        await Read.DisposeAsync().ConfigureAwait(false);
    }
}
