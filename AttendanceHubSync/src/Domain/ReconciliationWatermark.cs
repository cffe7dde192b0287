namespace AttendanceHub.Sync.Domain;

public sealed record ReconciliationWatermark(
    string DeviceId,
    DateTimeOffset? LastPersistedPunchTime,
    TimeSpan Overlap,
    TimeSpan ClockSkewTolerance,
    DateTimeOffset? UpdatedAt,
    int? LastSessionGeneration)
{
    /// <summary>
    /// Re-reading Overlap before the last persisted punch catches late records; with nothing
    /// persisted the window starts at MinValue, a full read.
    /// </summary>
    public DateTimeOffset ComputeWindowStart() =>
        LastPersistedPunchTime is { } lastPersisted
            ? lastPersisted - Overlap
            : DateTimeOffset.MinValue;

    public DateTimeOffset ComputeWindowEnd(DateTimeOffset hostNow, DateTimeOffset? deviceNow = null)
    {
        var effectiveDeviceNow = deviceNow ?? hostNow;
        var hostUpper = hostNow + ClockSkewTolerance;
        var deviceUpper = effectiveDeviceNow + ClockSkewTolerance;
        // Taking the earlier of host and device time plus tolerance keeps the window from reaching
        // past either clock; with no device time, both bounds are equal.
        return deviceUpper < hostUpper ? deviceUpper : hostUpper;
    }

    public static DateTimeOffset? ComputeAdvanceCandidate(
        IEnumerable<NormalizedPunch> persistedRows,
        DateTimeOffset? currentWatermark,
        DateTimeOffset? acceptableHorizon = null)
    {
        DateTimeOffset? maxPersisted = null;

        foreach (var punch in persistedRows)
        {
            var hostReceived = punch.TimeStatus == PunchTimeStatus.Acceptable;
            var acceptableFutureHold = acceptableHorizon is { } horizon
                && punch.TimeStatus == PunchTimeStatus.FutureHold
                && punch.PunchTime <= horizon;
            // Only acceptable punches, or future-held punches at or before the horizon, can
            // move the watermark; with no horizon, future holds never count.
            if (!hostReceived && !acceptableFutureHold) continue;
            if (maxPersisted is null || punch.PunchTime > maxPersisted)
                maxPersisted = punch.PunchTime;
        }

        // Candidate MUST NOT move the watermark to an older time or beyond what was actually persisted.
        if (maxPersisted is null) return currentWatermark; // no persisted rows — must not advance
        if (currentWatermark is null || maxPersisted > currentWatermark) return maxPersisted;
        return currentWatermark;
    }
}
