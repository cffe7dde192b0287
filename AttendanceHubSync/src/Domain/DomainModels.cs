namespace AttendanceHub.Sync.Domain;

/// <summary>
/// Host-owned device clock label.
///
/// Device times are labels in the device's local wall clock: they are carried
/// with a zero offset and never converted to UTC, so recorded values stay
/// mutually comparable.
/// </summary>
public static class DeviceClock
{
    /// <summary>
    /// Current instant expressed as the device-local label -- the host's
    /// wall-clock fields carried as <see cref="TimeSpan.Zero"/>, never converted
    /// to UTC.
    /// </summary>
    public static DateTimeOffset Now()
    {
        // Sub-second precision is dropped, so labels compare at whole-second granularity. For
        // example, 08:59:59.900 becomes 08:59:59.
        var local = DateTime.Now;
        return new DateTimeOffset(local.Year, local.Month, local.Day,
            local.Hour, local.Minute, local.Second, TimeSpan.Zero);
    }

    /// <summary>
    /// A device-labelled value as a true instant (local fields interpreted as the
    /// device/host's shared local clock). Used only when an absolute instant is
    /// genuinely required, never for labelling.
    /// </summary>
    public static DateTimeOffset ToInstant(DateTimeOffset deviceLocalLabelled)
        => new(DateTime.SpecifyKind(deviceLocalLabelled.UtcDateTime, DateTimeKind.Local));

    /// <summary>An instant rendered back as the device-local label convention.</summary>
    public static DateTimeOffset ToDeviceLabelled(DateTimeOffset instant)
    {
        // This is the inverse of ToInstant: the instant's host-local fields are kept, the offset
        // is forced to zero and fractional seconds are lost.
        var local = instant.LocalDateTime;
        return new DateTimeOffset(local.Year, local.Month, local.Day,
            local.Hour, local.Minute, local.Second, TimeSpan.Zero);
    }

    /// <summary>
    /// Composes a validated device-labelled value from date and time components.
    /// A second of 60 is accepted and clamped to 59. No UTC conversion and no
    /// TZ policy -- the label is whatever the device's own clock says.
    /// </summary>
    public static bool TryComposeDeviceLabelled(int year, int month, int day, int hour, int minute, int second,
        out DateTimeOffset labelled)
    {
        labelled = default;
        // A day up to 31 passes this range check for any month, so impossible dates are caught by
        // the constructor below.
        if (year < 1970 || year > 2200 || month < 1 || month > 12 || day < 1 || day > 31 ||
            hour < 0 || hour > 23 || minute < 0 || minute > 59 || second < 0 || second > 60)
            return false;
        try
        {
            // A leap second of 60 is stored as 59. For example, 23:59:60 becomes 23:59:59.
            labelled = new DateTimeOffset(year, month, day, hour, minute, Math.Min(second, 59), TimeSpan.Zero);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false; // e.g. 02-29 outside a leap year
        }
    }
}

public interface IZkComSession : IAsyncDisposable
{
    int Generation { get; }
    ZkSessionInfo Info { get; }
    bool IsConnected { get; }
    bool PumpAlive { get; }
    long EventsDirectOnOwner { get; }
    long EventsHandedToOwner { get; }
    long EventsDropped { get; }
    event Action<RawAttendanceEvent>? AttendanceReceived;
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default);
    Task<DeviceCapability> ProbeCapabilityAsync(CancellationToken cancellationToken = default);
    Task<FunctionalHealth> GetFunctionalHealthAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// By default a ping only reports the cached IsConnected flag and makes no round trip to the
    /// device.
    /// </summary>
    Task<bool> PingAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(IsConnected);
    Task<AttendanceReadResult> ReadAttendanceAsync(AttendanceReadRequest request, CancellationToken cancellationToken = default);
    Task RecreateSessionAsync(CancellationToken cancellationToken = default);
}
