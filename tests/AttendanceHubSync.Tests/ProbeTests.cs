/*
 * Runs the SdkProbe console program in-process and captures what it writes to Console.Out. One
 * test points it at a stub device file and the other at a port where no device answers. The
 * Console collection keeps these tests from running in parallel with other tests that swap the
 * global writer.
 */
namespace AttendanceHub.Sync.Tests;

[Collection("Console")]
public sealed class ProbeTests
{
    /// <summary>
    /// Console.Out is process-wide, so it is restored in finally even when Main throws.
    /// </summary>
    private static async Task<(int Code, string Output)> RunProbeAsync(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            var code = await SdkProbe.Program.Main(args);
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    [Fact]
    public async Task Probe_connects_reads_the_recent_punches_and_recreates_the_session()
    {
        var now = TestDevices.Now;
        var (port, _) = TestDevices.Create("serial=SN-P", "firmware=fw-1",
            TestDevices.Punch("7", now.AddMinutes(-5)), TestDevices.Punch("8", now.AddDays(-3)));

        var (code, output) = await RunProbeAsync("--connect", "127.0.0.1", "--port", port.ToString(), "--validate");

        Assert.Equal(0, code);
        Assert.Contains("Connect_Net=True", output);
        Assert.Contains("\"Serial\": \"SN-P\"", output);
        // count=1: only the punch from five minutes ago is read. The one from three days ago is
        // not counted.
        Assert.Contains("Read status=Success api=ReadGeneralLogData drain=SSR_GetGeneralLogData count=1", output);
        Assert.Contains("RECREATE_OK=True", output);
    }

    [Fact]
    public async Task Probe_reports_a_failed_connect_when_no_device_answers()
    {
        var (code, output) = await RunProbeAsync("--connect", "127.0.0.1", "--port", "1", "--validate");

        // Exit code 0 even though the connect failed; the failure shows up only in the printed
        // output.
        Assert.Equal(0, code);
        Assert.Contains("Connect_Net=False", output);
        Assert.Contains("=== SdkProbe done ===", output);
    }
}
