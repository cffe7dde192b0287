/*
 * Tests the COM session layer against stub devices backed by files, on their own ports. The areas
 * covered are dual sessions, read-API probes, the load call each read mode uses, windowing and
 * capping, failure statuses, and events raised on the owner thread with the session generation. A
 * second class checks ComOwnerThread: ordered execution, nested calls, exceptions and timeouts
 * passed back to the caller, and refusal of work from other threads or after disposal.
 */
using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Reconciliation;
using AttendanceHub.Sync.Testing;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Tests;

public sealed class SessionLayerTests
{
    /// <summary>
    /// Initializes, connects and asserts that the connect succeeded. The tests that need event
    /// delivery or a recreate pass sinks: true.
    /// </summary>
    private static async Task<ComSession> ConnectedAsync(int port, bool sinks = false)
    {
        var session = new ComSession("test", "127.0.0.1", port, 1, 5, NullLogger.Instance, sinks);
        await session.InitializeAsync();
        Assert.True((await session.ConnectAsync()).Success);
        return session;
    }

    /// <summary>
    /// The window runs from one hour ago to two minutes ahead, so a punch stamped Now still falls
    /// inside it. Fallback is on unless a test turns it off.
    /// </summary>
    private static AttendanceReadRequest LastHour(AttendanceReadMode mode, int max = 100, bool fallback = true,
        bool tryWindow = false) =>
        new(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMinutes(2), mode, max, fallback, tryWindow);

    [Fact]
    public async Task DualComDevice_connects_both_sessions_on_their_own_owner_threads()
    {
        var (port, _) = TestDevices.Create("serial=SN-D");
        await using var device = new DualComDevice("dev", "127.0.0.1", port, 1, 5);

        var result = await device.ConnectBothAsync();

        Assert.True(result.LiveConnect.Success);
        Assert.True(result.ReadConnect.Success);
        Assert.True(result.RegEventOk);
        // Each session has its own owner thread, so the two ids must differ.
        Assert.NotEqual(result.LiveOwnerThreadId, result.ReadOwnerThreadId);
    }

    [Fact]
    public async Task ReadApiProbeService_probes_each_read_call_and_classifies_the_device()
    {
        var now = TestDevices.Now;
        var (port, _) = TestDevices.Create(TestDevices.Punch("1", now.AddMinutes(-10)), TestDevices.Punch("2", now.AddMinutes(-5)));
        await using var session = await ConnectedAsync(port);
        var service = new ReadApiProbeService(session, "dev");

        var probes = new List<ReadApiProbeResult>();
        foreach (var mode in new[] { AttendanceReadMode.TimeWindow, AttendanceReadMode.NewOnly, AttendanceReadMode.LegacyFull })
            probes.Add(await service.ProbeAsync(mode, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMinutes(2), 100));
        var assessment = await service.AssessAsync(probes);

        Assert.All(probes, p => Assert.True(p.LoadReturned, p.ApiName));
        Assert.All(probes, p => Assert.Equal(2, p.RecordsEnumerated));
        // All three read calls loaded and enumerated both punches, and the service classifies the
        // device as NewArchReadTimeSupported.
        Assert.Equal(DeviceReadCapability.NewArchReadTimeSupported, assessment.Classification);
    }

    [Fact]
    public async Task Phase2TestHarness_long_reads_stay_stable_across_a_recreate()
    {
        var (port, _) = TestDevices.Create(TestDevices.Punch("1", TestDevices.Now.AddMinutes(-3)));
        await using var session = await ConnectedAsync(port, sinks: true);
        var harness = new Phase2TestHarness(session, "dev");

        var result = await harness.RunLongReadStabilityAsync(2, TimeSpan.FromHours(1), 100, includeRecreate: true);

        Assert.Empty(result.Errors);
        // Two samples on generation 1, then the recreate raises the generation to 2.
        Assert.Equal(new[] { 1, 1, 2 }, result.Generations);
        Assert.All(result.Samples, s => Assert.Equal(1, s.RecordsRead));
    }

    [Fact]
    public async Task Reads_use_the_load_call_of_their_mode_and_keep_the_newest_records_inside_the_window()
    {
        var now = TestDevices.Now;
        var (port, path) = TestDevices.Create("serial=SN-R",
            TestDevices.Punch("old", now.AddHours(-3)),
            TestDevices.Punch("a", now.AddMinutes(-30)),
            TestDevices.Punch("b", now.AddMinutes(-20)),
            TestDevices.Punch("c", now.AddMinutes(-10)));
        await using var session = await ConnectedAsync(port);

        // The punch from three hours ago lies outside LastHour, so every mode returns at most a, b
        // and c.
        var legacy = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.LegacyFull));
        var window = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.TimeWindow));
        // Auto uses the windowed ReadTimeGLogData only when tryWindow is set; plain Auto uses
        // ReadGeneralLogData.
        var autoWindow = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.Auto, tryWindow: true));
        var auto = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.Auto));
        var capped = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.LegacyFull, max: 2));

        Assert.Equal(AttendanceReadStatus.Success, legacy.Status);
        Assert.Equal(new[] { "a", "b", "c" }, legacy.Records.Select(r => r.PersonnelCode));
        Assert.Equal(("ReadGeneralLogData", false), (legacy.ApiUsed, legacy.WindowedLoad));
        Assert.Equal(("ReadTimeGLogData", true), (window.ApiUsed, window.WindowedLoad));
        Assert.Equal(3, window.Records.Count);
        Assert.Equal("ReadTimeGLogData", autoWindow.ApiUsed);
        Assert.Equal("ReadGeneralLogData", auto.ApiUsed);
        // A cap of 2 keeps the newest records: b and c, not a and b.
        Assert.Equal(new[] { "b", "c" }, capped.Records.Select(r => r.PersonnelCode));

        // The first NewOnly read returns all three in-window punches. After "d" is appended the
        // next read returns only d, and the third finds nothing new, which gives TrueEmpty.
        var firstNew = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.NewOnly));
        File.AppendAllLines(path, [TestDevices.Punch("d", now.AddMinutes(-1))]);
        var secondNew = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.NewOnly));
        var thirdNew = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.NewOnly));

        Assert.Equal("ReadNewGLogData", firstNew.ApiUsed);
        Assert.Equal(3, firstNew.Records.Count);
        Assert.Equal(new[] { "d" }, secondNew.Records.Select(r => r.PersonnelCode));
        Assert.Equal(AttendanceReadStatus.TrueEmpty, thirdNew.Status);
    }

    [Fact]
    public async Task Reads_report_disconnected_before_connect_and_fail_once_the_device_file_is_gone()
    {
        var (port, path) = TestDevices.Create(TestDevices.Punch("1", TestDevices.Now.AddMinutes(-3)));
        await using (var idle = new ComSession("idle", "127.0.0.1", port, 1, 5, NullLogger.Instance, false))
        {
            await idle.InitializeAsync();
            Assert.Equal(AttendanceReadStatus.Disconnected, (await idle.ReadAttendanceAsync(LastHour(AttendanceReadMode.Auto))).Status);
        }
        await using var session = await ConnectedAsync(port);

        // Deleting the backing file makes every load on this session fail.
        File.Delete(path);
        var noFallback = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.TimeWindow, fallback: false));
        var withFallback = await session.ReadAttendanceAsync(LastHour(AttendanceReadMode.TimeWindow));

        // Without fallback the windowed call fails with LastError -1. With fallback the read moves
        // on to ReadGeneralLogData, which fails too, and the ping afterwards also fails.
        Assert.Equal((AttendanceReadStatus.ReadFailure, "ReadTimeGLogData", (int?)-1),
            (noFallback.Status, noFallback.ApiUsed, noFallback.LastError));
        Assert.Equal((AttendanceReadStatus.ReadFailure, "ReadGeneralLogData"), (withFallback.Status, withFallback.ApiUsed));
        Assert.False(await session.PingAsync());
    }

    [Fact]
    public async Task A_punch_appended_after_RegEvent_is_raised_on_the_owner_thread_with_the_session_generation()
    {
        var (port, path) = TestDevices.Create("serial=SN-E");
        await using var session = await ConnectedAsync(port, sinks: true);
        var received = new List<(RawAttendanceEvent Event, bool OnOwner)>();
        session.AttendanceReceived += e =>
        {
            // Records whether each event arrived on the session's owner thread.
            lock (received) received.Add((e, Environment.CurrentManagedThreadId == session.OwnerThreadId));
        };
        await session.RegEventAsync(1);

        // inOut 1 is expected back as AttendanceState 1 on the raised event.
        File.AppendAllLines(path, [TestDevices.Punch("42", TestDevices.Now, inOut: 1)]);
        Assert.True(await TestDevices.WaitUntilAsync(() => { lock (received) return received.Count == 1; }));
        // The recreate raises the generation, so the second punch arrives with Generation 2.
        await session.RecreateSessionAsync();
        File.AppendAllLines(path, [TestDevices.Punch("43", TestDevices.Now)]);
        Assert.True(await TestDevices.WaitUntilAsync(() => { lock (received) return received.Count == 2; }));

        var (first, firstOnOwner) = received[0];
        Assert.Equal(("42", 1, 1, "OnAttTransactionEx"), (first.PersonnelCode, first.AttendanceState, first.Generation, first.SourceApi));
        Assert.True(firstOnOwner);
        Assert.Equal(("43", 2), (received[1].Event.PersonnelCode, received[1].Event.Generation));
        Assert.Equal(2, session.EventsHandedToOwner);
    }
}

public sealed class ComOwnerThreadTests
{
    [Fact]
    public async Task Work_runs_in_order_on_the_owner_and_its_failures_and_timeouts_reach_the_caller()
    {
        await using var owner = new ComOwnerThread("test", NullLogger.Instance);
        owner.Start();
        var order = new List<int>();

        // Twenty calls queued from the test thread must run one at a time and in the order they
        // were posted.
        var calls = Enumerable.Range(0, 20).Select(i => owner.InvokeAsync(() =>
        {
            owner.AssertOwnerThread("append");
            order.Add(i);
            return i;
        }, "append", TimeSpan.FromSeconds(5))).ToList();
        await Task.WhenAll(calls);
        // The outer call blocks the owner thread on .Result. The nested call still returns 7, so
        // an inner call made from the owner thread cannot be waiting behind the outer one in the
        // queue.
        var nested = await owner.InvokeAsync(() => owner.InvokeAsync(() => 7, "inner", TimeSpan.FromSeconds(1)).Result,
            "outer", TimeSpan.FromSeconds(5));

        Assert.Equal(Enumerable.Range(0, 20), order);
        Assert.Equal(7, nested);
        await Assert.ThrowsAsync<FormatException>(() =>
            owner.InvokeAsync<int>(() => throw new FormatException(), "throws", TimeSpan.FromSeconds(5)));
        // The 50 ms timeout ends before the 1-second sleep does, and the pump must still be alive
        // afterwards.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            owner.InvokeAsync(() => { Thread.Sleep(1000); return 0; }, "slow", TimeSpan.FromMilliseconds(50)));
        Assert.True(owner.PumpAlive);
    }

    [Fact]
    public async Task Off_thread_access_is_counted_and_refused_and_a_stopped_owner_takes_no_work()
    {
        var owner = new ComOwnerThread("test", NullLogger.Instance);
        owner.Start();

        // The test thread is not the owner thread, so the check throws and the violation counter
        // goes up to 1.
        Assert.Throws<InvalidOperationException>(() => owner.AssertOwnerThread("GetDeviceStatus"));
        Assert.Equal(1, owner.CrossThreadAccessViolations);
        await owner.DisposeAsync();

        // Once the owner is disposed, posting reports false and the pump is no longer alive.
        Assert.False(owner.TryPost(() => { }, "late"));
        Assert.False(owner.PumpAlive);
    }
}
