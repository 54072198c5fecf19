using System.IO;
using QuaroTro.Bridge.Edge.Core.Health;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>Reports an install folder that lost files the kiosk needs to start again.</summary>
public sealed class InstallIntegrityHealthCheck : IHealthCheck
{
    private readonly string _installDirectory;
    private readonly IReadOnlyList<string> _requiredFiles;

    /// <summary>
    /// File names are taken relative to installDirectory. An empty list always reports healthy, as
    /// "0 install files present".
    /// </summary>
    public InstallIntegrityHealthCheck(string installDirectory, IReadOnlyList<string> requiredFiles)
    {
        _installDirectory = installDirectory;
        _requiredFiles = requiredFiles;
    }

    /// <summary>The running executable, the core library, the settings and the agreement.</summary>
    public static InstallIntegrityHealthCheck CreateFromCurrentProcess() => new(
        AppContext.BaseDirectory,
        new[]
        {
            Path.GetFileName(typeof(InstallIntegrityHealthCheck).Assembly.Location),
            Path.GetFileName(typeof(IHealthCheck).Assembly.Location),
            "appsettings.json",
            "EULA.rtf",
        });

    public string Name => "InstallIntegrity";

    public HealthCheckResult Check()
    {
        // Every missing file is collected, not just the first, so one report names all of them.
        var missing = _requiredFiles.Where(f => !File.Exists(Path.Combine(_installDirectory, f))).ToList();
        return missing.Count == 0
            ? HealthCheckResult.Healthy($"{_requiredFiles.Count} install files present")
            : HealthCheckResult.Unhealthy("Install files missing: " + string.Join(", ", missing));
    }
}
