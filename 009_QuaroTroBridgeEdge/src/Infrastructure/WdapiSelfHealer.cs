using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Startup hardening for the scanner's <c>wdapi</c> driver after a dirty shutdown.
/// This service does three things at every boot, all best-effort:
/// <list type="bullet">
///   <item>When the previous launch was a dirty shutdown, sleep for
///   <see cref="ScannerOptions.WdapiPostCrashDrainSleepSeconds"/> (clamped at 60s) before
///   any Norvevo SDK attach so the kernel can reclaim the wdapi handles.</item>
///   <item>Log a preflight presence check of
///   <c>%SystemRoot%\System32\wdapi1140_64.dll</c> so a missing driver is visible in the logs.</item>
///   <item>If <see cref="ScannerOptions.WdapiSelfHealBundledPath"/> points at a bundled copy
///   of the driver and the installed file is missing or a different size, copy the bundled
///   file over the installed one. Failures are logged but never propagate.</item>
/// </list>
/// </summary>
public sealed class WdapiSelfHealer : IHostedService
{
    /// <summary>wdapi driver DLL name.</summary>
    private const string WdapiDllName = "wdapi1140_64.dll";

    private readonly IDirtyShutdownSignal _dirtyShutdown;
    private readonly ScannerOptions _options;
    private readonly ILogger<WdapiSelfHealer> _logger;
    private readonly IWdapiFileGateway _files;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Production DI constructor: real <see cref="IWdapiFileGateway"/> and <c>Task.Delay</c>.
    /// </summary>
    public WdapiSelfHealer(
        IDirtyShutdownSignal dirtyShutdown,
        IOptions<ScannerOptions> options,
        ILogger<WdapiSelfHealer> logger)
        : this(dirtyShutdown, options, logger, new DefaultWdapiFileGateway(), Task.Delay)
    {
    }

    /// <summary>
    /// Test seam: caller-supplied gateway and delay avoid touching the real filesystem
    /// or actually sleeping.
    /// </summary>
    internal WdapiSelfHealer(
        IDirtyShutdownSignal dirtyShutdown,
        IOptions<ScannerOptions> options,
        ILogger<WdapiSelfHealer> logger,
        IWdapiFileGateway files,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        _dirtyShutdown = dirtyShutdown;
        _options = options.Value;
        _logger = logger;
        _files = files;
        _delay = delay;
    }

    /// <summary>
    /// Runs the three startup-hardening concerns in order — drain sleep (if dirty),
    /// presence check, self-heal copy.
    ///
    /// <para>
    /// Unexpected exceptions are logged and swallowed so they cannot abort the host;
    /// <see cref="OperationCanceledException"/> is re-thrown so a host shutdown still
    /// aborts cleanly.
    /// </para>
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The presence check runs before the copy, so it logs the state found at boot rather than
        // the healed state.
        try
        {
            await RunDrainSleepIfDirtyAsync(cancellationToken).ConfigureAwait(false);
            RunPreflightPresenceCheck();
            RunSelfHealCopy();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SC-03: WdapiSelfHealer encountered an unexpected error; continuing startup");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    // ── Per-concern phases (internal so tests can drive them individually) ──

    /// <summary>
    /// If the previous launch was a dirty shutdown, sleep for
    /// <c>clamp(WdapiPostCrashDrainSleepSeconds, 0, 60)</c> seconds. Cancellation during the
    /// sleep propagates to <see cref="StartAsync"/>, which re-throws it.
    /// </summary>
    internal async Task RunDrainSleepIfDirtyAsync(CancellationToken ct)
    {
        if (!_dirtyShutdown.IsDirtyShutdown)
        {
            return;
        }

        // The configured value is bounded to 0–60 seconds. For example, 90 becomes 60, and -5
        // becomes 0, which skips the sleep.
        var clampedSeconds = Math.Clamp(
            _options.WdapiPostCrashDrainSleepSeconds,
            0,
            (int)DrainSleepCeiling.TotalSeconds);

        if (clampedSeconds <= 0)
        {
            _logger.LogDebug(
                "SC-03: dirty-shutdown boot detected but WdapiPostCrashDrainSleepSeconds is 0 — skipping drain sleep");
            return;
        }

        _logger.LogInformation(
            "SC-03: dirty-shutdown boot detected; sleeping {Seconds}s to drain wdapi kernel handles before Norvevo SDK attach",
            clampedSeconds);

        await _delay(TimeSpan.FromSeconds(clampedSeconds), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Logs a Debug-level presence check of <c>%SystemRoot%\System32\wdapi1140_64.dll</c>;
    /// a missing file is logged at Warning.
    /// </summary>
    internal void RunPreflightPresenceCheck()
    {
        var target = _files.System32Path(WdapiDllName);
        if (_files.FileExists(target))
        {
            // If the length read throws, the exception reaches StartAsync's catch, and the
            // self-heal copy is skipped for this boot.
            var size = _files.FileLength(target);
            _logger.LogDebug("SC-03: wdapi preflight — {Path} present ({Size} bytes)", target, size);
            return;
        }

        _logger.LogWarning(
            "SC-03: wdapi preflight — {Path} is missing; Norvevo SDK attach will likely fail until the Norvevo driver is reinstalled",
            target);
    }

    /// <summary>
    /// When <see cref="ScannerOptions.WdapiSelfHealBundledPath"/> is non-empty AND the bundled
    /// file exists AND the installed file is missing OR a different size, copy the
    /// bundled file over the installed one. A copy failure is logged but does not propagate.
    /// </summary>
    internal void RunSelfHealCopy()
    {
        var sourcePath = _options.WdapiSelfHealBundledPath;
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            _logger.LogDebug("SC-03: ScannerOptions.WdapiSelfHealBundledPath empty; skipping self-heal copy");
            return;
        }

        if (!_files.FileExists(sourcePath))
        {
            _logger.LogWarning(
                "SC-03: bundled wdapi path {Path} does not exist; skipping self-heal copy",
                sourcePath);
            return;
        }

        var installedPath = _files.System32Path(WdapiDllName);
        // The source length is read outside the try, so a failure here reaches StartAsync and is
        // logged there, not below.
        var sourceSize = _files.FileLength(sourcePath);
        var installedExists = _files.FileExists(installedPath);
        // The -1 is used only when the installed file is missing; that case always copies.
        var installedSize = installedExists ? _files.FileLength(installedPath) : -1L;

        // Only sizes are compared, so an installed file of the same size but different content is
        // left in place.
        if (installedExists && installedSize == sourceSize)
        {
            _logger.LogDebug("SC-03: installed wdapi matches bundled size ({Size} bytes); no self-heal needed", sourceSize);
            return;
        }

        try
        {
            // Writing into the system folder usually needs administrator rights; a denied copy
            // only logs a warning.
            _files.Copy(sourcePath, installedPath, overwrite: true);
            _logger.LogInformation(
                "SC-03: self-healed {Target} from {Source} ({Size} bytes)",
                installedPath, sourcePath, sourceSize);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "SC-03: self-heal copy to {Target} failed; continuing without overwrite",
                installedPath);
        }
    }

    /// <summary>Upper bound on the drain sleep.</summary>
    private static readonly TimeSpan DrainSleepCeiling = TimeSpan.FromSeconds(60);
}

/// <summary>
/// Default <see cref="IWdapiFileGateway"/>. Wraps
/// <c>Environment.SpecialFolder.System</c>, <c>File.Exists</c>, and <c>File.Copy</c>
/// directly; no caching, no retry.
/// </summary>
internal sealed class DefaultWdapiFileGateway : IWdapiFileGateway
{
    public string System32Path(string fileName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), fileName);

    public bool FileExists(string path) => File.Exists(path);

    /// <summary>
    /// FileInfo.Length throws for a missing file, so callers check FileExists first.
    /// </summary>
    public long FileLength(string path) => new FileInfo(path).Length;

    public void Copy(string source, string destination, bool overwrite) =>
        File.Copy(source, destination, overwrite);
}
