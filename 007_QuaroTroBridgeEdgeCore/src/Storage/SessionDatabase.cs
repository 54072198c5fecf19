using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public sealed class SessionDatabase : ISessionDatabase
{
    /// <summary>
    /// Serializes the one-time schema bootstrap so concurrent first callers don't run the DDL and
    /// ALTERs at the same time.
    /// </summary>
    private readonly object _bootstrapGate = new();
    private readonly ILocalDbKeyProvider _keyProvider;
    private readonly ILogger<SessionDatabase>? _logger;
    /// <summary>
    /// Set only after the whole bootstrap succeeds. If any step throws, it stays false and the next
    /// EnsureSchema call retries from the start.
    /// </summary>
    private bool _bootstrapped;

    /// <summary>
    /// Table script run on every bootstrap. Every statement uses IF NOT EXISTS, so running it
    /// against an existing database is a no-op for objects already there. It never changes an
    /// existing table's columns, which is why EnsureColumn runs afterwards.
    /// </summary>
    private const string SchemaSql = """

        CREATE TABLE IF NOT EXISTS sessions (
            session_id            TEXT    PRIMARY KEY,
            captured_at_utc       TEXT    NOT NULL,
            verdict               TEXT    NOT NULL,
            scanner_family        TEXT    NOT NULL,
            folder_path           TEXT    NOT NULL,
            id_number             TEXT,
            first_name            TEXT,
            last_name             TEXT,
            sex                   TEXT,
            document_type         TEXT,
            nationality           TEXT,
            date_of_birth         TEXT,
            issuing_state         TEXT,
            is_uploaded           INTEGER NOT NULL DEFAULT 0,
            profile_id            INTEGER,
            name_search           TEXT,
            indexed_at_utc        TEXT    NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now'))
        );

        CREATE TABLE IF NOT EXISTS watch_ban_list (
            list_type                    TEXT    NOT NULL,
            id_number                    TEXT,
            last_name                    TEXT,
            first_name                   TEXT,
            date_of_birth                TEXT,
            reason                       TEXT,
            added_at_utc                 TEXT    NOT NULL,
            added_by                     TEXT,
            retention_days               INTEGER NOT NULL DEFAULT 0,
            is_permanent                 INTEGER NOT NULL DEFAULT 0,
            source_tenant_serial         TEXT,
            source_tenant_display_name   TEXT
        );

        CREATE INDEX IF NOT EXISTS IX_watch_ban_list_type
            ON watch_ban_list(list_type);

        -- Powers the live BAN/WATCH overlay used by
        -- SqliteSessionQueryService.GetRecentForGallery: the gallery card EXISTS
        -- subquery filters watch_ban_list by id_number AND list_type per session row.
        -- Without this composite index a healthy multi-thousand-row ban list scans
        -- linearly per card, which would push a 100-card gallery render into the
        -- hundreds of milliseconds.
        CREATE INDEX IF NOT EXISTS IX_watch_ban_list_id_number_type
            ON watch_ban_list(id_number, list_type);

        CREATE TABLE IF NOT EXISTS profiles (
            profile_id            INTEGER PRIMARY KEY,
            first_name            TEXT,
            last_name             TEXT,
            date_of_birth         TEXT,
            preferred_id_number   TEXT,
            preferred_id_state    TEXT,
            last_seen_utc         TEXT,
            last_seen_serial      TEXT,
            last_seen_station     TEXT,
            synced_at_utc         TEXT    NOT NULL,
            profile_verified      INTEGER
        );

        CREATE INDEX IF NOT EXISTS IX_profiles_last_seen_utc
            ON profiles(last_seen_utc DESC);
        CREATE INDEX IF NOT EXISTS IX_profiles_last_name
            ON profiles(last_name);
        CREATE INDEX IF NOT EXISTS IX_profiles_preferred_id_number
            ON profiles(preferred_id_number);
        CREATE INDEX IF NOT EXISTS IX_profiles_synced_at_utc
            ON profiles(synced_at_utc);

        -- Phase 3 of the SQL-migration plan: per-visitor flags and notes.
        -- Replaces the JSON-per-identity files under
        -- {SessionStorage.BasePath}/user_annotations/{key}.json. The keying
        -- contract is identical (UserAnnotationKey hashes the identity tuple)
        -- so flags created by the JSON store carry forward via the migration
        -- service into these rows. Append-only — no read-modify-write race.
        CREATE TABLE IF NOT EXISTS user_flags (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            annotation_key  TEXT    NOT NULL,
            flag_kind       TEXT    NOT NULL,
            reason          TEXT,
            added_by        TEXT,
            added_at_utc    TEXT    NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_user_flags_key
            ON user_flags(annotation_key, added_at_utc);

        CREATE TABLE IF NOT EXISTS user_notes (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            annotation_key  TEXT    NOT NULL,
            body            TEXT    NOT NULL,
            added_by        TEXT,
            added_at_utc    TEXT    NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_user_notes_key
            ON user_notes(annotation_key, added_at_utc);

        -- Phase 4 of the SQL-migration plan: ML/sample feedback rows that today
        -- live in append-only JSONL files under %ProgramData%\QuaroTro\
        -- fraud_models and fraud_template_samples. Stored as opaque payload_json
        -- so the bytes that go on the wire to the cloud's fraud_feedback_upload
        -- endpoint are *identical* to the legacy JSONL contents — no re-shaping,
        -- no re-casing, no re-quoting. The (channel, uploaded_at_utc) covering
        -- index serves both the per-tick drain and the Phase-5 burn-in cleanup.
        -- The (captured_at_utc) index serves RetentionService's age-based purge.
        CREATE TABLE IF NOT EXISTS fraud_feedback (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            channel         TEXT    NOT NULL,
            jurisdiction    TEXT,
            payload_json    TEXT    NOT NULL,
            captured_at_utc TEXT    NOT NULL,
            uploaded_at_utc TEXT
        );
        CREATE INDEX IF NOT EXISTS IX_fraud_feedback_pending
            ON fraud_feedback(channel, uploaded_at_utc);
        CREATE INDEX IF NOT EXISTS IX_fraud_feedback_age
            ON fraud_feedback(captured_at_utc);

        -- Phase 5 of the SQL-migration plan: burn-in tracker for the one-shot
        -- backfill services. Each phase that renames JSON/JSONL files to
        -- *.migrated stamps a row here once it succeeds; a janitor sweeps the
        -- *.migrated companions after a configurable window has elapsed since
        -- completed_at_utc. The table is keyed by name (a stable string the
        -- migration service itself owns) so a re-stamp on a re-run is an UPSERT.
        CREATE TABLE IF NOT EXISTS migrations (
            name              TEXT PRIMARY KEY,
            completed_at_utc  TEXT NOT NULL
        );

        -- Visitor Notes feature: cloud outbox for note_set.php uploads. Each row
        -- represents one operator-authored note awaiting cloud sync. The cloud
        -- endpoint resolves profile_id server-side from the identity tuple, so
        -- the outbox carries the raw fields the server needs (id_number plus
        -- optional first/last/dob/author). The annotation_key is the same
        -- SHA-256 hash that keys user_notes locally, kept here only so the
        -- sync service can correlate retries with the local note row when
        -- debug-logging without ever logging the identity tuple itself.
        -- attempt_count + last_attempt_utc + last_error let the
        -- NoteSyncHostedService back off retries on persistent server errors.
        CREATE TABLE IF NOT EXISTS cloud_note_outbox (
            id                INTEGER PRIMARY KEY AUTOINCREMENT,
            annotation_key    TEXT    NOT NULL,
            id_number         TEXT,
            first_name        TEXT,
            last_name         TEXT,
            dob               TEXT,
            author            TEXT,
            body              TEXT    NOT NULL,
            created_at_utc    TEXT    NOT NULL,
            attempt_count     INTEGER NOT NULL DEFAULT 0,
            last_attempt_utc  TEXT,
            last_error        TEXT
        );
        CREATE INDEX IF NOT EXISTS IX_cloud_note_outbox_created
            ON cloud_note_outbox(created_at_utc);

        -- Operator-initiated ban/watch adds that succeeded locally but failed
        -- cloud POST. Drained by WatchBanSyncService using the same multipart
        -- contract as WatchBanCloudOperations (no new cloud endpoint).
        CREATE TABLE IF NOT EXISTS cloud_watchban_outbox (
            id                INTEGER PRIMARY KEY AUTOINCREMENT,
            list_type         TEXT    NOT NULL,
            payload_json      TEXT    NOT NULL,
            created_at_utc    TEXT    NOT NULL,
            attempt_count     INTEGER NOT NULL DEFAULT 0,
            last_attempt_utc  TEXT,
            last_error        TEXT
        );
        CREATE INDEX IF NOT EXISTS IX_cloud_watchban_outbox_created
            ON cloud_watchban_outbox(created_at_utc);

        -- Stale optional-update auto-install tracker. Holds at most one row: the
        -- currently-advertised optional Edge version, when it was first seen (drives
        -- the 5-day staleness clock), and the local dates a stale install was last
        -- deferred or failed (same-day back-offs). Replaces the pre-existing in-memory
        -- _lastNotifiedVersion so the clock survives kiosk restarts.
        CREATE TABLE IF NOT EXISTS stale_update_tracker (
            version                   TEXT    PRIMARY KEY,
            first_seen_utc            TEXT    NOT NULL,
            last_deferred_local_date  TEXT,
            last_failed_local_date    TEXT
        );

        -- Post-update health watch: at most one row. Written when an installer is
        -- launched; cleared after the new build survives the health window or a
        -- rollback completes. Drives automatic rollback on crash-spiral.
        CREATE TABLE IF NOT EXISTS post_update_pending (
            from_version     TEXT NOT NULL,
            to_version       TEXT NOT NULL,
            launched_at_utc  TEXT NOT NULL
        );

        -- Versions that failed post-update health and must not be auto-installed
        -- again (loop prevention after rollback).
        CREATE TABLE IF NOT EXISTS blocked_update_versions (
            version          TEXT PRIMARY KEY,
            blocked_at_utc   TEXT NOT NULL
        );

        """;

    /// <summary>
    /// Index script kept separate and run after EnsureColumn. IX_sessions_name_search names a
    /// column that an older sessions table may lack until the ALTER adds it, and creating the index
    /// first would fail on such a database.
    /// </summary>
    private const string SchemaIndexesSql = """

        CREATE INDEX IF NOT EXISTS IX_sessions_captured_at_utc
            ON sessions(captured_at_utc DESC);
        CREATE INDEX IF NOT EXISTS IX_sessions_is_uploaded
            ON sessions(is_uploaded);
        CREATE INDEX IF NOT EXISTS IX_sessions_profile_id
            ON sessions(profile_id);

        -- Phase 1 of the SQL-migration plan: powers SqliteVisitHistoryService.
        -- name_search is LOWER(coalesce(first,'') || ' ' || coalesce(last,''))
        -- populated by SessionIndexWriter at insert time and backfilled for
        -- legacy rows by SessionIndexMigrationService.
        CREATE INDEX IF NOT EXISTS IX_sessions_name_search
            ON sessions(name_search);
        CREATE INDEX IF NOT EXISTS IX_sessions_id_number
            ON sessions(id_number);
        CREATE INDEX IF NOT EXISTS IX_sessions_identity
            ON sessions(last_name, first_name, date_of_birth);

        """;

    /// <summary>
    /// Initializes the SQLitePCL native provider once per process, before any instance can open a
    /// connection.
    /// </summary>
    static SessionDatabase()
    {
        SQLitePCL.Batteries_V2.Init();
    }

    /// <summary>
    /// Uses the machine-wide default path from DefaultDatabasePath.
    /// </summary>
    public SessionDatabase(ILocalDbKeyProvider keyProvider, ILogger<SessionDatabase>? logger)
        : this(DefaultDatabasePath(), keyProvider, logger)
    {
    }

    /// <summary>
    /// Only validates and stores its arguments. The file, folder and schema are not touched until
    /// the first EnsureSchema or OpenConnection.
    /// </summary>
    public SessionDatabase(string databasePath, ILocalDbKeyProvider keyProvider, ILogger<SessionDatabase>? logger = null)
    {
        // A null, empty or whitespace-only path is rejected here rather than failing later inside
        // the SQLite open.
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Database path is required.", nameof(databasePath));
        DatabasePath = databasePath;
        _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        _logger = logger;
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Builds &lt;CommonApplicationData&gt;/QuaroTro/sessions.db. On Windows, CommonApplicationData
    /// is normally the ProgramData folder, so the store is shared by all users of the machine.
    /// </summary>
    public static string DefaultDatabasePath()
    {
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(commonAppData, "QuaroTro", "sessions.db");
    }

    /// <summary>Opens a SQLCipher connection with the resolved raw key and WAL configured.</summary>
    public SqliteConnection OpenConnection()
    {
        // Bootstrap always runs first so callers never see a database without the current tables
        // and columns. After the first success, this is a single flag check.
        EnsureSchema();
        // The returned connection is open and keyed, with busy_timeout and foreign_keys set. The
        // caller must dispose it.
        return OpenInternal();
    }

    public void EnsureSchema()
    {
        // Lock-free fast path for the common case after bootstrap. The second check inside the
        // lock covers a thread that waited while another finished the bootstrap.
        if (_bootstrapped) return;
        lock (_bootstrapGate)
        {
            if (_bootstrapped) return;
            var dir = Path.GetDirectoryName(DatabasePath);
            // A bare file name has no directory part. In that case nothing is created and SQLite
            // resolves the file against the current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // This is the only connection that applies auto_vacuum and WAL. It runs before the
            // table script, so a brand-new file gets incremental auto_vacuum before any table
            // exists.
            using var connection = OpenInternal(applyConcurrencyPragmas: true);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = SchemaSql;
                cmd.ExecuteNonQuery();
            }
            // Retrofits columns onto databases created before these columns existed. name_search
            // and profile_verified already appear in the CREATE statements, so on a fresh file
            // those two calls find the column and return. primary_reason is not in the sessions
            // CREATE, so it is always added by ALTER.
            EnsureColumn(connection, "sessions", "name_search",      "TEXT");
            EnsureColumn(connection, "sessions", "primary_reason",   "TEXT");
            EnsureColumn(connection, "profiles", "profile_verified", "INTEGER");
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = SchemaIndexesSql;
                cmd.ExecuteNonQuery();
            }
            _bootstrapped = true;
            // The auto_vacuum value is read from the live file rather than assumed. SQLite only
            // honours the INCREMENTAL request on a database that has no tables yet (or after a
            // VACUUM), so an older file can still report none.
            _logger?.LogInformation("SQLite session store ready at {Path} (WAL, busy_timeout=5000ms, auto_vacuum={AutoVacuum})",
                DatabasePath, DescribeAutoVacuum(ReadAutoVacuumMode(connection)));
        }
    }

    /// <summary>
    /// Opens a connection and keys it WITHOUT the schema bootstrap. Used by
    /// EnsureSchema itself (bootstrapped is still false there). The
    /// concurrency pragmas (auto_vacuum, journal_mode) are database-wide,
    /// so only the schema-bootstrap connection applies them.
    /// </summary>
    private SqliteConnection OpenInternal(bool applyConcurrencyPragmas = false)
    {
        // ReadWriteCreate lets the first open create the file if it is missing.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using (var keyCmd = connection.CreateCommand())
            {
                keyCmd.CommandText = "PRAGMA key = " + _keyProvider.GetPragmaKeyArgument() + ";";
                keyCmd.ExecuteNonQuery();
            }
            // auto_vacuum and journal_mode are stored in the database file, so setting them once
            // at bootstrap is enough. busy_timeout and foreign_keys are per-connection, which is
            // why both branches set them.
            if (applyConcurrencyPragmas)
            {
                using var cmd = connection.CreateCommand();
                // auto_vacuum=INCREMENTAL, busy_timeout, WAL.
                cmd.CommandText = "PRAGMA auto_vacuum = INCREMENTAL;"
                                + "PRAGMA journal_mode = WAL;"
                                + "PRAGMA busy_timeout = 5000;"
                                + "PRAGMA foreign_keys = ON;";
                // busy_timeout = 5000 makes a statement wait up to 5 seconds on a lock held by
                // another connection before it fails with a busy error.
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA foreign_keys = ON;";
                cmd.ExecuteNonQuery();
            }
            return connection;
        }
        catch
        {
            // Any failure after construction disposes the handle so it doesn't leak. The original
            // exception is rethrown unchanged to the caller.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// <c>PRAGMA auto_vacuum</c> mode of the live database: 0 none,
    /// 1 full, 2 incremental. Returns -1 if the pragma itself failed
    /// (already logged here — callers just log the value). Called at most
    /// once per process lifetime (under <see cref="_bootstrapGate"/>).
    /// </summary>
    internal int ReadAutoVacuumMode(SqliteConnection connection)
    {
        // Runs on the bootstrap connection while the lock is held. A failure here must not abort a
        // bootstrap that has already completed, so errors are logged and turned into -1.
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA auto_vacuum;";
            var result = cmd.ExecuteScalar();
            return result is null ? -1 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not read the live auto_vacuum mode; incremental reclaim may be a no-op");
            return -1;
        }
    }

    /// <summary>
    /// Maps SQLite's numeric auto_vacuum codes to names for the log. -1 and any unexpected value
    /// both become "unknown".
    /// </summary>
    internal static string DescribeAutoVacuum(int mode) => mode switch
    {
        0 => "none",
        1 => "full",
        2 => "incremental",
        _ => "unknown",
    };

    private static void EnsureColumn(SqliteConnection connection, string table, string column, string columnDefinition)
    {
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = $"PRAGMA table_info({table});";
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                // Ordinal 1 of a table_info row is the column name. The match ignores case because
                // SQLite treats column names case-insensitively, so "NAME_SEARCH" already counts
                // as present.
                var name = reader.GetString(1);
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }
        using var add = connection.CreateCommand();
        // The added column takes only the given type, with no default. Existing rows therefore
        // read NULL until something populates them.
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {columnDefinition};";
        add.ExecuteNonQuery();
    }
}
