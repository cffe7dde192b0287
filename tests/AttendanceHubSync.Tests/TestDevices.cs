namespace AttendanceHub.Sync.Tests;

/// <summary>
/// One temporary device folder for the whole run, named by ZKEM_STUB_DIR; every test gets a device
/// file of its own on its own port, so tests never share a device.
/// </summary>
internal static class TestDevices
{
    private static int _nextPort = 20000;

    public static string Folder { get; } = CreateFolder();

    public static (int Port, string Path) Create(params string[] lines)
    {
        var port = Interlocked.Increment(ref _nextPort);
        var path = System.IO.Path.Combine(Folder, $"127.0.0.1_{port}.txt");
        File.WriteAllLines(path, lines);
        return (port, path);
    }

    public static string Punch(string pin, DateTime deviceLocal, int inOut = 0) =>
        $"{pin},{deviceLocal:yyyy-MM-dd HH:mm:ss},1,{inOut},0";

    /// <summary>Now in the device's wall clock, whole seconds.</summary>
    public static DateTime Now => DeviceClockNow();

    private static DateTime DeviceClockNow()
    {
        var now = DateTime.Now;
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
    }

    private static string CreateFolder()
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ahs-devices-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("ZKEM_STUB_DIR", dir);
        return dir;
    }

    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }
}

/// <summary>Tests that swap Console.Out run one at a time.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection;
