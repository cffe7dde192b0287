// Stand-in for the terminal SDK's COM class. The real SDK is a Windows COM object that talks to a
// physical attendance terminal; on these machines a device is a text file, so the project's session
// layer can run unchanged. Only the members the project calls exist here.
using System.Globalization;

namespace zkemkeeper;

/// <summary>Raised once per punch line appended to the device file after RegEvent.</summary>
public delegate void AttTransactionExHandler(string enrollNumber, int isInvalid, int attState, int verifyMethod,
    int year, int month, int day, int hour, int minute, int second, int workCode);

/// <summary>
/// A device at ip:port is the file <c>&lt;ip&gt;_&lt;port&gt;.txt</c> in the folder named by ZKEM_STUB_DIR
/// (else stubs/devices under the current directory); it is reachable while that file exists.
/// </summary>
public sealed class CZKEMClass
{
    private readonly object _gate = new();
    private string? _path;
    private int _lastError;
    private Queue<Punch> _buffer = new();
    private int _newLoaded;
    private int _eventsSeen;
    private Timer? _eventTimer;

    public event AttTransactionExHandler? OnAttTransactionEx;

    public bool Connect_Net(string ip, int port)
    {
        var dir = Environment.GetEnvironmentVariable("ZKEM_STUB_DIR");
        var path = Path.Combine(string.IsNullOrEmpty(dir) ? Path.Combine("stubs", "devices") : dir, $"{ip}_{port}.txt");
        lock (_gate)
        {
            _path = File.Exists(path) ? path : null;
            return Done(_path is not null);
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            _path = null;
            _eventTimer?.Dispose();
            _eventTimer = null;
        }
    }

    public bool SetCommuTimeOut(int seconds) => Done(true);

    public bool GetSDKVersion(ref string version)
    {
        version = "stand-in";
        return Done(true);
    }

    public bool GetLastError(ref int code)
    {
        code = _lastError;
        return true;
    }

    public bool RegEvent(int machineNumber, int eventMask)
    {
        lock (_gate)
        {
            if (!TryLoad(out var device)) return false;
            _eventTimer?.Dispose();
            _eventTimer = null;
            if ((eventMask & 1) != 0)
            {
                _eventsSeen = device.Punches.Count;
                _eventTimer = new Timer(_ => RaiseNewPunches(), null, 500, 500);
            }
            return Done(true);
        }
    }

    public bool ReadGeneralLogData(int machineNumber) => LoadBuffer(p => p);

    public bool ReadTimeGLogData(int machineNumber, string start, string end)
    {
        if (!DateTime.TryParseExact(start, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) ||
            !DateTime.TryParseExact(end, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
            return Done(false);
        return LoadBuffer(p => p.Where(x => x.Time >= from && x.Time <= to));
    }

    public bool ReadNewGLogData(int machineNumber) => LoadBuffer(p =>
    {
        var fresh = p.Skip(_newLoaded).ToList();
        _newLoaded = p.Count;
        return fresh;
    });

    public bool SSR_GetGeneralLogData(int machineNumber, out string enrollNumber, out int verifyMode, out int inOutMode,
        out int year, out int month, out int day, out int hour, out int minute, out int second, ref int workCode)
    {
        lock (_gate)
        {
            enrollNumber = "";
            verifyMode = inOutMode = year = month = day = hour = minute = second = 0;
            // Only reachability is checked here; the read call already loaded the buffer being drained.
            if (_path is null || !File.Exists(_path) || !_buffer.TryDequeue(out var p)) return Done(false);
            (enrollNumber, verifyMode, inOutMode, workCode) = (p.Pin, p.VerifyMode, p.InOutMode, p.WorkCode);
            (year, month, day, hour, minute, second) = (p.Time.Year, p.Time.Month, p.Time.Day, p.Time.Hour, p.Time.Minute, p.Time.Second);
            return Done(true);
        }
    }

    public bool GetDeviceStatus(int machineNumber, int status, ref int value)
    {
        lock (_gate)
        {
            if (!TryLoad(out var device)) return false;
            value = status switch
            {
                2 => device.Punches.Select(p => p.Pin).Distinct().Count(),
                6 => device.Punches.Count,
                _ => 0,
            };
            return Done(true);
        }
    }

    public bool GetSerialNumber(int machineNumber, out string serial)
    {
        lock (_gate)
        {
            serial = "";
            if (!TryLoad(out var device)) return false;
            serial = device.Serial ?? "";
            return Done(device.Serial is not null);
        }
    }

    public bool GetFirmwareVersion(int machineNumber, ref string version)
    {
        lock (_gate)
        {
            if (!TryLoad(out var device)) return false;
            if (device.Firmware is not null) version = device.Firmware;
            return Done(device.Firmware is not null);
        }
    }

    private bool LoadBuffer(Func<List<Punch>, IEnumerable<Punch>> select)
    {
        lock (_gate)
        {
            if (!TryLoad(out var device)) return false;
            _buffer = new Queue<Punch>(select(device.Punches));
            return Done(true);
        }
    }

    private void RaiseNewPunches()
    {
        List<Punch> fresh;
        lock (_gate)
        {
            if (_eventTimer is null || !TryLoad(out var device)) return;
            fresh = device.Punches.Skip(_eventsSeen).ToList();
            _eventsSeen = device.Punches.Count;
        }
        foreach (var p in fresh)
            OnAttTransactionEx?.Invoke(p.Pin, 0, p.InOutMode, p.VerifyMode,
                p.Time.Year, p.Time.Month, p.Time.Day, p.Time.Hour, p.Time.Minute, p.Time.Second, p.WorkCode);
    }

    /// <summary>Reads the connected device's file; false with last error -1 when not connected or gone.</summary>
    private bool TryLoad(out DeviceFile device)
    {
        device = new DeviceFile(null, null, []);
        try
        {
            if (_path is null || !File.Exists(_path)) return Done(false);
            device = Parse(File.ReadAllLines(_path));
            return true;
        }
        catch (IOException)
        {
            return Done(false);
        }
    }

    private static DeviceFile Parse(string[] lines)
    {
        string? serial = null, firmware = null;
        var punches = new List<Punch>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("serial=", StringComparison.Ordinal)) { serial = line["serial=".Length..]; continue; }
            if (line.StartsWith("firmware=", StringComparison.Ordinal)) { firmware = line["firmware=".Length..]; continue; }
            var parts = line.Split(',');
            if (parts.Length < 2 || !DateTime.TryParseExact(parts[1].Trim(), TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var time))
                continue;
            int Number(int i) => parts.Length > i && int.TryParse(parts[i].Trim(), out var n) ? n : 0;
            punches.Add(new Punch(parts[0].Trim(), time, Number(2), Number(3), Number(4)));
        }
        return new DeviceFile(serial, firmware, punches);
    }

    private bool Done(bool ok)
    {
        _lastError = ok ? 0 : -1;
        return ok;
    }

    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    private sealed record Punch(string Pin, DateTime Time, int VerifyMode, int InOutMode, int WorkCode);

    private sealed record DeviceFile(string? Serial, string? Firmware, List<Punch> Punches);
}
