using System.Diagnostics;
using System.Threading.Channels;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AttendanceHub.Sync.Ingestion;

/// <summary>
/// Decouples the COM STA <c>OnAttTransaction</c> callback from SQLite persistence.
///
/// The event handler MUST NOT write: a failed write must never propagate into
/// the thread that owns the device session.
///
/// Events are acquired and timestamped here, buffered in a bounded channel and
/// persisted by one background task. Every persist exception is contained —
/// nothing propagates back into the COM host.
/// </summary>
public sealed class LivePunchIngress : IAsyncDisposable
{
    private readonly ISyncStore _store;
    private readonly string _deviceId;
    private readonly TimeSpan _futureTolerance;
    private readonly TimeSpan _ingestRetention;
    private readonly Channel<NormalizedPunch> _channel;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _pump;

    private long _received;
    private long _persisted;
    private long _duplicates;
    private long _rejected;
    private long _expired;

    public LivePunchIngress(
        ISyncStore store,
        string deviceId,
        TimeSpan futureTolerance,
        int capacity = 1024,
        ILogger? log = null,
        TimeSpan? ingestRetention = null)
    {
        _store = store;
        _deviceId = deviceId;
        _futureTolerance = futureTolerance;
        _ingestRetention = ingestRetention ?? RetentionPolicy.PunchRetention;
        _log = log ?? NullLogger.Instance;
        // DropOldest keeps the writer from blocking the COM thread when the channel is full; the
        // oldest queued punch is discarded to make room and counted as rejected, so FlushAsync's
        // counters still balance.
        _channel = Channel.CreateBounded<NormalizedPunch>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        }, _ => Interlocked.Increment(ref _rejected));
        // The pump starts in the constructor and is the only reader, which matches SingleReader =
        // true.
        _pump = Task.Run(PumpAsync);
    }

    public long Received => Interlocked.Read(ref _received);
    public long Persisted => Interlocked.Read(ref _persisted);
    public long Duplicates => Interlocked.Read(ref _duplicates);
    public long Rejected => Interlocked.Read(ref _rejected);
    public long Expired => Interlocked.Read(ref _expired);

    /// <summary>
    /// Called from the COM STA thread. Returns immediately; never writes SQLite.
    /// </summary>
    public void EnqueueFromCom(RawAttendanceEvent raw, int sessionGeneration)
    {
        try
        {
            // The punch is normalized and timestamped on the calling thread at receipt, so
            // FirstSeenAt reflects arrival time rather than the later write time.
            var normalized = PunchNormalizer.FromRaw(
                raw with { Generation = sessionGeneration }, _deviceId, PunchSource.Realtime,
                DateTimeOffset.UtcNow, _futureTolerance, _ingestRetention);

            // Received is counted before the write; a punch later dropped by DropOldest is counted
            // as rejected.
            Interlocked.Increment(ref _received);

            // With DropOldest, TryWrite normally succeeds even when the channel is full. It
            // returns false only after the writer has been completed during dispose.
            if (!_channel.Writer.TryWrite(normalized))
            {
                // Bounded + DropOldest means the newest surviving event is retained.
                _log.LogWarning("LIVE_INGRESS_DROP device={Device} pin={Pin}", _deviceId, normalized.PersonnelCode);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "LIVE_INGRESS_ENQUEUE_FAILURE device={Device}", _deviceId);
        }
    }

    private async Task PumpAsync()
    {
        var reader = _channel.Reader;
        try
        {
            while (await reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
            {
                while (reader.TryRead(out var punch))
                {
                    // A per-item catch keeps one failed write from ending the pump; that punch is
                    // logged and counted as rejected.
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        var result = await _store.UpsertPunchAsync(punch, _cts.Token).ConfigureAwait(false);
                        sw.Stop();

                        _log.LogInformation(
                            "INGRESS_WRITE device={Device} src={Src} pin={Pin} punch={Punch} firstSeenAt={FS} persistMs={Ms} kind={Kind} queued={Q}",
                            _deviceId, punch.Source, punch.PersonnelCode, punch.PunchTime, punch.FirstSeenAt,
                            sw.ElapsedMilliseconds, result.Kind, _channel.Reader.Count);

                        switch (result.Kind)
                        {
                            case PunchUpsertKind.Inserted: Interlocked.Increment(ref _persisted); break;
                            case PunchUpsertKind.Duplicate: Interlocked.Increment(ref _duplicates); break;
                            case PunchUpsertKind.Expired: Interlocked.Increment(ref _expired); break;
                            // Any result kind other than Inserted, Duplicate or Expired is counted
                            // as a rejection.
                            default:
                                Interlocked.Increment(ref _rejected);
                                _log.LogWarning("LIVE_INGRESS_REJECTED device={Device} reason={R}", _deviceId, result.Reason);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref _rejected);
                        _log.LogError(ex, "LIVE_INGRESS_PERSIST_FAILURE device={Device}", _deviceId);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Wait until everything received so far has been persisted or rejected.</summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Counters are compared as well as the queue length because a punch already taken from
            // the queue may still be in the middle of being written.
            if (_channel.Reader.Count == 0 &&
                Received == Persisted + Duplicates + Rejected + Expired)
            {
                return;
            }

            // If the timeout elapses, the method returns without error even when work is still
            // pending.
            await Task.Delay(25).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The writer is completed first so late COM callbacks fail TryWrite instead of queuing
        // work that will not be written.
        _channel.Writer.TryComplete();
        try
        {
            // The pump drains what is already queued and stops on its own once the completed
            // channel is empty; it is given at most five seconds. Timeout and pump faults are
            // swallowed so dispose always reaches the cancel and the token disposal.
            await _pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch
        {
        }

        await _cts.CancelAsync().ConfigureAwait(false);
        _cts.Dispose();
    }
}
