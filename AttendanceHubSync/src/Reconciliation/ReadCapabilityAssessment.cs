namespace AttendanceHub.Sync.Reconciliation;

/// <summary>
/// Assessment of a device's read-side capability based on probe results.
/// </summary>
public sealed record ReadCapabilityAssessment(
    string DeviceId,
    DeviceReadCapability Classification,
    string RecommendedPath,
    string Evidence,
    System.DateTimeOffset AssessedAt);
