/*
 * Keeps watch and ban list entries in the SQLite table watch_ban_list, one row per entry, each
 * tagged with the text of its list type. PersistListAsync replaces a whole list. UpsertEntryAsync
 * swaps in one entry, matched by ID number or else by name plus birth date. LoadAllAsync reads
 * every list back, and CountAsync counts one list. Each call opens its own connection from the
 * injected database, and both write paths run inside one transaction. Errors other than
 * cancellation are logged and swallowed, so callers never see them: writes leave the table as it
 * was, and reads return whatever they had gathered, or zero.
 */
using System.Data.Common;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public sealed class SqliteWatchBanStore : ISqliteWatchBanStore
{
    private readonly ISessionDatabase _database;
    private readonly ILogger<SqliteWatchBanStore> _logger;

    public SqliteWatchBanStore(
        ISessionDatabase database,
        ILogger<SqliteWatchBanStore> logger)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // The logger is not null-checked, and every call goes through ?., so a null logger only
        // silences the warnings.
        _logger = logger;
    }

    // ---- Persist (whole-list replace) ---------------------------------

    public async Task PersistListAsync(
        WatchBanListType listType,
        IReadOnlyList<WatchBanEntry> entries,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The enum name is the stored key, and ParseListType turns it back on load. A stored name
        // that no longer parses therefore loads as Watch.
        var listKey = listType.ToString();
        try
        {
            using var conn = _database.OpenConnection();
            // The delete and all inserts share this transaction. If anything throws before the
            // commit, disposing the uncommitted transaction rolls it back, so the previous list
            // survives instead of a half-written or empty one.
            using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct)
                .ConfigureAwait(false);

            // Removes every row of this list type. With an empty entries list, the list ends up
            // empty after the commit.
            using (var deleteCmd = conn.CreateCommand())
            {
                deleteCmd.Transaction = tx;
                deleteCmd.CommandText =
                    "DELETE FROM watch_ban_list WHERE list_type = $list_type;";
                deleteCmd.Parameters.AddWithValue("$list_type", listKey);
                await deleteCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            using (var insertCmd = conn.CreateCommand())
            {
                insertCmd.Transaction = tx;
                insertCmd.CommandText =
                    """
                    INSERT INTO watch_ban_list (
                        list_type, id_number, last_name, first_name, date_of_birth, reason,
                        added_at_utc, added_by, retention_days, is_permanent,
                        source_tenant_serial, source_tenant_display_name
                    ) VALUES (
                        $list_type, $id_number, $last_name, $first_name, $date_of_birth, $reason,
                        $added_at_utc, $added_by, $retention_days, $is_permanent,
                        $source_tenant_serial, $source_tenant_display_name
                    );
                    """;

                // Parameters are declared once with their SQLite types and reused for every row.
                // The loop below only changes their values.
                insertCmd.Parameters.Add("$list_type", SqliteType.Text);
                insertCmd.Parameters.Add("$id_number", SqliteType.Text);
                insertCmd.Parameters.Add("$last_name", SqliteType.Text);
                insertCmd.Parameters.Add("$first_name", SqliteType.Text);
                insertCmd.Parameters.Add("$date_of_birth", SqliteType.Text);
                insertCmd.Parameters.Add("$reason", SqliteType.Text);
                insertCmd.Parameters.Add("$added_at_utc", SqliteType.Text);
                insertCmd.Parameters.Add("$added_by", SqliteType.Text);
                insertCmd.Parameters.Add("$retention_days", SqliteType.Integer);
                insertCmd.Parameters.Add("$is_permanent", SqliteType.Integer);
                insertCmd.Parameters.Add("$source_tenant_serial", SqliteType.Text);
                insertCmd.Parameters.Add("$source_tenant_display_name", SqliteType.Text);

                foreach (var entry in entries)
                {
                    insertCmd.Parameters["$list_type"].Value = listKey;
                    insertCmd.Parameters["$id_number"].Value =
                        (object?)entry.IdNumber ?? DBNull.Value;
                    insertCmd.Parameters["$last_name"].Value =
                        (object?)entry.LastName ?? DBNull.Value;
                    insertCmd.Parameters["$first_name"].Value =
                        (object?)entry.FirstName ?? DBNull.Value;
                    // Birth dates are stored as invariant yyyy-MM-dd text. The name-based delete
                    // compares this text for equality, and LoadAllAsync parses it back.
                    insertCmd.Parameters["$date_of_birth"].Value =
                        entry.DateOfBirth.HasValue
                            ? entry.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            : DBNull.Value;
                    insertCmd.Parameters["$reason"].Value =
                        (object?)entry.Reason ?? DBNull.Value;
                    insertCmd.Parameters["$added_at_utc"].Value =
                        SessionIndexWriter.FormatUtc(entry.AddedAtUtc);
                    insertCmd.Parameters["$added_by"].Value =
                        (object?)entry.AddedBy ?? DBNull.Value;
                    insertCmd.Parameters["$retention_days"].Value = entry.RetentionDays;
                    // SQLite has no boolean type, so permanence is stored as 1 or 0. LoadAllAsync
                    // reads any nonzero value as true.
                    insertCmd.Parameters["$is_permanent"].Value = entry.IsPermanent ? 1 : 0;
                    insertCmd.Parameters["$source_tenant_serial"].Value =
                        (object?)entry.SourceTenantSerial ?? DBNull.Value;
                    insertCmd.Parameters["$source_tenant_display_name"].Value =
                        (object?)entry.SourceTenantDisplayName ?? DBNull.Value;

                    await insertCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // Nothing becomes visible until this commit. Cancellation or failure during the
            // inserts leaves the old rows in place.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can stop, while every other error is only
            // logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Failed to persist {ListType} list (count={Count}); local cache stays in-memory only this cycle",
                listType, entries.Count);
        }
    }

    // ---- LoadAll -------------------------------------------------------

    public async Task<IReadOnlyList<WatchBanEntry>> LoadAllAsync(CancellationToken ct)
    {
        // The list is created outside the try block. A failure partway through reading still
        // returns the rows read so far, rather than nothing.
        var entries = new List<WatchBanEntry>();
        try
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                """
                SELECT list_type, id_number, last_name, first_name, date_of_birth, reason,
                       added_at_utc, added_by, retention_days, is_permanent,
                       source_tenant_serial, source_tenant_display_name
                FROM watch_ban_list;
                """;

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Unknown list_type text falls back to Watch instead of failing the row.
                var listType = ParseListType(reader.GetString(0));
                var idNumber = reader.IsDBNull(1) ? null : reader.GetString(1);
                var lastName = reader.IsDBNull(2) ? null : reader.GetString(2);
                var firstName = reader.IsDBNull(3) ? null : reader.GetString(3);

                DateOnly? dob = null;
                // A null or unparseable birth date becomes null, so the entry still loads.
                if (!reader.IsDBNull(4)
                    && DateOnly.TryParse(
                        reader.GetString(4),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedDob))
                {
                    dob = parsedDob;
                }

                var reason = reader.IsDBNull(5) ? null : reader.GetString(5);

                var addedAtUtcRaw = reader.GetString(6);
                // A timestamp that cannot be parsed is replaced with the current time. Such an
                // entry then looks freshly added each time it is loaded.
                var addedAtUtc = ParseUtc(addedAtUtcRaw) ?? DateTime.UtcNow;

                var addedBy = reader.IsDBNull(7) ? null : reader.GetString(7);
                // A null retention loads as 0, and a null permanence flag loads as false. The
                // stored integer is narrowed to int.
                var retentionDays = reader.IsDBNull(8) ? 0 : (int)reader.GetInt64(8);
                var isPermanent = !reader.IsDBNull(9) && reader.GetInt64(9) != 0;
                var sourceTenantSerial = reader.IsDBNull(10) ? null : reader.GetString(10);
                var sourceTenantDisplayName = reader.IsDBNull(11) ? null : reader.GetString(11);

                entries.Add(new WatchBanEntry(
                    IdNumber: idNumber,
                    LastName: lastName,
                    FirstName: firstName,
                    DateOfBirth: dob,
                    ListType: listType,
                    Reason: reason,
                    AddedAtUtc: addedAtUtc,
                    AddedBy: addedBy,
                    RetentionDays: retentionDays,
                    IsPermanent: isPermanent,
                    SourceTenantSerial: sourceTenantSerial,
                    SourceTenantDisplayName: sourceTenantDisplayName));
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Failed to load watch/ban store from SQLite; first-boot seed guard will surface a warning");
        }

        return entries;
    }

    // ---- Upsert a single entry ----------------------------------------

    public async Task UpsertEntryAsync(WatchBanEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The stored row takes the list type from the entry itself, and only rows of that same
        // list type are candidates for replacement.
        var listKey = entry.ListType.ToString();
        try
        {
            using var conn = _database.OpenConnection();
            using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct)
                .ConfigureAwait(false);

            // Existing rows match on the case-insensitive ID number,
            // or on the LastName+FirstName+DOB triple when there is none.
            using (var deleteCmd = conn.CreateCommand())
            {
                deleteCmd.Transaction = tx;
                // The SQL text and the bound parameters are both chosen by the same IdNumber test
                // and must stay in step. The ID form uses only $id_number, and the name form uses
                // $last_name, $first_name and $dob.
                deleteCmd.CommandText = BuildDeleteMatchingSql(entry);
                BindIdentityParameters(deleteCmd, entry);
                // Parameters are named, so binding $list_type after the identity parameters is
                // fine.
                deleteCmd.Parameters.AddWithValue("$list_type", listKey);
                await deleteCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            using (var insertCmd = conn.CreateCommand())
            {
                insertCmd.Transaction = tx;
                insertCmd.CommandText =
                    """
                    INSERT INTO watch_ban_list (
                        list_type, id_number, last_name, first_name, date_of_birth, reason,
                        added_at_utc, added_by, retention_days, is_permanent,
                        source_tenant_serial, source_tenant_display_name
                    ) VALUES (
                        $list_type, $id_number, $last_name, $first_name, $date_of_birth, $reason,
                        $added_at_utc, $added_by, $retention_days, $is_permanent,
                        $source_tenant_serial, $source_tenant_display_name
                    );
                    """;

                // A single row is written, so AddWithValue is enough here, unlike the reused typed
                // parameters in PersistListAsync.
                insertCmd.Parameters.AddWithValue("$list_type", listKey);
                insertCmd.Parameters.AddWithValue("$id_number",
                    (object?)entry.IdNumber ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$last_name",
                    (object?)entry.LastName ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$first_name",
                    (object?)entry.FirstName ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$date_of_birth",
                    entry.DateOfBirth.HasValue
                        ? entry.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : DBNull.Value);
                insertCmd.Parameters.AddWithValue("$reason",
                    (object?)entry.Reason ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$added_at_utc",
                    SessionIndexWriter.FormatUtc(entry.AddedAtUtc));
                insertCmd.Parameters.AddWithValue("$added_by",
                    (object?)entry.AddedBy ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$retention_days", entry.RetentionDays);
                insertCmd.Parameters.AddWithValue("$is_permanent", entry.IsPermanent ? 1 : 0);
                insertCmd.Parameters.AddWithValue("$source_tenant_serial",
                    (object?)entry.SourceTenantSerial ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$source_tenant_display_name",
                    (object?)entry.SourceTenantDisplayName ?? DBNull.Value);

                await insertCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The delete and the insert commit together. A failed insert rolls back the delete
            // too, so the old entry is kept.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Failed to upsert {ListType} entry into SQLite; in-memory cache still authoritative this cycle",
                entry.ListType);
        }
    }

    /// <summary>
    /// An entry with a non-empty ID deletes rows of the same list whose ID matches ignoring case:
    /// an entry ID of AB12 removes a stored ab12. Rows without an ID are not touched by this form,
    /// even when the name matches.
    /// </summary>
    private static string BuildDeleteMatchingSql(WatchBanEntry entry)
    {
        if (!string.IsNullOrEmpty(entry.IdNumber))
        {
            return
                """
                DELETE FROM watch_ban_list
                 WHERE list_type = $list_type
                   AND id_number IS NOT NULL
                   AND LOWER(id_number) = LOWER($id_number);
                """;
        }

        // An entry without an ID only replaces rows that also lack a usable ID, meaning null or
        // blank after trimming. An ID-bearing row is never removed by a name match.
        return
            """
            DELETE FROM watch_ban_list
             WHERE list_type = $list_type
               AND (id_number IS NULL OR TRIM(id_number) = '')
               AND LOWER(COALESCE(last_name, '')) = LOWER($last_name)
               AND LOWER(COALESCE(first_name, '')) = LOWER($first_name)
               AND (($dob IS NULL AND date_of_birth IS NULL)
                    OR date_of_birth = $dob);
            """;
    }

    private static void BindIdentityParameters(SqliteCommand cmd, WatchBanEntry entry)
    {
        if (!string.IsNullOrEmpty(entry.IdNumber))
        {
            cmd.Parameters.AddWithValue("$id_number", entry.IdNumber!);
            return;
        }

        // A null name is bound as an empty string so that it meets the COALESCE in the SQL. An
        // entry with no first name therefore matches stored rows whose first_name is NULL or
        // empty.
        cmd.Parameters.AddWithValue("$last_name", entry.LastName ?? string.Empty);
        cmd.Parameters.AddWithValue("$first_name", entry.FirstName ?? string.Empty);
        cmd.Parameters.AddWithValue("$dob",
            entry.DateOfBirth.HasValue
                ? entry.DateOfBirth.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : DBNull.Value);
    }

    public async Task<int> CountAsync(WatchBanListType listType, CancellationToken ct)
    {
        try
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT COUNT(*) FROM watch_ban_list WHERE list_type = $list_type;";
            cmd.Parameters.AddWithValue("$list_type", listType.ToString());
            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // SQLite returns COUNT(*) as a long, which is narrowed to int here. Any other result
            // shape counts as zero.
            return result switch
            {
                long l => (int)l,
                int i => i,
                _ => 0
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failed count reads as zero, so callers cannot tell an empty list from an
            // unreadable table.
            _logger?.LogDebug(ex, "CountAsync({ListType}) failed; treating as zero for seed-guard purposes", listType);
            return 0;
        }
    }

    /// <summary>
    /// Parsing ignores case, so WATCH loads as Watch. Empty or unknown text also maps to Watch.
    /// </summary>
    private static WatchBanListType ParseListType(string raw)
        => Enum.TryParse<WatchBanListType>(raw, ignoreCase: true, out var parsed)
            ? parsed
            : WatchBanListType.Watch;

    private static DateTime? ParseUtc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts text
        // that has one. A value reading 10:00 with +02:00 becomes 08:00 UTC.
        if (DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            // This marks the result as UTC kind for every parsed value.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return null;
    }
}
