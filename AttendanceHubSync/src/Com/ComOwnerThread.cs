using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Com;

/// <summary>
/// The one thread that owns a COM object. Work is queued and run in order on that thread, because an
/// STA object may only be touched by the thread that created it, and its events arrive only while
/// that thread pumps window messages between work items.
/// </summary>
internal sealed class ComOwnerThread : IAsyncDisposable
{
    private readonly string _name;
    private readonly ILogger _log;
    private readonly ConcurrentQueue<WorkItem> _queue = new();
    private readonly AutoResetEvent _signal = new(false);
    private readonly ManualResetEventSlim _started = new(false);
    private Thread? _thread;
    private volatile bool _stopping;
    private long _crossThreadViolations;
    private long _lastPumpTickMs;
    private long _operationStartedMs;
    private volatile string? _currentOperation;

    public ComOwnerThread(string name, ILogger log)
    {
        _name = name;
        _log = log;
    }

    public int OwnerManagedThreadId { get; private set; }
    public string ApartmentState { get; private set; } = "Stopped";
    public bool IsRunning => _thread is { IsAlive: true } && !_stopping;

    /// <summary>
    /// True while the loop is alive; a long operation keeps it true, since the loop is busy rather
    /// than dead.
    /// </summary>
    public bool PumpAlive => IsRunning;
    public long LastPumpTickMs => Interlocked.Read(ref _lastPumpTickMs);
    public string? CurrentOperation => _currentOperation;
    public long CurrentOperationDurationMs =>
        _currentOperation is null ? 0 : Environment.TickCount64 - Interlocked.Read(ref _operationStartedMs);
    public long CrossThreadAccessViolations => Interlocked.Read(ref _crossThreadViolations);

    public void Start()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "com-owner:" + _name };
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(System.Threading.ApartmentState.STA);
        _thread.Start();
        _started.Wait();
    }

    /// <summary>
    /// Runs <paramref name="body"/> on the owner thread after the work queued before it. A call made on
    /// the owner thread itself runs inline, since queueing it would wait on its own thread forever.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> body, string api, TimeSpan timeout, CancellationToken ct = default)
    {
        if (Environment.CurrentManagedThreadId == OwnerManagedThreadId)
        {
            try { return Task.FromResult(body()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }
        // Continuations leave the owner thread, so an awaiting caller never runs on it by accident.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Enqueue(new WorkItem(api, () =>
            {
                try { tcs.TrySetResult(body()); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            }, ex => tcs.TrySetException(ex))))
            return Task.FromException<T>(new ObjectDisposedException(nameof(ComOwnerThread), $"owner '{_name}' is stopped ({api})"));
        return tcs.Task.WaitAsync(timeout, ct);
    }

    /// <summary>Queues fire-and-forget work; false once the owner is stopping.</summary>
    public bool TryPost(Action action, string context) => Enqueue(new WorkItem(context, () =>
    {
        try { action(); }
        catch (Exception ex) { _log.LogError(ex, "COM_OWNER_POST_FAILED owner={Owner} context={Context}", _name, context); }
    }, _ => { }));

    public void AssertOwnerThread(string api)
    {
        if (Environment.CurrentManagedThreadId == OwnerManagedThreadId) return;
        Interlocked.Increment(ref _crossThreadViolations);
        _log.LogError("COM_CROSS_THREAD_ACCESS owner={Owner} api={Api} ownerTid={OwnerTid} callerTid={CallerTid}",
            _name, api, OwnerManagedThreadId, Environment.CurrentManagedThreadId);
        throw new InvalidOperationException(
            $"{api} called on thread {Environment.CurrentManagedThreadId}, owner thread is {OwnerManagedThreadId}.");
    }

    public async ValueTask DisposeAsync()
    {
        _stopping = true;
        _signal.Set();
        var thread = _thread;
        if (thread is not null && thread.ManagedThreadId != Environment.CurrentManagedThreadId)
            await Task.Run(() => thread.Join(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        FailQueued();
    }

    private bool Enqueue(WorkItem item)
    {
        if (_stopping) return false;
        _queue.Enqueue(item);
        _signal.Set();
        // A stop that raced the enqueue must still fail the item rather than leave it waiting.
        if (_stopping) FailQueued();
        return true;
    }

    private void FailQueued()
    {
        while (_queue.TryDequeue(out var item))
            item.Fail(new ObjectDisposedException(nameof(ComOwnerThread), $"owner '{_name}' stopped before {item.Api} ran"));
    }

    private void Loop()
    {
        OwnerManagedThreadId = Environment.CurrentManagedThreadId;
        var comInitialized = false;
        if (OperatingSystem.IsWindows())
        {
            comInitialized = NativePump.CoInitializeEx(0,
                NativePump.COINIT_APARTMENTTHREADED | NativePump.COINIT_DISABLE_OLE1DDE) >= 0;
            ApartmentState = comInitialized ? "STA" : "MTA";
        }
        else
        {
            // No ole32/user32 here: the loop waits on its queue alone.
            ApartmentState = Thread.CurrentThread.GetApartmentState().ToString();
        }
        _log.LogInformation("COM_OWNER_THREAD_START owner={Owner} ownerTid={Tid} apartment={Apt}",
            _name, OwnerManagedThreadId, ApartmentState);
        _started.Set();
        try
        {
            while (!_stopping)
            {
                Interlocked.Exchange(ref _lastPumpTickMs, Environment.TickCount64);
                while (!_stopping && _queue.TryDequeue(out var item))
                {
                    Interlocked.Exchange(ref _operationStartedMs, Environment.TickCount64);
                    _currentOperation = item.Api;
                    item.Run();
                    _currentOperation = null;
                    if (OperatingSystem.IsWindows()) PumpMessages();
                }
                if (OperatingSystem.IsWindows())
                {
                    NativePump.MsgWaitForMultipleObjectsEx(1, [_signal.SafeWaitHandle.DangerousGetHandle()], 100,
                        NativePump.QS_ALLINPUT, NativePump.MWMO_INPUTAVAILABLE);
                    PumpMessages();
                }
                else
                {
                    _signal.WaitOne(100);
                }
            }
        }
        finally
        {
            FailQueued();
            if (comInitialized) NativePump.CoUninitialize();
            _log.LogInformation("COM_OWNER_THREAD_STOP owner={Owner} ownerTid={Tid}", _name, OwnerManagedThreadId);
        }
    }

    private static void PumpMessages()
    {
        while (NativePump.PeekMessage(out var msg, 0, 0, 0, NativePump.PM_REMOVE))
        {
            NativePump.TranslateMessage(ref msg);
            NativePump.DispatchMessage(ref msg);
        }
    }

    private sealed record WorkItem(string Api, Action Run, Action<Exception> Fail);
}
