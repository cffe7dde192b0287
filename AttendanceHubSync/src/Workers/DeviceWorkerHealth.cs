/*
 * Immutable snapshot of a device worker's health. Positional members give the overall state, the
 * error text and the totals. Init-only properties describe two separate connections, a live one
 * and a read one, and each has its own generation, owner thread and pump status. Instances are
 * filled through object initializers or with-expressions, and record value equality compares every
 * member.
 */
namespace AttendanceHub.Sync.Workers;

public sealed record DeviceWorkerHealth(
    string State,
    bool Connected,
    bool DeviceInfoOk,
    bool FunctionalReadOk,
    Domain.DeviceCapability Capability,
    string LastError,
    long RealtimeReceived,
    long ReadsCompleted)
{
    public bool LiveConnected { get; init; }
    public int LiveGeneration { get; init; }
    public int? LiveOwnerThreadId { get; init; }
    public bool LivePumpAlive { get; init; }
    /// <summary>
    /// Nullable timestamps, here and below, stay null until a snapshot sets them.
    /// </summary>
    public DateTimeOffset? LastLiveEventAt { get; init; }
    public long EventsDirectOnOwner { get; init; }
    public long EventsHandedToOwner { get; init; }
    public long EventsDropped { get; init; }

    public bool ReadConnected { get; init; }
    public int ReadGeneration { get; init; }
    public int? ReadOwnerThreadId { get; init; }
    public bool ReadPumpAlive { get; init; }
    public DateTimeOffset? LastReadSuccessAt { get; init; }
    public int LastReadRecordCount { get; init; }
    public long LastReadDurationMs { get; init; }
    /// <summary>
    /// LastReadApi and LastReadFailureError stay null if left unset, while WindowedReads starts as
    /// "Unknown".
    /// </summary>
    public string LastReadApi { get; init; }
    public DateTimeOffset? LastReadFailureAt { get; init; }
    public string LastReadFailureError { get; init; }
    public int ConsecutiveReadFailures { get; init; }
    public long ReadSessionEvents { get; init; }
    public DateTimeOffset? LastReadSessionEventAt { get; init; }
    public int LivePingFailures { get; init; }
    public int ReadPingFailures { get; init; }
    public string WindowedReads { get; init; } = "Unknown";
    public DateTimeOffset? LastFullReadAt { get; init; }
    public int LiveStaleOccurrences { get; init; }
}
