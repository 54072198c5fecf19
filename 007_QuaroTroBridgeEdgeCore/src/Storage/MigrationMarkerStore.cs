using System;

namespace QuaroTro.Bridge.Edge.Core.Storage;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Globalization;

/// <summary>
/// Tracks completion state for background re-seeding passes (e.g., a new counter-name added to
/// <see cref="GlobalObservationCounters.ManagedKeys"/>) so an incremental retro-fill doesn't refetch unchanged data.
/// Each named migration runs at most once per install, and subsequent launches short-circuit.
/// </summary>
public sealed class MigrationMarkerStore
{
	private readonly ISessionDatabase _database;
	private readonly ILogger<MigrationMarkerStore> _logger;

	public MigrationMarkerStore(ISessionDatabase database, ILogger<MigrationMarkerStore> logger)
	{
		_database = database ?? throw new ArgumentNullException(nameof(database));
		_logger = logger;
	}

	/// <summary>
	/// An upsert: a later call overwrites the stamp, unlike MarkFirstCompleted, which keeps the
	/// first one.
	/// </summary>
	public void MarkCompleted(string name, DateTime utc)
	{
		ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
		try
		{
			using var connection = _database.OpenConnection();
			using var command = connection.CreateCommand();
			command.CommandText = @"
INSERT INTO migrations (name, completed_at_utc)
VALUES ($name, $ts)
ON CONFLICT(name) DO UPDATE SET completed_at_utc = excluded.completed_at_utc;";
			command.Parameters.AddWithValue("$name", name);
			command.Parameters.AddWithValue("$ts", FormatUtc(utc));
			command.ExecuteNonQuery();
		}
		catch (Exception ex)
		{
			// Failures are only logged, so a missing marker just means the migration runs again on
			// the next launch.
			_logger.LogWarning(ex, "Failed to mark migration {Name} as completed; will retry on next run", name);
		}
	}

	/// <summary>
	/// Stamps the first observed completion time without overwriting any prior stamp, so we can
	/// compare against <see cref="GetCompletedAt"/> later to differentiate "first run" from
	/// "already ran on a previous launch."
	/// </summary>
	public void MarkFirstCompleted(string name, DateTime utc)
	{
		ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
		try
		{
			using var connection = _database.OpenConnection();
			using var command = connection.CreateCommand();
			command.CommandText = @"
INSERT INTO migrations (name, completed_at_utc)
VALUES ($name, $ts)
ON CONFLICT(name) DO NOTHING;";
			command.Parameters.AddWithValue("$name", name);
			command.Parameters.AddWithValue("$ts", FormatUtc(utc));
			command.ExecuteNonQuery();
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to stamp first completion for migration {Name}; will retry on next run", name);
		}
	}

	public DateTime? GetCompletedAt(string name)
	{
		ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
		try
		{
			using var connection = _database.OpenConnection();
			using var command = connection.CreateCommand();
			command.CommandText = "SELECT completed_at_utc FROM migrations WHERE name = $name;";
			command.Parameters.AddWithValue("$name", name);
			// A missing row or a non-text value comes back as null here and is treated as never
			// completed.
			var raw = command.ExecuteScalar() as string;
			if (string.IsNullOrEmpty(raw))
			{
				return null;
			}
			// A stored value that cannot be parsed also yields null, which likewise reads as not
			// completed.
			return DateTime.TryParse(
				raw,
				CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
				out var parsed)
				? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
				: null;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to read migrations row for {Name}", name);
			return null;
		}
	}

	private static string FormatUtc(DateTime value)
	{
		// Unspecified kinds are taken as UTC as they are, not converted; only Local values are
		// shifted.
		var utc = value.Kind switch
		{
			DateTimeKind.Utc => value,
			DateTimeKind.Local => value.ToUniversalTime(),
			_ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
		};
		// Stored with millisecond precision and a Z suffix, for example 2000-01-02T03:04:05.678Z,
		// so the parse above reads it back as UTC.
		return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
	}
}
