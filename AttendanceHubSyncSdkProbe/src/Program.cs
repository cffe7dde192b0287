/*
 * Reports which zkemkeeper binary this process really uses. It prints the process and OS bitness,
 * then the identity of the System-folder copy (size, version, SHA256, PE machine type) and the
 * InprocServer32 path registered for the COM class. With --connect it also drives a ComSession in
 * order: initialize, connect, register events, dump capability and health as JSON, read recent
 * attendance, optionally recreate the session and read again under --validate, then disconnect.
 * After that it lists the zkem-related modules loaded in the process. The session is disposed in a
 * finally block, and Main returns 0 whenever it completes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AttendanceHub.Sync.SdkProbe;

/// <summary>
/// Proof-only console probe: verifies which zkemkeeper binary the .NET process actually loads,
/// via the CLSID InprocServer32 registry entry, file SHA256/version/PE machine, loaded modules, and
/// (optionally) a live connect/capability probe when --connect is supplied.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole().SetMinimumLevel(LogLevel.Information));
        var logger = loggerFactory.CreateLogger("SdkProbe");

        Console.WriteLine("=== AttendanceHub.Sync SdkProbe ===");
        // Bitness decides which DLL can load: a 64-bit process can only host an x64 in-proc COM
        // server, so compare this line with the PE.Machine value printed below.
        Console.WriteLine($"ProcessId={Environment.ProcessId} Is64BitProcess={Environment.Is64BitProcess} OS64={Environment.Is64BitOperatingSystem}");

        // In a 32-bit process on 64-bit Windows, WOW64 file redirection sends reads of this
        // System32 path to SysWOW64, so the identity printed is that of the copy this process
        // would see.
        PrintFileIdentity(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "zkemkeeper.dll"));
        PrintComRegistration();

        // The live probe needs a value after --connect; if --connect is the last argument, the
        // probe is skipped without a message.
        if (args.Contains("--connect") && Array.IndexOf(args, "--connect") + 1 < args.Length)
        {
            var ip = args[Array.IndexOf(args, "--connect") + 1];
            var port = 4370;
            var pidx = Array.IndexOf(args, "--port");
            // A bad "--port" value keeps 4370.
            if (pidx >= 0 && pidx + 1 < args.Length && int.TryParse(args[pidx + 1], out var parsed)) port = parsed;

            Console.WriteLine($"--- Live capability probe {ip}:{port} ---");
            var session = new ComSession("sdk-probe", ip, port, 1, 5, logger, true);
            try
            {
                await session.InitializeAsync(default);
                var conn = await session.ConnectAsync(default);
                Console.WriteLine($"Connect_Net={conn.Success} lastError={conn.LastError} ms={conn.ElapsedMs} err={conn.Error}");
                if (conn.Success)
                {
                    await session.RegEventAsync(1, default);
                    Console.WriteLine(DumpJson(await session.ProbeCapabilityAsync(default)));
                    Console.WriteLine(DumpJson(await session.GetFunctionalHealthAsync(default)));

                    // The window runs from one hour back to two minutes past now, so records
                    // stamped slightly ahead of the host clock still fall inside it; at most 20
                    // records are requested.
                    var read = await session.ReadAttendanceAsync(new AttendanceReadRequest(
                        Start: DateTimeOffset.UtcNow.AddHours(-1),
                        End: DateTimeOffset.UtcNow.AddMinutes(2),
                        Mode: AttendanceReadMode.Auto,
                        MaxRecords: 20,
                        AllowFallback: true,
                        TryTimeWindow: false), default);
                    Console.WriteLine($"Read status={read.Status} api={read.ApiUsed} drain={read.DrainApiUsed} count={read.Records.Count} err={read.Error}");

                    if (args.Contains("--validate"))
                    {
                        // Recreate the sdk session on the same device and confirm reads still work.
                        var genBefore = session.Generation;
                        Console.WriteLine($"SESSION gen before recreate={genBefore}");
                        await session.RecreateSessionAsync(default);
                        var genAfter = session.Generation;
                        // RECREATE_OK is true only when Generation rose by exactly one, for
                        // example 3 before and 4 after; a larger jump or no change prints False.
                        Console.WriteLine($"SESSION gen after recreate={genAfter} RECREATE_OK={genAfter == genBefore + 1}");
                        var read2 = await session.ReadAttendanceAsync(new AttendanceReadRequest(
                            Start: DateTimeOffset.UtcNow.AddMinutes(-15), End: DateTimeOffset.UtcNow.AddMinutes(2),
                            Mode: AttendanceReadMode.Auto, MaxRecords: 5, AllowFallback: true, TryTimeWindow: false), default);
                        Console.WriteLine($"Read after recreate status={read2.Status} api={read2.ApiUsed} count={read2.Records.Count}");
                    }
                    // Disconnect runs only after a successful connect, but the module proof below
                    // runs either way, so the module list is printed after every connect attempt.
                    await session.DisconnectAsync(default);
                }

                ProveLoadedModule(session);
            }
            finally
            {
                await session.DisposeAsync();
            }
        }

        Console.WriteLine("=== SdkProbe done ===");
        return 0;
    }

    static void PrintFileIdentity(string path)
    {
        Console.WriteLine($"--- File {path} ---");
        if (!File.Exists(path)) { Console.WriteLine("MISSING"); return; }
        var fi = new FileInfo(path);
        // The whole file is read into memory to hash it, and the hex string comes out in upper
        // case.
        var hex = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        Console.WriteLine($"Length={fi.Length} LastWrite={fi.LastWriteTime:o}");
        var v = FileVersionInfo.GetVersionInfo(path);
        Console.WriteLine($"FileVersion={v.FileVersion} Product={v.ProductName}");
        Console.WriteLine("SHA256=" + hex);

        // PE Machine field for x86/x64 proof.
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        // Offset 0x3C of a PE file holds e_lfanew, the offset of the 4-byte "PE\0\0" signature;
        // adding 4 lands on the COFF Machine field, where 0x8664 means AMD64 and 0x14C means i386.
        fs.Position = 0x3C;
        var lfanew = br.ReadInt32();
        fs.Position = lfanew + 4;
        ushort machine = br.ReadUInt16();
        Console.WriteLine($"PE.Machine=0x{machine:X4} ({(machine == 0x8664 ? "x64" : machine == 0x14C ? "x86" : "other")})");
    }

    static void PrintComRegistration()
    {
        Console.WriteLine("--- COM registration ---");
        try
        {
            // Registry redirection applies here: a 32-bit process reading
            // HKLM\SOFTWARE\Classes\CLSID sees the WOW6432Node view, so the path shown is the one
            // COM would resolve for this bitness. A missing key leaves k null and prints MISSING.
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID\{00853A19-BD51-419B-9269-2DABE57EB61F}\InprocServer32");
            // The empty name reads the key's default value, which holds the server DLL path.
            Console.WriteLine("InprocServer32=" + (k?.GetValue("") as string ?? "MISSING"));
            Console.WriteLine("ThreadingModel=" + (k?.GetValue("ThreadingModel") as string ?? "MISSING"));
        }
        catch (Exception ex) { Console.WriteLine("Registry read failed: " + ex.Message); }
    }

    // Proof: which zkem* DLL is actually loaded in this process now?
    static void ProveLoadedModule(ComSession session)
    {
        Console.WriteLine("--- Loaded module proof ---");
        using var self = Process.GetCurrentProcess();
        // Refresh drops any cached process data so the module list includes DLLs loaded by the
        // session.
        self.Refresh();
        foreach (ProcessModule m in self.Modules)
        {
            // Matching is case-insensitive on the module name only, so any DLL whose name contains
            // zkem or plcommpro is reported.
            if (m.ModuleName.Contains("zkem", StringComparison.OrdinalIgnoreCase)
                || m.ModuleName.Contains("zkemsdk", StringComparison.OrdinalIgnoreCase)
                || m.ModuleName.Contains("plcommpro", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"LOADED {m.FileName} size={m.ModuleMemorySize}");
                try
                {
                    // A failure to read or hash one module is caught here so the loop still
                    // reports the others.
                    var bytes = File.ReadAllBytes(m.FileName);
                    var hex = Convert.ToHexString(SHA256.HashData(bytes));
                    var v = FileVersionInfo.GetVersionInfo(m.FileName);
                    Console.WriteLine($"  FileVersion={v.FileVersion} SHA256={hex}");
                }
                catch (Exception ex) { Console.WriteLine("  hash failed: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Indented output keeps the capability and health dumps readable on the console.
    /// </summary>
    static string DumpJson(object o) => JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true });
}
