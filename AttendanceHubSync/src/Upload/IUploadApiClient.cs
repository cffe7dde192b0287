/*
 * Sends one batch of upload records under a batch id chosen by the caller.
 */
namespace AttendanceHub.Sync.Upload;

public interface IUploadApiClient
{
    Task<UploadHttpResult> UploadBatchAsync(
        string batchId,
        IReadOnlyList<UploadRecord> records,
        CancellationToken cancellationToken = default);
}
