/*
 * Punch origins, pinned to the explicit numeric values 0 and 1.
 */
namespace AttendanceHub.Sync.Domain;

public enum PunchSource
{
    Realtime = 0,
    Reconciliation = 1,
}
