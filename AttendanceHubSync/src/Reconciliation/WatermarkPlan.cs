/*
 * Bundles computed watermark state with the fixed rule and open-question text.
 */
namespace AttendanceHub.Sync.Reconciliation;

public sealed record WatermarkPlan(
    WatermarkState State,
    IReadOnlyList<string> Rules,
    IReadOnlyList<string> OpenQuestions);
