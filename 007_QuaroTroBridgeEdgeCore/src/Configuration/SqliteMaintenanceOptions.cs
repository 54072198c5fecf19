/*
 * Maintenance interval and start-up delay bound from SqliteMaintenance, each limited by a TimeSpan
 * Range attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Periodic local-store maintenance.
/// </summary>
public sealed class SqliteMaintenanceOptions
{
    public const string SectionName = "SqliteMaintenance";

    /// <summary>
    /// Although named in hours, this holds a TimeSpan checked between one minute and thirty days.
    /// </summary>
    [Range(typeof(TimeSpan), "00:01:00", "30.00:00:00")]
    public TimeSpan IntervalHours { get; set; } = TimeSpan.FromHours(24);

    [Range(typeof(TimeSpan), "00:00:00", "1.00:00:00")]
    public TimeSpan StartupDelay { get; set; } = TimeSpan.FromMinutes(30);
}
