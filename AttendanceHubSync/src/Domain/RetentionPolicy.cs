/*
 * Fixes punch retention at 90 days, as a count and as a TimeSpan.
 */
namespace AttendanceHub.Sync.Domain;

public static class RetentionPolicy
{
    public const int PunchRetentionDays = 90;
    /// <summary>
    /// Derived from the day constant, so changing that constant changes both values.
    /// </summary>
    public static TimeSpan PunchRetention => TimeSpan.FromDays(PunchRetentionDays);
}
