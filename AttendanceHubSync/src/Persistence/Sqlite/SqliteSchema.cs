/*
 * Holds the SQLite DDL for the sync store as string constants and groups them into an ordered,
 * versioned migration list. Version 1 builds the punch table with its indexes, the per-device
 * reconcile state table and a dedupe log. Version 2 extends punches with upload-tracking columns,
 * adds an upload lookup index and creates a client dead-letter table. Each entry pairs a version
 * number and name with statements meant to run in the listed order.
 */
namespace AttendanceHub.Sync.Persistence.Sqlite;

internal static class SqliteSchema
{
    /// <summary>
    /// Matches the highest version in Migrations (2); both must change together when a migration is
    /// added.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// Keyed by version, so each version number can be recorded at most once.
    /// </summary>
    public const string CreateSchemaVersion = """
        CREATE TABLE IF NOT EXISTS schema_version (
            version INTEGER NOT NULL PRIMARY KEY,
            applied_at TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Times are stored as TEXT, so SQLite compares them as strings and they sort chronologically
    /// only if every row uses one consistent format.
    /// </summary>
    public const string CreatePunches = """
        CREATE TABLE IF NOT EXISTS punches (
            local_id INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id TEXT NOT NULL,
            personnel_code TEXT NOT NULL,
            punch_time TEXT NOT NULL,
            punch_type INTEGER NOT NULL DEFAULT 0,
            attendance_state INTEGER NOT NULL DEFAULT 0,
            verify_method INTEGER NOT NULL DEFAULT 0,
            work_code INTEGER NOT NULL DEFAULT 0,
            is_invalid INTEGER NOT NULL DEFAULT 0,
            session_generation INTEGER NOT NULL DEFAULT 0,
            source TEXT NOT NULL,
            source_api TEXT NOT NULL DEFAULT '',
            first_seen_at TEXT NOT NULL,
            last_seen_at TEXT NOT NULL,
            occurrence_count INTEGER NOT NULL DEFAULT 1,
            time_status INTEGER NOT NULL DEFAULT 0,
            upload_state TEXT NOT NULL DEFAULT 'Pending',
            upload_attempts INTEGER NOT NULL DEFAULT 0,
            last_upload_error TEXT NULL
        );
        """;

    /// <summary>
    /// Makes a device, person and time triple unique, so inserting the same punch twice fails on
    /// this constraint.
    /// </summary>
    public const string CreatePunchIdentityIndex = """
        CREATE UNIQUE INDEX IF NOT EXISTS ux_punches_identity
            ON punches (device_id, personnel_code, punch_time);
        """;

    /// <summary>
    /// Serves per-device range scans ordered by punch time.
    /// </summary>
    public const string CreatePunchDeviceTimeIndex = """
        CREATE INDEX IF NOT EXISTS ix_punches_device_time
            ON punches (device_id, punch_time);
        """;

    /// <summary>
    /// One row per device; the defaults are 300 seconds (five minutes) of overlap and 120 seconds
    /// of skew tolerance.
    /// </summary>
    public const string CreateWatermarks = """
        CREATE TABLE IF NOT EXISTS device_reconcile_state (
            device_id TEXT NOT NULL PRIMARY KEY,
            last_persisted_punch_time TEXT NULL,
            overlap_seconds INTEGER NOT NULL DEFAULT 300,
            clock_skew_tolerance_seconds INTEGER NOT NULL DEFAULT 120,
            updated_at TEXT NOT NULL,
            last_session_generation INTEGER NULL,
            health_json TEXT NULL
        );
        """;

    /// <summary>
    /// Has no unique constraint, so every observation of a repeated punch gets its own row.
    /// </summary>
    public const string CreateDedupeLog = """
        CREATE TABLE IF NOT EXISTS ingest_dedupe_log (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id TEXT NOT NULL,
            personnel_code TEXT NOT NULL,
            punch_time TEXT NOT NULL,
            source TEXT NOT NULL,
            observed_at TEXT NOT NULL
        );
        """;

    /// <summary>
    /// SQLite's ADD COLUMN has no IF NOT EXISTS form, so these statements fail with a
    /// duplicate-column error if run again on the same database.
    /// </summary>
    public const string AlterPunchesNextRetryAt = "ALTER TABLE punches ADD COLUMN next_retry_at TEXT NULL;";
    public const string AlterPunchesLastAttemptAt = "ALTER TABLE punches ADD COLUMN last_attempt_at TEXT NULL;";
    public const string AlterPunchesLastError = "ALTER TABLE punches ADD COLUMN last_error_code TEXT NULL;";
    public const string AlterPunchesLease = "ALTER TABLE punches ADD COLUMN sending_lease_until TEXT NULL;";
    public const string AlterPunchesServerReceipt = "ALTER TABLE punches ADD COLUMN server_receipt_id TEXT NULL;";
    public const string AlterPunchesAckedAt = "ALTER TABLE punches ADD COLUMN acked_at TEXT NULL;";

    /// <summary>
    /// The leading column lets lookups filter by upload state first, then by retry time.
    /// </summary>
    public const string CreateUploadIndex = """
        CREATE INDEX IF NOT EXISTS ix_punches_upload_state
            ON punches (upload_state, next_retry_at, device_id);
        """;

    /// <summary>
    /// Uses the same identity triple as the punch index, so a given punch can have only one
    /// dead-letter row.
    /// </summary>
    public const string CreateClientDlq = """
        CREATE TABLE IF NOT EXISTS client_dlq (
            local_id INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id TEXT NOT NULL,
            personnel_code TEXT NOT NULL,
            punch_time TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            failure_class TEXT NOT NULL,
            reason TEXT NOT NULL,
            first_seen_at TEXT NOT NULL,
            last_attempt_at TEXT NOT NULL,
            attempts INTEGER NOT NULL DEFAULT 0,
            resolution TEXT NOT NULL DEFAULT 'Open',
            UNIQUE(device_id, personnel_code, punch_time)
        );
        """;

    /// <summary>
    /// Version 2 depends on version 1, since its ALTER statements need the punches table to exist.
    /// </summary>
    public static IReadOnlyList<(int Version, string Name, string[] Statements)> Migrations { get; } =
    [
        (1, "initial",
        [
            CreateSchemaVersion,
            CreatePunches,
            CreatePunchIdentityIndex,
            CreatePunchDeviceTimeIndex,
            CreateWatermarks,
            CreateDedupeLog
        ]),
        (2, "upload_outbox_v2",
        [
            AlterPunchesNextRetryAt,
            AlterPunchesLastAttemptAt,
            AlterPunchesLastError,
            AlterPunchesLease,
            AlterPunchesServerReceipt,
            AlterPunchesAckedAt,
            CreateUploadIndex,
            CreateClientDlq
        ])
    ];
}
