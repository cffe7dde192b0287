namespace AttendanceHub.Sync.Upload;

/// <summary>
/// Retry/backoff policy for the upload outbox: capped exponential backoff with jitter, a maximum attempt
/// count and a lease after which a row left in Sending is presumed crashed.
/// </summary>
public sealed record RetryPolicy(int MaxAttempts = 12, TimeSpan BaseDelay = default, TimeSpan MaxDelay = default, TimeSpan SendingLease = default)
{
    /// <summary>
    /// Positional defaults are default(TimeSpan), so a plain new() gets zero delays; this instance
    /// carries the real values.
    /// </summary>
    public static RetryPolicy Default { get; } = new()
    {
        MaxAttempts = 12,
        BaseDelay = TimeSpan.FromSeconds(2),
        MaxDelay = TimeSpan.FromMinutes(10),
        SendingLease = TimeSpan.FromMinutes(5),
    };

    public int MaxAttempts { get; init; } = MaxAttempts;

    /// <summary>First backoff step; doubles per attempt up to <see cref="MaxDelay"/>.</summary>
    public TimeSpan BaseDelay { get; init; } = BaseDelay;

    public TimeSpan MaxDelay { get; init; } = MaxDelay;

    /// <summary>A row stuck in Sending this long is presumed crashed + recovered (→ Retrying).</summary>
    public TimeSpan SendingLease { get; init; } = SendingLease;

    /// <summary>Delay before retry attempt number <paramref name="attempt"/> (1-based), capped at MaxDelay,
    /// with a little jitter so paired clients don't retry in lockstep. Clock-free given an injected Random.</summary>
    public TimeSpan ComputeDelay(int attempt, Random? rng = null)
    {
        // A zero BaseDelay or MaxDelay means unset and falls back to 2 s / 10 min, so new() still
        // backs off.
        var baseDelay = BaseDelay == default ? TimeSpan.FromSeconds(2) : BaseDelay;
        var maxDelay = MaxDelay == default ? TimeSpan.FromMinutes(10) : MaxDelay;
        // Attempt 1 waits base, attempt 2 twice base; with 2 s, attempt 5 is 32 s and attempt 10
        // hits the 600 s cap. Attempts below 1 are treated as 1.
        var exp = Math.Min(maxDelay.TotalMilliseconds,
            baseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, attempt - 1)));
        // Jitter is added after the cap, so a result can reach 130% of MaxDelay (up to 780 s at a
        // 10 min cap).
        var jitter = (rng ?? Random.Shared).NextDouble() * 0.3 * exp; // 0–30% jitter
        return TimeSpan.FromMilliseconds(exp + jitter);
    }
}
