/*
 * An exception for a failed SDK call that records the API name, the optional last error code, the
 * elapsed milliseconds, the session generation and the owner and worker thread ids, with an
 * optional inner exception.
 */
namespace AttendanceHub.Sync.Domain;

public sealed class ZkSdkException : Exception
{
    public string ApiName { get; }
    public int? LastError { get; }
    public long ElapsedMs { get; }
    public int Generation { get; }
    public int OwnerThreadId { get; }
    public int WorkerThreadId { get; }

    public ZkSdkException(string apiName, string message, int? lastError, long elapsedMs, int generation, int ownerThreadId, int workerThreadId, Exception? inner = null)
        : base(message, inner)
    {
        ApiName = apiName;
        LastError = lastError;
        ElapsedMs = elapsedMs;
        Generation = generation;
        OwnerThreadId = ownerThreadId;
        WorkerThreadId = workerThreadId;
    }
}
