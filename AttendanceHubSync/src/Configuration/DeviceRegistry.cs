using System.Net.Http.Headers;
using System.Text.Json;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Configuration;

/// <summary>
/// Keeps the supervised device list in step with the central API's device list. A list that cannot
/// be fetched at start falls back to the static device when allowed; later failures keep the list in
/// effect, so a passing outage never stops a device.
/// </summary>
public sealed class DeviceRegistry : IAsyncDisposable
{
    private const int DefaultPort = 4370;

    private readonly DevicesConfig _config;
    private readonly HttpClient _http;
    private readonly DeviceEndpoint _staticDevice;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _stop = new();
    private IReadOnlyList<DeviceEndpoint> _current = [];
    private bool _refreshed;
    private Task? _loop;

    public DeviceRegistry(DevicesConfig config, HttpClient http, DeviceEndpoint staticDevice, ILogger log)
    {
        _config = config;
        _http = http;
        _staticDevice = staticDevice;
        _log = log;
    }

    /// <summary>Raised by the refresh loop when ids, addresses, ports or machine numbers changed.</summary>
    public event Action<IReadOnlyList<DeviceEndpoint>>? Updated;

    public async Task<IReadOnlyList<DeviceEndpoint>> RefreshAsync(CancellationToken ct)
    {
        var first = !_refreshed;
        _refreshed = true;
        try
        {
            _current = await FetchAsync(ct).ConfigureAwait(false);
            _log.LogInformation("DEVICE_REGISTRY_REFRESHED count={N} ids={Ids}", _current.Count,
                string.Join(",", _current.Select(d => d.DeviceId)));
        }
        catch (Exception ex) when (first && _config.FallbackToStatic && !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "DEVICE_REGISTRY_FALLBACK_STATIC device={Device} error={Error}", _staticDevice.DeviceId, ex.Message);
            _current = [_staticDevice];
        }
        return _current;
    }

    public Task StartAsync(CancellationToken ct)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        _loop = Task.Run(() => LoopAsync(linked), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _stop.Dispose();
    }

    private async Task LoopAsync(CancellationTokenSource linked)
    {
        using var _ = linked;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _config.RefreshSeconds)));
        try
        {
            while (await timer.WaitForNextTickAsync(linked.Token).ConfigureAwait(false))
            {
                var before = _current;
                try
                {
                    var after = await RefreshAsync(linked.Token).ConfigureAwait(false);
                    if (!Key(before).SequenceEqual(Key(after))) Updated?.Invoke(after);
                }
                catch (Exception ex) when (!linked.IsCancellationRequested)
                {
                    _log.LogWarning(ex, "DEVICE_REGISTRY_REFRESH_FAILED kept={N} error={Error}", _current.Count, ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static IEnumerable<string> Key(IReadOnlyList<DeviceEndpoint> devices) =>
        devices.Select(d => $"{d.DeviceId}|{d.Ip}|{d.Port}|{d.MachineNumber}").Order(StringComparer.OrdinalIgnoreCase);

    private async Task<IReadOnlyList<DeviceEndpoint>> FetchAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _config.ListPath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.ApiToken);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var devices = new List<DeviceEndpoint>();
        foreach (var entry in document.RootElement.EnumerateArray())
        {
            var serial = Text(entry, "device_serial_number");
            var ip = Text(entry, "ip");
            if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(ip)) continue;
            var id = _config.IdOverrides.TryGetValue(serial, out var mapped) ? mapped : serial;
            var name = Text(entry, "name");
            var port = entry.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n)
                ? n
                : DefaultPort;
            devices.Add(new DeviceEndpoint(id, string.IsNullOrWhiteSpace(name) ? id : name, ip, port, _config.MachineNumber, 0));
        }
        return devices;
    }

    private static string? Text(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
