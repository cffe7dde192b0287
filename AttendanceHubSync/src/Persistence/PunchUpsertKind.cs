/*
 * Punch upsert outcomes; Duplicate is kept apart from Rejected and Expired.
 */
namespace AttendanceHub.Sync.Persistence;

public enum PunchUpsertKind
{
    Inserted,
    Duplicate,
    Rejected,
    Expired,
}
