using System.Net.Http.Headers;
using System.Text;
using AttendanceHub.Sync.Oversight;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Posts one <see cref="DeviceHeartbeat"/> per supervised device at a fixed interval, first at once,
/// so the panel shows a device online while this host is acquiring from it. A failed beat is logged
/// and the next one comes on schedule.
/// </summary>
public sealed class HeartbeatReporter : IAsyncDisposable
{
    /// <summary>
    /// The path starts with a slash, so new Uri(base, path) replaces any path on the base address.
    /// A base ending in /app/ still posts to /api/v1/sync/heartbeat at the root of the host.
    /// </summary>
    public const string HeartbeatPath = "/api/v1/sync/heartbeat";

    private readonly Func<IReadOnlyList<Supervisor>> _supervisors;
    private readonly Uri _endpoint;
    private readonly string _apiToken;
    private readonly TimeSpan _interval;
    private readonly ILogger _log;
    /// <summary>
    /// Beats go out one device after another on this client. A hung endpoint can therefore delay
    /// each later device in the round by up to 15 s.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public HeartbeatReporter(Func<IReadOnlyList<Supervisor>> supervisors, Uri baseAddress, string apiToken,
        int intervalSeconds, ILogger log)
    {
        _supervisors = supervisors;
        _endpoint = new Uri(baseAddress, HeartbeatPath);
        _apiToken = apiToken;
        // A zero or negative interval becomes 1 s. Without this floor, Task.Delay would spin with
        // no pause or throw on the negative value.
        _interval = TimeSpan.FromSeconds(Math.Max(1, intervalSeconds));
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _log.LogInformation("HEARTBEAT_START endpoint={Endpoint} intervalSec={I}", _endpoint, (int)_interval.TotalSeconds);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delegate is read again each round, so devices added or removed by the
                // registry take part from the next round on.
                foreach (var supervisor in _supervisors())
                    await BeatAsync(supervisor, ct).ConfigureAwait(false);
                // The delay starts after all beats are sent, so the real period is the interval
                // plus the time the round took.
                await Task.Delay(_interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        _log.LogInformation("HEARTBEAT_STOP");
    }

    public ValueTask DisposeAsync()
    {
        // Disposal only releases the client. Main calls this after the loop has stopped or its
        // wait has run out.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task BeatAsync(Supervisor supervisor, CancellationToken ct)
    {
        // A supervisor whose worker is not there gets no beat this round. That device is simply
        // absent from the post rather than reported in some other state.
        if (supervisor.Worker is not { } worker) return;
        var health = worker.Health;
        var beat = new DeviceHeartbeat(supervisor.Ip, supervisor.Port, health.State, health.Capability?.Firmware,
            health.Capability?.UserCount, health.Capability?.AttCount, health.LastReadSuccessAt, health.LastReadFailureAt,
            health.LastReadFailureError, health.ConsecutiveReadFailures, (int)health.ReadsCompleted,
            supervisor.SessionRecreateCount);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(beat.ToJson(), Encoding.UTF8, "application/json"),
            };
            // The token is set on each request, not on the shared client, so the client carries no
            // default credential.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                _log.LogInformation("HEARTBEAT_SENT device={Device} ip={Ip}:{Port} state={State} status={Status}",
                    supervisor.WorkerId, supervisor.Ip, supervisor.Port, beat.Status, (int)response.StatusCode);
            else
                _log.LogWarning("HEARTBEAT_REJECTED device={Device} status={Status}", supervisor.WorkerId, (int)response.StatusCode);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as a cancellation while ct is still live, so it is
            // caught here like any other failure and only its message is logged. A cancel from ct
            // is not caught and ends RunAsync.
            _log.LogWarning("HEARTBEAT_FAILED device={Device} error={Error}", supervisor.WorkerId, ex.Message);
        }
    }
}
