using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Com;

/// <summary>Result of connecting both LIVE and READ zkemkeeper sessions via ComSession.</summary>
public sealed record DualSessionConnectResult(
    string DeviceKey,
    int LiveOwnerThreadId,
    int ReadOwnerThreadId,
    string LiveApartment,
    string ReadApartment,
    int LiveGeneration,
    int ReadGeneration,
    ConnectResult LiveConnect,
    ConnectResult ReadConnect,
    bool RegEventOk,
    string RegEventError);
