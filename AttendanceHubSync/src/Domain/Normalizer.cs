/*
 * Turns a raw device attendance event into a normalized punch whose identity and time status
 * decide how it is handled. FromRaw builds the punch time from the device's clock fields, derives
 * the identity, classifies the time, then records the punch as a single first sighting. The raw
 * date and time fields are kept next to the composed time, so the device's own values stay
 * visible.
 */
namespace AttendanceHub.Sync.Domain;

public readonly record struct PunchIdentity(string DeviceId, string PersonnelCode, DateTimeOffset PunchTime)
{
    /// <summary>
    /// The key uses the UTC instant to whole seconds, so the same moment written with different
    /// offsets yields one key, e.g. "D1|42|" followed by the UTC time.
    /// </summary>
    public string Key => $"{DeviceId}|{PersonnelCode}|{PunchTime.UtcDateTime:yyyy-MM-dd HH:mm:ss}";
}

public sealed record NormalizedPunch(
    PunchIdentity Identity,
    PunchSource Source,
    int AttendanceState,
    int VerifyMethod,
    int WorkCode,
    bool IsInvalid,
    int SessionGeneration,
    string SourceApi,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    int OccurrenceCount,
    PunchTimeStatus TimeStatus,
    int? DeviceYear,
    int? DeviceMonth,
    int? DeviceDay,
    int? DeviceHour,
    int? DeviceMinute,
    int? DeviceSecond)
{
    public string DeviceId => Identity.DeviceId;
    public string PersonnelCode => Identity.PersonnelCode;
    public DateTimeOffset PunchTime => Identity.PunchTime;

    public static PunchIdentity MakeIdentity(string deviceId, string personnelCode, DateTimeOffset punchTime)
        => new(deviceId, personnelCode, punchTime);

    /// <summary>
    /// Device clock fields are taken as UTC with zero offset; an out-of-range part such as month 13
    /// makes the DateTimeOffset constructor throw rather than return a value.
    /// </summary>
    public static DateTimeOffset ComposePunchTime(int year, int month, int day, int hour, int minute, int second)
        => new(year, month, day, hour, minute, second, TimeSpan.Zero);

    public static PunchTimeStatus ClassifyTime(
        DateTimeOffset punchTime,
        DateTimeOffset hostNow,
        TimeSpan futureTolerance,
        TimeSpan? ingestRetention = null)
    {
        // With no retention passed, the shared RetentionPolicy value applies.
        var retention = ingestRetention ?? RetentionPolicy.PunchRetention;
        // The checks run in order, so a bad year is reported as Invalid even if it is also far in
        // the future or past.
        if (punchTime == default) return PunchTimeStatus.Invalid;
        if (punchTime.Year < 2000 || punchTime.Year > 2100) return PunchTimeStatus.Invalid;
        // With a 5-minute tolerance, a punch 10 minutes ahead of host time is held, while one 3
        // minutes ahead is accepted.
        if (punchTime > hostNow.Add(futureTolerance)) return PunchTimeStatus.FutureHold;
        if (punchTime < hostNow - retention) return PunchTimeStatus.Expired;
        return PunchTimeStatus.Acceptable;
    }
}

public static class PunchNormalizer
{
    public static NormalizedPunch FromRaw(
        RawAttendanceEvent raw,
        string deviceId,
        PunchSource source,
        DateTimeOffset hostNow,
        TimeSpan futureTolerance,
        TimeSpan? ingestRetention = null)
    {
        var time = NormalizedPunch.ComposePunchTime(raw.Year, raw.Month, raw.Day, raw.Hour, raw.Minute, raw.Second);
        // A null personnel code becomes an empty string so the identity key still formats.
        var identity = NormalizedPunch.MakeIdentity(deviceId, raw.PersonnelCode ?? "", time);
        var status = NormalizedPunch.ClassifyTime(time, hostNow, futureTolerance, ingestRetention);

        // First and last seen are both host time and the count is 1; later sightings of the same
        // identity can update these fields.
        return new NormalizedPunch(
            Identity: identity,
            Source: source,
            AttendanceState: raw.AttendanceState,
            VerifyMethod: raw.VerifyMethod,
            WorkCode: raw.WorkCode,
            IsInvalid: raw.IsInvalid,
            SessionGeneration: raw.Generation,
            SourceApi: raw.SourceApi,
            FirstSeenAt: hostNow,
            LastSeenAt: hostNow,
            OccurrenceCount: 1,
            TimeStatus: status,
            DeviceYear: raw.Year,
            DeviceMonth: raw.Month,
            DeviceDay: raw.Day,
            DeviceHour: raw.Hour,
            DeviceMinute: raw.Minute,
            DeviceSecond: raw.Second);
    }
}
