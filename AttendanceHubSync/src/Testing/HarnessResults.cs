/*
 * Two immutable positional records carry the outcome of test-harness runs against one device,
 * including thread and apartment details and any collected error messages.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Reconciliation;

namespace AttendanceHub.Sync.Testing;

public sealed record CoexistenceResult(
    string DeviceId, int SessionGeneration, int OwnerThreadId, string Apartment,
    DateTimeOffset StartedAt, DateTimeOffset CompletedAt, long ReadMs,
    AttendanceReadStatus ReadStatus, int ReadRecords,
    int RealtimeDuringRead, int RealtimeTotal, IReadOnlyList<RawAttendanceEvent> RealtimeEvents,
    int SecondReadRecords, int PunchesConfirmedInSecondRead, int DuplicateRealtime, IReadOnlyList<string> Errors);

/// <summary>
/// Generations and Samples are separate lists, so nothing here ties a sample to the generation it
/// was read under.
/// </summary>
public sealed record LongReadStabilityResult(
    string DeviceId, DateTimeOffset StartedAt, DateTimeOffset CompletedAt, int OwnerThreadId, string Apartment,
    IReadOnlyList<int> Generations, IReadOnlyList<NormalizedReadResult> Samples, IReadOnlyList<string> Errors,
    int RealtimeCount);
