using System.Text.Json;

namespace AttendanceHub.Sync.Configuration;

/// <summary>
/// Checks a given configuration payload for mistakes that the loader would otherwise swallow without a trace.
/// </summary>
/// <remarks>
/// <para>
/// The loaders deserialize with unknown-key tolerance and keep their defaults on a malformed section. That tolerance
/// has a flip side: <b>a mistyped key looks identical to an absent one</b>, so an operator who misspells a limit
/// is configuring nothing and sees no error anywhere.
/// </para>
/// <para>
/// This type is deliberately standalone: it re-reads the payload strictly with its own parser and its own schema
/// rather than trusting the loader it is meant to second-guess.
/// </para>
/// <para>The known-key sets below mirror the configuration DTOs. If a field is added there, it must be added here too.</para>
/// </remarks>
public static class ConfigValidator
{
    /// <summary>Keys are matched case-insensitively throughout.</summary>
    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Every key set shares the case-insensitive comparer, so "DeviceId" and "deviceid" both count
    /// as the known key "deviceId".
    /// </summary>
    private static HashSet<string> NewSet(params string[] keys) => new(keys, Cmp);

    // ---- KNOWN KEY SETS ----

    private static readonly HashSet<string> RootKeys = NewSet(
        "device", "devices", "sdk", "session", "realtime", "read", "supervisor", "persistence", "upload", "heartbeat");

    /// <summary>
    /// Each section's set is the whole allow-list for that section. A key missing here is reported
    /// as KEY_UNKNOWN even if the loader reads it, so a new DTO field must be added in both places.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> SectionKeys = new(Cmp)
    {
        ["device"] = NewSet("deviceId", "displayName", "ip", "port", "machineNumber", "commKey"),
        ["devices"] = NewSet("source", "baseAddress", "listPath", "apiToken", "refreshSeconds", "fallbackToStatic", "machineNumber", "idOverrides"),
        ["sdk"] = NewSet("commTimeoutSeconds", "expectedSdkVersion"),
        ["session"] = NewSet("operationTimeoutMs", "connectTimeoutMs"),
        ["realtime"] = NewSet("eventMask", "channelCapacity"),
        ["read"] = NewSet("mode", "lookbackMinutes", "maxRecordsPerRead", "failureRetryLimit", "failureRetryBackoffMs",
            "tryTimeWindow", "windowedIntervalMs", "fullReconcileMinutes", "overlapMinutes"),
        ["supervisor"] = NewSet("reconnectDelayMs", "healthIntervalMs", "readIntervalMs", "maxReconnectDelayMs",
            "pingFailThreshold", "readRecreateThreshold", "liveStaleMinutes"),
        ["persistence"] = NewSet("dedupeLogEnabled"),
        ["upload"] = NewSet("enabled", "baseAddress", "batchPath", "apiToken", "deviceId", "timeoutSeconds",
            "batchSize", "maxConcurrency", "pollingIntervalMs"),
        ["heartbeat"] = NewSet("enabled", "intervalSeconds"),
    };

    /// <summary>The read-mode names <c>DeviceWorker.cs</c> accepts. Anything else is silently replaced with Auto.</summary>
    private static readonly string[] ReadModes = { "Auto", "TimeWindow", "NewOnly", "LegacyFull" };

    /// <summary>Validates a host.json payload and returns every finding, in no particular order.</summary>
    /// <remarks>
    /// Unknown top-level keys, unknown keys WITHIN a section, out-of-range values, and jointly contradictory options each get
    /// their own finding. Collecting all of them — rather than stopping at the first — is the point: an operator fixing one
    /// mistake should not be left to discover the next one by redeploying again.
    /// </remarks>
    public static IReadOnlyList<ConfigFinding> Validate(string json)
    {
        var findings = new List<ConfigFinding>();
        JsonDocument document;
        try
        {
            // Comments and trailing commas are accepted, so a payload using them is checked for
            // its content rather than stopped at JSON_INVALID.
            document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException error)
        {
            findings.Add(new ConfigFinding(true, "JSON_INVALID", "the file is not valid JSON: " + error.Message));
            return findings;
        }

        // The document is disposed at the end of this block. No JsonElement from it may be kept
        // past the checks, because elements are views into the document's pooled buffer.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                findings.Add(new ConfigFinding(true, "JSON_NOT_OBJECT", "the top level must be a JSON object"));
                return findings;
            }

            // The empty prefix makes root-level findings name the key bare, while sections pass
            // "name." so findings read as "read.mode".
            CheckUnknownKeys(root, RootKeys, "", findings);

            // The checks are independent and only append findings, so their order changes only the
            // order of the list, which callers must not rely on.
            CheckDevice(root, findings);
            CheckDevices(root, findings);
            CheckSdkSession(root, findings);
            CheckRead(root, findings);
            CheckSupervisor(root, findings);
            CheckUpload(root, findings);
            CheckHeartbeat(root, findings);
        }

        return findings;
    }

    /// <summary>Complains about key names that match no known key in this section, with a "did you mean" when one is close.</summary>
    private static void CheckUnknownKeys(JsonElement section, HashSet<string> known, string prefix, List<ConfigFinding> findings)
    {
        foreach (var property in section.EnumerateObject())
        {
            // Keys starting with "$" are never reported, whatever section they sit in.
            if (property.Name.StartsWith("$", StringComparison.Ordinal)) continue;   // documentation keys

            if (!known.Contains(property.Name))
            {
                // Null when nothing is close enough, in which case the message carries no
                // suggestion.
                var nearest = NearestKnown(property.Name, known);
                findings.Add(new ConfigFinding(true, "KEY_UNKNOWN",
                    prefix + property.Name + " is not a recognised key and will be IGNORED silently."
                        + (nearest == null ? "" : " Did you mean \"" + nearest + "\"?")));
            }
        }
    }

    private static void CheckDevice(JsonElement root, List<ConfigFinding> f)
    {
        // A missing "device" key, or one whose value is not an object, yields no findings at all.
        if (!TrySection(root, "device", out var device)) return;
        CheckUnknownKeys(device, SectionKeys["device"], "device.", f);

        // NOT checked: empty strings for "commKey" / "displayName". A legitimate config can leave those unset.
        if (TryString(device, "ip", out var ip) && string.IsNullOrWhiteSpace(ip))
        {
            // TryString is false for an absent or non-string ip, so only an ip present as a blank
            // string reaches here.
            f.Add(new ConfigFinding(true, "DEVICE_IP_EMPTY", "device.ip is empty — the host cannot connect to anything."));
        }

        // TryInt also accepts a numeric string such as "8080". A value that is not an integer
        // skips the range check entirely.
        if (TryInt(device, "port", out var port) && (port < 1 || port > 65535))
        {
            f.Add(new ConfigFinding(true, "DEVICE_PORT_RANGE", $"device.port={port} is outside 1..65535."));
        }

        if (TryInt(device, "machineNumber", out var machine) && machine < 1)
        {
            f.Add(new ConfigFinding(true, "DEVICE_MACHINENUMBER", $"device.machineNumber={machine} must be >= 1."));
        }
    }

    /// <summary>
    /// Checks the "devices" section — where the host gets its device list at startup (Laravel API, static fallback, etc).
    /// </summary>
    private static void CheckDevices(JsonElement root, List<ConfigFinding> f)
    {
        if (!TrySection(root, "devices", out var devices)) return;
        CheckUnknownKeys(devices, SectionKeys["devices"], "devices.", f);

        // Absent or non-integer values are skipped, so only an explicit value of 0 or less is
        // reported.
        Positive(devices, "refreshSeconds", "devices.refreshSeconds", f);

        if (TryString(devices, "source", out var source))
        {
            // Source is matched case-insensitively, so "Laravel" and "STATIC" both pass.
            if (!string.Equals(source, "laravel", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(source, "static", StringComparison.OrdinalIgnoreCase))
            {
                f.Add(new ConfigFinding(true, "DEVICES_SOURCE_UNKNOWN",
                    "devices.source=\"" + source + "\" is not understood (laravel|static). "
                    + "An unknown source falls back to the single static device without saying so."));
            }

            // Jointly-contradictory: source=laravel with an empty baseAddress and fallback disabled means the host has
            // no way to learn its device list.
            if (string.Equals(source, "laravel", StringComparison.OrdinalIgnoreCase)
                && TryString(devices, "baseAddress", out var baseAddress)
                && string.IsNullOrWhiteSpace(baseAddress)
                && TryBool(devices, "fallbackToStatic", out var fallback)
                && !fallback)
            {
                // This fires only when all three are explicit: source is laravel, baseAddress is
                // present and blank, and fallbackToStatic is the literal false. An absent
                // baseAddress or fallback key does not trigger it.
                f.Add(new ConfigFinding(true, "DEVICES_UNREACHABLE_PLAN",
                    "devices.source=laravel with an empty baseAddress and fallbackToStatic=false: the device list can never be "
                    + "resolved, so the host would supervise nothing."));
            }
        }
    }

    /// <summary>commTimeoutSeconds, operationTimeoutMs, connectTimeoutMs, plus the unknown-key checks of realtime and persistence.</summary>
    private static void CheckSdkSession(JsonElement root, List<ConfigFinding> f)
    {
        if (TrySection(root, "sdk", out var sdk))
        {
            CheckUnknownKeys(sdk, SectionKeys["sdk"], "sdk.", f);
            Positive(sdk, "commTimeoutSeconds", "sdk.commTimeoutSeconds", f);
        }

        if (TrySection(root, "session", out var session))
        {
            CheckUnknownKeys(session, SectionKeys["session"], "session.", f);
            Positive(session, "operationTimeoutMs", "session.operationTimeoutMs", f);
            Positive(session, "connectTimeoutMs", "session.connectTimeoutMs", f);
        }

        if (TrySection(root, "realtime", out var realtime))
        {
            CheckUnknownKeys(realtime, SectionKeys["realtime"], "realtime.", f);
        }

        if (TrySection(root, "persistence", out var persistence))
        {
            CheckUnknownKeys(persistence, SectionKeys["persistence"], "persistence.", f);
        }
    }

    /// <summary>
    /// The read cadence block.
    /// </summary>
    private static void CheckRead(JsonElement root, List<ConfigFinding> f)
    {
        if (!TrySection(root, "read", out var read)) return;
        CheckUnknownKeys(read, SectionKeys["read"], "read.", f);

        // The mode is compared ordinally, so "auto" or "timewindow" is reported even though the
        // key names themselves match case-insensitively.
        if (TryString(read, "mode", out var mode) && !ReadModes.Contains(mode, StringComparer.Ordinal))
        {
            f.Add(new ConfigFinding(true, "READ_MODE_UNKNOWN",
                $"read.mode=\"{mode}\" is not one of {string.Join("|", ReadModes)}. "
                + "DeviceWorker would silently substitute Auto, so the mode you asked for is not the mode you get."));
        }

        Positive(read, "lookbackMinutes", "read.lookbackMinutes", f);
        Positive(read, "maxRecordsPerRead", "read.maxRecordsPerRead", f);
        Positive(read, "failureRetryBackoffMs", "read.failureRetryBackoffMs", f);
        Positive(read, "windowedIntervalMs", "read.windowedIntervalMs", f);
        Positive(read, "fullReconcileMinutes", "read.fullReconcileMinutes", f);

        // Zero is allowed here, unlike the Positive checks above.
        if (TryInt(read, "failureRetryLimit", out var retryLimit) && retryLimit < 0)
        {
            f.Add(new ConfigFinding(true, "READ_RETRY_NEGATIVE", $"read.failureRetryLimit={retryLimit} must be >= 0."));
        }

        if (TryInt(read, "overlapMinutes", out var overlap) && overlap < 0)
        {
            f.Add(new ConfigFinding(true, "READ_OVERLAP_NEGATIVE",
                $"read.overlapMinutes={overlap} must be >= 0 "
                + "(overlap is what makes the watermark safe across device clock skew; it cannot be negative)."));
        }

        // fullReconcileMinutes must exceed overlapMinutes; otherwise the periodic full pass never catches up with its own overlap.
        if (TryInt(read, "fullReconcileMinutes", out var full) && TryInt(read, "overlapMinutes", out var overlapCheck) && full <= overlapCheck)
        {
            // For example, fullReconcileMinutes=10 with overlapMinutes=10 is reported, while 11
            // against 10 passes. Both values must parse as integers for the check to run.
            f.Add(new ConfigFinding(true, "READ_RECONCILE_TOO_SHORT",
                $"read.fullReconcileMinutes={full} is not greater than overlapMinutes={overlapCheck}: "
                + "the periodic full pass would never catch up with its own overlap."));
        }
    }

    private static void CheckSupervisor(JsonElement root, List<ConfigFinding> f)
    {
        if (!TrySection(root, "supervisor", out var supervisor)) return;
        CheckUnknownKeys(supervisor, SectionKeys["supervisor"], "supervisor.", f);

        Positive(supervisor, "reconnectDelayMs", "supervisor.reconnectDelayMs", f);
        Positive(supervisor, "healthIntervalMs", "supervisor.healthIntervalMs", f);
        Positive(supervisor, "readIntervalMs", "supervisor.readIntervalMs", f);
        Positive(supervisor, "maxReconnectDelayMs", "supervisor.maxReconnectDelayMs", f);
        AtLeast(supervisor, "pingFailThreshold", 1, "supervisor.pingFailThreshold", f);
        AtLeast(supervisor, "readRecreateThreshold", 1, "supervisor.readRecreateThreshold", f);
        AtLeast(supervisor, "liveStaleMinutes", 1, "supervisor.liveStaleMinutes", f);

        // For example, reconnectDelayMs=5000 with maxReconnectDelayMs=1000 is reported. An absent
        // key on either side skips the check.
        if (TryInt(supervisor, "maxReconnectDelayMs", out var maxDelay)
            && TryInt(supervisor, "reconnectDelayMs", out var curDelay)
            && curDelay > maxDelay)
        {
            f.Add(new ConfigFinding(true, "SUPERVISOR_BACKOFF_INVERTED",
                $"supervisor.reconnectDelayMs={curDelay} exceeds maxReconnectDelayMs={maxDelay}: "
                + "the backoff ceiling is below its own starting value."));
        }
    }

    private static void CheckUpload(JsonElement root, List<ConfigFinding> f)
    {
        if (!TrySection(root, "upload", out var upload)) return;
        CheckUnknownKeys(upload, SectionKeys["upload"], "upload.", f);

        Positive(upload, "timeoutSeconds", "upload.timeoutSeconds", f);
        AtLeast(upload, "batchSize", 1, "upload.batchSize", f);
        AtLeast(upload, "maxConcurrency", 1, "upload.maxConcurrency", f);
        Positive(upload, "pollingIntervalMs", "upload.pollingIntervalMs", f);

        // Enabled with no usable endpoint = a silently disabled uploader; the only visible symptom is "nothing reaches the backend".
        if (!(TryBool(upload, "enabled", out var enabled) && enabled)) return;

        // Reached only when enabled is the JSON literal true. A string "true", a missing key or
        // false all return before this point.
        if (TryString(upload, "baseAddress", out var baseAddress) && string.IsNullOrWhiteSpace(baseAddress))
        {
            f.Add(new ConfigFinding(true, "UPLOAD_ENDPOINT_EMPTY",
                "upload.enabled=true but upload.baseAddress is empty — delivery cannot start, and a disabled uploader never "
                + "reports an error: it simply stops trying."));
        }
        else if (TryString(upload, "baseAddress", out var configured)
                 && !Uri.TryCreate(configured, UriKind.Absolute, out _))
        {
            f.Add(new ConfigFinding(true, "UPLOAD_ENDPOINT_INVALID", "upload.baseAddress=\"" + configured + "\" is not an absolute URL."));
        }

        // Like the address, an absent apiToken key is not reported; only a present blank one is.
        if (TryString(upload, "apiToken", out var token) && string.IsNullOrWhiteSpace(token))
        {
            f.Add(new ConfigFinding(true, "UPLOAD_TOKEN_EMPTY", "upload.enabled=true but upload.apiToken is empty — every batch will be rejected."));
        }
    }

    /// <summary>
    /// Jointly contradictory: a heartbeat slower than Laravel's 120 s <c>online</c> window never shows up as online at all,
    /// although every beat is still recorded.
    /// </summary>
    private static void CheckHeartbeat(JsonElement root, List<ConfigFinding> f)
    {
        if (!TrySection(root, "heartbeat", out var heartbeat)) return;
        CheckUnknownKeys(heartbeat, SectionKeys["heartbeat"], "heartbeat.", f);

        // Only a literal true enables the heartbeat checks. The heartbeat interval is not
        // range-checked when the heartbeat is off.
        if (!TryBool(heartbeat, "enabled", out var enabled) || !enabled) return;

        // The boundary is inclusive: 120 is reported, 119 passes.
        if (TryInt(heartbeat, "intervalSeconds", out var interval) && interval > 0 && interval >= 120)
        {
            f.Add(new ConfigFinding(true, "HEARTBEAT_INTERVAL_TOO_SLOW",
                $"heartbeat.intervalSeconds={interval} is not below Laravel's 120s "
                + "online threshold (Device::isOnline reads last_seen_at within 120s). Every beat would be recorded and "
                + "every device would still show offline — reporting that works and convinces nobody."));
        }

        // The heartbeat rides the upload endpoint and token: there is no heartbeat URL of its own.
        if (!TrySection(root, "upload", out var upload))
        {
            f.Add(new ConfigFinding(true, "HEARTBEAT_NO_UPLOAD_SECTION",
                "heartbeat.enabled=true but there is no upload section: the heartbeat shares the upload endpoint and token, "
                + "so it has no way to reach the backend."));
            // Without an upload section, the upload.enabled check below has nothing to read, so it
            // is skipped.
            return;
        }

        // An upload section whose enabled is absent, false or non-boolean counts as not enabled.
        if (!(TryBool(upload, "enabled", out var uploadEnabled) && uploadEnabled))
        {
            f.Add(new ConfigFinding(true, "HEARTBEAT_REQUIRES_UPLOAD",
                "heartbeat.enabled=true but upload.enabled is not true. Either turn delivery on, or turn the heartbeat off — "
                + "an enabled reporter with no delivery path reports nothing."));
        }
    }

    // ---- small helpers ----

    private static bool TrySection(JsonElement root, string name, out JsonElement section)
    {
        // The first case-insensitive name match wins, so a later duplicate differing only in case
        // is never looked at. A match that is not an object returns false.
        section = default;
        foreach (var property in root.EnumerateObject())
        {
            if (Cmp.Equals(property.Name, name))
            {
                section = property.Value;
                return section.ValueKind == JsonValueKind.Object;
            }
        }
        return false;
    }

    private static bool TryInt(JsonElement s, string name, out int value)
    {
        value = 0;
        foreach (var property in s.EnumerateObject())
        {
            if (!Cmp.Equals(property.Name, name)) continue;
            // A number with a fraction or outside Int32 range yields false, so the range checks
            // treat it as absent rather than out of range.
            if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out value)) return true;
            // Numeric strings are accepted, so "port": "4370" is range-checked like 4370.
            if (property.Value.ValueKind == JsonValueKind.String && int.TryParse(property.Value.GetString(), out value)) return true;
            return false;
        }
        return false;
    }

    private static bool TryBool(JsonElement s, string name, out bool value)
    {
        value = false;
        foreach (var property in s.EnumerateObject())
        {
            if (!Cmp.Equals(property.Name, name)) continue;
            // Only JSON true and false count. The strings "true" and "false" return false, as if
            // the key were absent.
            if (property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                value = property.Value.GetBoolean();
                return true;
            }
            return false;
        }
        return false;
    }

    private static bool TryString(JsonElement s, string name, out string value)
    {
        value = "";
        foreach (var property in s.EnumerateObject())
        {
            if (!Cmp.Equals(property.Name, name)) continue;
            // A non-string value, including null, returns false, so blank-value checks never fire
            // for it.
            if (property.Value.ValueKind == JsonValueKind.String) { value = property.Value.GetString() ?? ""; return true; }
            return false;
        }
        return false;
    }

    private static void Positive(JsonElement s, string key, string label, List<ConfigFinding> f)
    {
        if (TryInt(s, key, out var v) && v <= 0)
        {
            // All interval checks share this one code, and the label tells them apart.
            f.Add(new ConfigFinding(true, "INTERVAL_NOT_POSITIVE", $"{label}={v} must be greater than zero — a non-positive interval is an undefined cadence, not a slow one."));
        }
    }

    private static void AtLeast(JsonElement s, string key, int min, string label, List<ConfigFinding> f)
    {
        if (TryInt(s, key, out var v) && v < min)
        {
            f.Add(new ConfigFinding(true, "VALUE_OUT_OF_RANGE", $"{label}={v} must be >= {min}."));
        }
    }

    /// <summary>The known key with the smallest edit distance to <paramref name="actual"/>, or null when nothing is remotely close.</summary>
    private static string? NearestKnown(string actual, HashSet<string> known)
    {
        string? best = null;
        var bestDistance = int.MaxValue;
        foreach (var candidate in known)
        {
            var distance = EditDistance(actual, candidate);
            // Strict less-than keeps the first candidate among equal distances, and HashSet
            // enumeration order is unspecified, so ties may resolve either way.
            if (distance < bestDistance) { bestDistance = distance; best = candidate; }
        }

        // Only suggest when the typo is plausibly a typo, not noise.
        var threshold = Math.Max(2, actual.Length / 3);
        // The threshold is the larger of 2 and a third of the typed name. "prot" (4 chars) allows
        // 2 edits, so "port" is suggested; a 21-character name allows 7.
        return bestDistance <= threshold ? best : null;
    }

    private static int EditDistance(string a, string b)
    {
        var m = a.Length;
        var n = b.Length;
        // An empty string is as far from the other string as that string's length: every character
        // is an insertion.
        if (m == 0) return n;
        if (n == 0) return m;

        var prev = new int[n + 1];
        var cur = new int[n + 1];
        for (var j = 0; j <= n; j++) prev[j] = j;

        for (var i = 1; i <= m; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= n; j++)
            {
                // The characters are compared case-insensitively, matching the comparer used for
                // key lookup, so a case-only difference never counts as an edit.
                var cost = char.ToUpperInvariant(a[i - 1]) == char.ToUpperInvariant(b[j - 1]) ? 0 : 1;
                // This takes the cheapest of an insertion, a deletion, or a substitution (which
                // costs nothing when the characters match).
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the final swap, prev holds the last computed row, so prev[n] is the full distance.
        return prev[n];
    }
}
