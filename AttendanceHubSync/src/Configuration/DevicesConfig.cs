using System.Text.Json;

namespace AttendanceHub.Sync.Configuration;

/// <summary>
/// Dynamic device configuration sourced from Laravel API (or static fallback).
/// All settings configurable via host.json "devices" section; all have sensible defaults.
/// </summary>
public sealed class DevicesConfig
{
    /// <summary>
    /// Where to fetch the device list from (laravel, static).
    /// laravel = HTTP GET {BaseAddress}{ListPath} → parse JSON response.
    /// static = use configured device (the "device" section in host.json, back-compat mode).
    /// </summary>
    public string Source { get; set; } = "static";

    /// <summary>
    /// Base URL for Laravel API, e.g. "http://localhost:8000" or "http://server.example:8080".
    /// Combined with ListPath to form the full GET endpoint: "{BaseAddress}{ListPath}".
    /// </summary>
    public string BaseAddress { get; set; } = "";

    /// <summary>
    /// API path to device list endpoint, e.g. "/api/v1/devices".
    /// Defaults to "/api/v1/devices".
    /// </summary>
    public string ListPath { get; set; } = "/api/v1/devices";

    /// <summary>
    /// Bearer token for Laravel API authentication.
    /// </summary>
    public string ApiToken { get; set; } = "";

    /// <summary>
    /// How often to refresh device list from Laravel (in seconds).
    /// Default 60 s.
    /// </summary>
    public int RefreshSeconds { get; set; } = 60;

    /// <summary>
    /// If Laravel API is unreachable and we have a static device configured, use it as fallback.
    /// </summary>
    public bool FallbackToStatic { get; set; } = true;

    /// <summary>
    /// Default machine number to use for all devices in the fetched list.
    /// </summary>
    public int MachineNumber { get; set; } = 1;

    /// <summary>
    /// Maps Laravel "device_serial_number" → Device.Id.
    /// </summary>
    public Dictionary<string, string> IdOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Parser for "devices" section in host.json.
/// Reads config file directly to extract sync configuration without creating new provider instances.
/// </summary>
public static class DevicesConfigParser
{
    /// <summary>
    /// Parse devices config from a configuration file (e.g. host.json).
    /// Returns null if devices section is missing or the file cannot be parsed.
    /// </summary>
    public static DevicesConfig? ParseFromFile(string configPath)
    {
        try
        {
            var json = File.ReadAllText(configPath);
            // With default options, comments or trailing commas throw here and end in a null
            // return, unlike the validator, which accepts them.
            using var doc = JsonDocument.Parse(json);

            // TryGetProperty matches names exactly, so "Devices" with a capital D is treated as
            // absent and returns null.
            if (!doc.RootElement.TryGetProperty("devices", out var devices) ||
                devices.ValueKind != JsonValueKind.Object)
                return null;

            // Every key left out of the section keeps its default from DevicesConfig.
            // refreshSeconds is raised to at least 5, so 1 becomes 5.
            var config = new DevicesConfig();

            // Source: laravel or static
            if (devices.TryGetProperty("source", out var source))
                config.Source = source.GetString() ?? config.Source;

            // BaseAddress: API endpoint
            if (devices.TryGetProperty("baseAddress", out var baseAddr))
                config.BaseAddress = baseAddr.GetString() ?? "";

            // ListPath: API endpoint path
            if (devices.TryGetProperty("listPath", out var listPath))
                config.ListPath = listPath.GetString() ?? config.ListPath;

            // ApiToken: Bearer auth
            if (devices.TryGetProperty("apiToken", out var token))
                config.ApiToken = token.GetString() ?? "";

            // RefreshSeconds: poll interval
            if (devices.TryGetProperty("refreshSeconds", out var refresh) && refresh.TryGetInt32(out var sec))
                config.RefreshSeconds = Math.Max(5, sec);  // minimum 5 s

            // FallbackToStatic: if API fails, use single static device
            if (devices.TryGetProperty("fallbackToStatic", out var fallback))
                config.FallbackToStatic = fallback.ValueKind == JsonValueKind.True;

            // MachineNumber: device number on its LAN
            if (devices.TryGetProperty("machineNumber", out var machNum) && machNum.TryGetInt32(out var mn))
                config.MachineNumber = mn;

            // IdOverrides: serial_number → device_id
            if (devices.TryGetProperty("idOverrides", out var overrides) && overrides.ValueKind == JsonValueKind.Object)
            {
                // GetString throws for a non-string value, such as a number. The outer catch then
                // turns the whole parse into null, not just this entry.
                foreach (var prop in overrides.EnumerateObject())
                {
                    var deviceId = prop.Value.GetString();
                    // Blank targets are dropped, so such a serial keeps whatever id it would have
                    // without an override.
                    if (!string.IsNullOrWhiteSpace(deviceId))
                        config.IdOverrides[prop.Name] = deviceId;
                }
            }

            // BaseAddress and ApiToken can also come from top-level "upload" section (host-wide config)
            // if devices section doesn't specify them.
            if (doc.RootElement.TryGetProperty("upload", out var uploadSection) &&
                uploadSection.ValueKind == JsonValueKind.Object)
            {
                // Upload values only fill gaps. A non-blank devices.baseAddress always wins, while
                // a blank or absent one takes upload.baseAddress.
                if (string.IsNullOrWhiteSpace(config.BaseAddress) &&
                    uploadSection.TryGetProperty("baseAddress", out var uploadBaseAddr))
                    config.BaseAddress = uploadBaseAddr.GetString() ?? "";

                // The token is inherited independently of the address, so the two may come from
                // different sections.
                if (string.IsNullOrWhiteSpace(config.ApiToken) &&
                    uploadSection.TryGetProperty("apiToken", out var uploadToken))
                    config.ApiToken = uploadToken.GetString() ?? "";
            }

            // Reaching here means a devices object exists, even if every value in it is a default.
            return config;
        }
        catch
        {
            // A missing or unreadable file, malformed JSON, and wrong value kinds all collapse
            // into the same null as a missing section.
            return null;  // parse error
        }
    }
}
