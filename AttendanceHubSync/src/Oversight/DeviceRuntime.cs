using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Oversight;

/// <summary>
/// Holds the two sessions for one device: one for live punches, one for history reads.
/// </summary>
public sealed class DeviceRuntime
{
    public ComSession LiveSession { get; }
    public ComSession ReadSession { get; }

    private DeviceRuntime(ComSession liveSession, ComSession readSession)
    {
        LiveSession = liveSession;
        ReadSession = readSession;
    }

    /// <summary>
    /// Both sessions use the same address, port, machine number and timeout. They differ only in
    /// their id suffix and logger category; both create event sinks, since the live session must
    /// raise punches.
    /// </summary>
    public static DeviceRuntime Create(Phase1DeviceConfig config, ILoggerFactory loggerFactory)
    {
        var timeout = config.Sdk.CommTimeoutSeconds;
        var live = new ComSession(
            config.Device.DeviceId + ":live",
            config.Device.Ip, config.Device.Port, config.Device.MachineNumber, timeout,
            loggerFactory.CreateLogger("ComSession:live"),
            true);
        var read = new ComSession(
            config.Device.DeviceId + ":read",
            config.Device.Ip, config.Device.Port, config.Device.MachineNumber, timeout,
            loggerFactory.CreateLogger("ComSession:read"),
            true);
        return new DeviceRuntime(live, read);
    }
}
