using System.IO;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scoring.Templates;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Once a release migration (user annotations, fraud feedback) has been complete for the burn-in
/// period (Retention:MigrationBurnInDays), the ".migrated" source files it left for rollback are
/// deleted.
/// </summary>
public sealed class MigrationBurnInCleanupService : IHostedService
{
    /// <summary>
    /// Only files ending in .migrated are deleted; other files in the roots are left alone.
    /// </summary>
    private const string MigratedPattern = "*.migrated";

    private readonly MigrationMarkerStore _markers;
    private readonly RetentionOptions _retention;
    private readonly string _sessionBasePath;
    private readonly ILogger<MigrationBurnInCleanupService> _logger;

    public MigrationBurnInCleanupService(
        MigrationMarkerStore markers,
        IOptions<RetentionOptions> retention,
        IOptions<SessionStorageOptions> storage,
        ILogger<MigrationBurnInCleanupService> logger)
    {
        _markers = markers;
        _retention = retention.Value;
        // An empty or blank BasePath falls back to the default session base path.
        _sessionBasePath = string.IsNullOrWhiteSpace(storage.Value.BasePath)
            ? SessionStorageOptions.ResolveDefaultBasePath()
            : storage.Value.BasePath;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Sweeps once per host start, synchronously. Files whose burn-in ends later wait for the
        // next start.
        Sweep("user_annotations", Path.Combine(_sessionBasePath, "user_annotations"));
        // The fraud feedback migration covers two roots, and both are swept under one marker.
        Sweep("fraud_feedback", FraudFeedbackLogStore.DefaultRoot(), FileBasedLayoutSampleStore.DefaultRoot());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void Sweep(string migration, params string[] roots)
    {
        var completed = _markers.GetCompletedAt(migration);
        // With no completion marker, nothing is deleted. With 14 burn-in days, a migration
        // completed 10 days ago waits 4 more.
        if (completed is null || DateTime.UtcNow - completed.Value < TimeSpan.FromDays(_retention.MigrationBurnInDays))
        {
            return;
        }

        // Missing roots are skipped, and subfolders are searched too.
        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(root, MigratedPattern, SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                    _logger.LogInformation("Burn-in over for {Migration}: deleted {File}", migration, file);
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is logged and tried again on the next start.
                    _logger.LogWarning(ex, "Could not delete migrated file {File}", file);
                }
            }
        }
    }
}
