/*
 * Immutable value record pairing a coded configuration message with an error flag.
 */
namespace AttendanceHub.Sync.Configuration;

public sealed record ConfigFinding(bool IsError, string Code, string Message);
