using Microsoft.Extensions.Logging;

using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Workers;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// The single place that records, in order, what this process will actually do.
///
/// <para><b>Intent.</b> One block of lines carrying every value the supervisor will use, so a misconfigured
/// field announces itself in the host log immediately instead of after a day of no deliveries.</para>
/// </summary>
public static class EffectivePlan
{
    /// <summary>
    /// Emit <c>EFFECTIVE_PLAN</c> for the resolved configuration. The watchdog cadence is fixed, so it is printed
    /// as the constant it is rather than carried through a config record that would have to default it.
    /// </summary>
    public static void Print(
        ILogger log,
        DeviceEndpoint staticDevice,
        DevicesConfig? devicesCfg,
        IReadOnlyList<string> activeDevices,
        UploadConfig? uploadCfg,
        HeartbeatConfig? heartbeatCfg,
        ReadConfig read,
        SupervisorConfig supervisor,
        SdkConfig sdk,
        string dbPath)
    {
        log.LogInformation("EFFECTIVE_PLAN_BEGIN ==========================================");

        if (uploadCfg is not null)
        {
            // new Uri joins the base and path by URI rules, so a base without a trailing slash
            // loses its last segment; the logged endpoint shows the URL those rules give.
            log.LogInformation(
                "EFFECTIVE_PLAN_DELIVERY enabled=YES endpoint={Ep} path={Path} batchSize={B} maxConcurrency={C} pollMs={P} timeoutSec={T} payloadDeviceId={Pd}",
                new Uri(uploadCfg.BaseAddress, uploadCfg.BatchPath), uploadCfg.BatchPath,
                uploadCfg.BatchSize, uploadCfg.MaxConcurrency, uploadCfg.PollingIntervalMs,
                (int)uploadCfg.Timeout.TotalSeconds, uploadCfg.DeviceId);
        }
        else
        {
            log.LogWarning(
                "EFFECTIVE_PLAN_DELIVERY enabled=NO endpoint=(none) — this host is ACQUISITION-ONLY. Punches will be captured to the local ledger and will NOT reach the API/MySQL.");
        }

        // A missing devices config prints as source static with refresh 0, so the line still
        // carries a value for every field.
        log.LogInformation(
            "EFFECTIVE_PLAN_ACQUISITION staticDevice={Dev} source={Src} refreshSec={Ref} activeDevices={N} ids={Ids} commTimeoutSec={T}",
            staticDevice.DeviceId,
            devicesCfg?.Source ?? "static",
            devicesCfg?.RefreshSeconds ?? 0,
            activeDevices.Count,
            activeDevices.Count == 0 ? "(none)" : string.Join(",", activeDevices),
            sdk.CommTimeoutSeconds);

        // The last field is the smaller of the windowed and fallback intervals, e.g. windowed
        // 60000 and fallback 300000 print 60000.
        log.LogInformation(
            "EFFECTIVE_PLAN_CADENCE liveEventMask=1 healthMs={H} windowedReadMs={W} fallbackReadMs={R} fullReconcileMin={F} overlapMin={O} lookbackMin={Lb} effectiveReadWhenWindowValidMs={E}",
            supervisor.HealthIntervalMs, read.WindowedIntervalMs, supervisor.ReadIntervalMs,
            read.FullReconcileMinutes, read.OverlapMinutes, read.LookbackMinutes,
            Math.Min(read.WindowedIntervalMs, supervisor.ReadIntervalMs));

        // Retention days are the code's fixed retention values, not read from configuration.
        log.LogInformation(
            "EFFECTIVE_PLAN_RETENTION db={Db} punchRetentionDays={P} dlqRetentionDays={D} deliveriesAre_PRUNED_FROM_THE_LEDGER_ONLY — pruning never touches the API/MySQL copy",
            dbPath, RetentionPolicy.PunchRetentionDays, (int)LedgerMaintenance.DlqRetention.TotalDays);

        // Poll seconds times the threshold: 30 × 10 prints stallAfterSec=300, the shortest time
        // before the first UPLOAD_STALL.
        log.LogInformation(
            "EFFECTIVE_PLAN_WATCHDOG pollMs={P} stallThresholdSamples={T} stallAfterSec={S} predicate=growth_not_occupancy — raises UPLOAD_STALL if the backlog climbs and nothing drains it",
            (int)DeliveryWatchdog.PollInterval.TotalMilliseconds,
            DeliveryWatchdog.StallThreshold,
            (int)(DeliveryWatchdog.PollInterval.TotalSeconds * DeliveryWatchdog.StallThreshold));

        // A present but disabled heartbeat config gets the same warning as a missing one.
        if (heartbeatCfg is not null && heartbeatCfg.Enabled)
        {
            // The path and the 120s threshold are fixed values, not read from heartbeatCfg.
            log.LogInformation(
                "EFFECTIVE_PLAN_HEARTBEAT enabled=YES path={Path} intervalSec={I} thresholdSec={T} — devices appear online in the panel only while beats arrive",
                HeartbeatReporter.HeartbeatPath,
                heartbeatCfg.IntervalSeconds,
                120);
        }
        else
        {
            log.LogWarning(
                "EFFECTIVE_PLAN_HEARTBEAT enabled=NO — this host will NOT report liveness. Devices will show as offline in the panel and in the monitoring service even while acquisition and delivery are healthy.");
        }

        log.LogInformation("EFFECTIVE_PLAN_END ============================================");
    }
}
