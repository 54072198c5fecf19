/*
 * Starts the kiosk. A few exact command-line flags divert to console helper modes and exit.
 * Otherwise Main sets up Serilog, crash-restart registration and a single-instance check. It then
 * shows a splash while RunStartupInit runs on a thread-pool task to build the host, handle a crash
 * spiral, write the session sentinel and validate activation. The UI thread keeps pumping messages
 * during that task, because init marshals form creation back onto it through splash.Invoke. Init
 * hands its results back through one StartupInitState, which Main reads only after the task
 * completes; Main then runs the activation and EULA gates (either can shut down and exit), wires
 * tray, customer display, readiness and scanner startup, runs the message loop, and ends with a
 * bounded graceful shutdown.
 */
using System.Diagnostics;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace QuaroTro.Bridge.Edge;

internal static class Program
{
    /// <summary>
    /// Starts at 0. TryLaunchCrashRelay swaps it to 1 with Interlocked.Exchange, so if terminating
    /// exceptions arrive on several threads, only the first one can launch the relay for the life
    /// of the process.
    /// </summary>
    private static int _crashRelayLaunched;

    /// <summary>
    /// Environment variable override for the Serilog minimum level.
    /// </summary>
    internal const string LogLevelEnvironmentVariable = "QUAROTRO_LOG_LEVEL";

    /// <summary>
    /// Precedence is the environment variable, then Serilog:MinimumLevel:Default in
    /// appsettings.json, then Information. This runs before Log.Logger exists, so it cannot log; a
    /// read failure travels back in ReadFailure instead. Example: QUAROTRO_LOG_LEVEL=debug gives
    /// Debug from the variable, while "chatty" fails the parse and falls through to the file.
    /// </summary>
    private static LogLevelResolution ResolveMinimumLogLevel()
    {
        if (TryParseLevel(Environment.GetEnvironmentVariable(LogLevelEnvironmentVariable), out var envLevel))
        {
            return new LogLevelResolution(envLevel, LogLevelEnvironmentVariable);
        }

        try
        {
            // A standalone configuration is built because the host does not exist yet. Since the
            // file is optional, a missing file yields a null value rather than an exception;
            // malformed JSON throws and is caught below.
            var configuration = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .Build();

            // The colon-separated key walks nested JSON sections: Serilog, then MinimumLevel, then
            // Default.
            var configuredMinimum = configuration["Serilog:MinimumLevel:Default"];
            if (TryParseLevel(configuredMinimum, out var configLevel))
            {
                return new LogLevelResolution(configLevel, "appsettings.json");
            }
        }
        catch (Exception ex)
        {
            // Even on a read failure the level stays at Information, but the exception is kept so
            // Main can warn about it once the logger is configured.
            return new LogLevelResolution(LogEventLevel.Information, "default", ex);
        }

        return new LogLevelResolution(LogEventLevel.Information, "default");
    }

    /// <summary>
    /// Strict level parse: only a recognized <see cref="LogEventLevel"/> name overrides the default.
    /// An unrecognized value never flips the kiosk into unsolicited verbose logging. Internal for tests.
    /// </summary>
    internal static bool TryParseLevel(string? value, out LogEventLevel level)
    {
        // The out value is set before any return, so callers always get Information when the
        // result is false.
        level = LogEventLevel.Information;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Enum.TryParse also accepts numeric strings. IsDefined keeps only real members: "5"
        // parses to Fatal and is accepted, while "42" parses but is rejected and leaves the
        // Information default.
        if (Enum.TryParse<LogEventLevel>(value, ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed))
        {
            level = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Source is "QUAROTRO_LOG_LEVEL", "appsettings.json" or "default", used only in the startup
    /// log line. ReadFailure is set only when reading appsettings.json threw.
    /// </summary>
    private readonly record struct LogLevelResolution(LogEventLevel Level, string Source, Exception? ReadFailure = null);

    /// <summary>
    /// RunStartupInit writes this on the init task, and Main reads it only after that task has
    /// completed. A null property therefore means init returned early or threw, and Main turns each
    /// missing required value into an InvalidOperationException.
    /// </summary>
    private sealed class StartupInitState
    {
        public IHost? Host { get; set; }

        public BootReadiness? Readiness { get; set; }

        public ShellWindow? MainForm { get; set; }

        public BridgeApplicationContext? AppContext { get; set; }

        public SessionSentinel? SessionSentinel { get; set; }

        public ConfigurationReport? ConfigReport { get; set; }

        /// <summary>
        /// Main and the EULA gate cancel this on every exit. It is the token passed to
        /// ClearSentinelAfterCleanUptimeAsync.
        /// </summary>
        public CancellationTokenSource? CleanUptimeCts { get; set; }

        /// <summary>
        /// Set when serial or machine validation hit a transport failure or threw. Main then shows
        /// the offline overlay and the grace warning check, and init resumes uploads.
        /// </summary>
        public bool StartupValidationOffline { get; set; }

        /// <summary>
        /// Set when the machine check answered but reported failure or UploadAllowed == false. Main
        /// then takes the activation or contact_support branch.
        /// </summary>
        public bool StartupMachineValidateFailed { get; set; }

        public string? StartupMachineValidateMessage { get; set; }

        /// <summary>
        /// Holds the cloud's action, or the value derived in init from the RequiresActivationQr and
        /// RequiresContactSupport flags. Only "contact_support", compared case-insensitively, is
        /// handled specially in Main.
        /// </summary>
        public string? StartupMachineValidateAction { get; set; }

        /// <summary>
        /// When true, init returned before setting SessionSentinel, CleanUptimeCts and
        /// ConfigReport. Main must exit without touching them.
        /// </summary>
        public bool ExitAfterCrashRollback { get; set; }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Helper modes are checked by exact, case-sensitive match before logging, WER registration
        // and the single-instance mutex. A helper process therefore neither takes the mutex nor
        // registers for restart; Environment.Exit ends it with the helper's return code.
        if (Array.Exists(args, static a =>
                string.Equals(a, "--export-portrait-telemetry", StringComparison.Ordinal)))
        {
            Environment.Exit(PortraitTelemetryExportHost.RunFromConsole(args));
        }

        if (Array.Exists(args, static a =>
                string.Equals(a, "--belmeza-aviscan-worker", StringComparison.Ordinal)))
        {
            Environment.Exit(BelmezaAviScanWorkerHost.RunFromConsole());
        }

        if (Array.Exists(args, static a =>
                string.Equals(a, "--belmeza-capture-probe", StringComparison.Ordinal)))
        {
            Environment.Exit(BelmezaCapturePathProbeHost.RunFromConsole(args));
        }

        ProcessLifecycle.Configure();

        // The directory is created up front so the file sink can open its first file. With daily
        // rolling, Serilog inserts a yyyyMMdd stamp before the extension of "bridge-edge-.log".
        var logsDir = ErrorReportingOptions.ResolveDefaultSerilogDirectory();
        Directory.CreateDirectory(logsDir);
        var logPath = Path.Combine(logsDir, "bridge-edge-.log");
        var logLevel = ResolveMinimumLogLevel();

        // The overrides keep Microsoft, System and Polly at Warning or above whatever level was
        // resolved. Retention ends at 14 files or 7 days, whichever comes first. The 32 MiB cap
        // with roll-on-size can split one day into several files, each counting toward the 14.
        // Writes are unbuffered and flushed every 250 ms, so little is lost when the process dies.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(logLevel.Level)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .MinimumLevel.Override("Polly", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                retainedFileTimeLimit: TimeSpan.FromDays(7),
                fileSizeLimitBytes: 32 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                buffered: false,
                flushToDiskInterval: TimeSpan.FromMilliseconds(250),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // A read failure is logged only here, because no logger existed when
        // ResolveMinimumLogLevel ran.
        if (logLevel.ReadFailure is not null)
        {
            Log.Warning(logLevel.ReadFailure, "Could not read the configured Serilog level; using {Level}", logLevel.Level);
        }

        Log.Information(
            "Serilog minimum level {Level} (from {Source}). Set {EnvironmentVariable} to override for one run.",
            logLevel.Level,
            logLevel.Source,
            LogLevelEnvironmentVariable);

        // The registration result is only logged; a failure does not stop startup.
        if (CrashRecovery.RegisterRestart(string.Empty, 0))
        {
            Log.Information("Windows Error Reporting auto-restart registered");
        }
        else
        {
            Log.Warning("Windows Error Reporting auto-restart registration failed — kiosk will not auto-relaunch after a hard crash");
        }

        if (Debugger.IsAttached)
        {
            Log.Information(
                "Debugger attached — WER auto-restart is suppressed by Windows; launch the exe directly or use Ctrl+F5 to test crash recovery");
        }

        // The using keeps the instance alive until Main ends. A second instance returns before the
        // outer try, whose finally would flush the log, so it flushes explicitly here.
        using var singleInstance = new SingleInstance();
        if (!singleInstance.IsFirstInstance)
        {
            Log.Information("Another Bridge.Edge instance is already running — activation signal sent, exiting");
            Log.CloseAndFlush();
            return;
        }

        // Sweep tray icons whose owning process is gone before the host builds
        // and announces a fresh icon — otherwise Windows flashes dead icons
        // beside the live one on every launch.
        TrayIconGhostSweeper.Sweep();

        // Any exception from here on, including a rethrown init fault, is logged as Fatal and Main
        // returns normally; the finally always flushes the log.
        try
        {
            // Runs before the host is built, so services constructed later read whatever the
            // migrations left behind.
            RunConfigPathForwarding();

            // Explicit DpiUnaware before creating any form or splash window.
            var dpiApplied = Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
            Log.Information("High-DPI mode set to DpiUnaware (Bridge48 parity): applied={Applied}", dpiApplied);

            // These must run before any window exists. SetCompatibleTextRenderingDefault throws
            // once the first window has been created, which is why the splash is created only
            // afterwards.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to Application.ThreadException instead of
            // the AppDomain handler. AttachGlobalExceptionHandlers subscribes to both.
            SetUnhandledExceptionMode();

            using var splash = new SplashScreen();
            // Goes from 0 to 1 exactly once. Splash updates from the init thread and the various
            // close paths read it to avoid touching a closed splash.
            var splashClosed = 0;

            // Called from the init thread and from Main. It becomes a no-op once the splash is
            // closed or disposed.
            void UpdateSplashProgress(string message)
            {
                if (Volatile.Read(ref splashClosed) != 0)
                {
                    return;
                }

                if (splash.IsDisposed)
                {
                    return;
                }

                splash.UpdateProgress(message);
            }

            // Any thread may call this. Only the first caller passes the exchange, and a failure
            // to close is logged rather than thrown, so a splash problem never aborts startup.
            void CloseSplashOnce()
            {
                if (Interlocked.Exchange(ref splashClosed, 1) != 0)
                {
                    return;
                }

                try
                {
                    if (!splash.IsDisposed)
                    {
                        splash.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to close splash screen");
                }
            }

            splash.UpdateProgress("Preparing Bridge…");
            // DoEvents lets the splash paint before the blocking work begins.
            splash.Show();
            Application.DoEvents();

            var startupInit = new StartupInitState();
            // Init runs on the thread pool while this thread pumps messages about every 15 ms.
            // Blocking here instead would deadlock, because init calls splash.Invoke and waits for
            // this thread to run the delegate.
            var startupInitTask = Task.Run(() =>
                RunStartupInit(args, singleInstance, splash, UpdateSplashProgress, CloseSplashOnce, startupInit));
            while (!startupInitTask.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }

            // The base exception is rethrown with its original stack trace, not the
            // AggregateException wrapper, so the outer catch logs the real cause.
            if (startupInitTask.IsFaulted)
            {
                var startupFault = startupInitTask.Exception;
                if (startupFault is not null)
                {
                    System.Runtime.ExceptionServices
                        .ExceptionDispatchInfo.Capture(startupFault.GetBaseException()).Throw();
                }
            }

            // In this path the host was built but never started, and CleanUptimeCts was never set,
            // so the null-conditional call disposes nothing.
            if (startupInit.ExitAfterCrashRollback)
            {
                CloseSplashOnce();
                Log.Warning("Exiting after post-update rollback triggered by crash spiral");
                startupInit.Host?.Dispose();
                startupInit.CleanUptimeCts?.Dispose();
                return;
            }

            // Every value init is expected to produce is required here; a missing one means init
            // returned early without setting the rollback flag.
            var host = startupInit.Host ?? throw new InvalidOperationException("Startup init produced no IHost");
            var readiness = startupInit.Readiness ?? throw new InvalidOperationException("Startup init produced no BootReadiness");
            var sessionSentinel = startupInit.SessionSentinel
                ?? throw new InvalidOperationException("Startup init produced no SessionSentinel");
            var configReport = startupInit.ConfigReport
                ?? throw new InvalidOperationException("Startup init produced no ConfigurationReport");
            using var cleanUptimeCts = startupInit.CleanUptimeCts
                ?? throw new InvalidOperationException("Startup init produced no CleanUptime CTS");
            var startupValidationOffline = startupInit.StartupValidationOffline;
            var startupMachineValidateFailed = startupInit.StartupMachineValidateFailed;
            var activatedThisSession = false;

            // The splash is closed first so the modal dialogs that follow are not hidden behind
            // it.
            if (configReport.NeedsActivation || startupMachineValidateFailed)
            {
                CloseSplashOnce();

                // A contact_support answer exits with the cloud's message, or a fallback text when
                // it has none, instead of offering activation. Every deliberate exit uses the same
                // order: cancel clean-uptime, delete the sentinel the guardian was armed with,
                // shut the host down, dispose it.
                if (startupMachineValidateFailed && string.Equals(
                        startupInit.StartupMachineValidateAction,
                        "contact_support",
                        StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        startupInit.StartupMachineValidateMessage ?? "This machine has been deactivated. Contact support.",
                        "Machine validation failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    Log.Warning("Startup machine validate requires contact_support — exiting");
                    cleanUptimeCts.Cancel();
                    sessionSentinel.Delete();
                    ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                    host.Dispose();
                    return;
                }

                // ActivationForm is registered as transient, so this is a fresh form. Any result
                // other than OK, including closing the window, exits.
                var activationForm = host.Services.GetRequiredService<ActivationForm>();
                if (activationForm.ShowDialog() != DialogResult.OK)
                {
                    Log.Information("User cancelled activation — exiting");
                    cleanUptimeCts.Cancel();
                    sessionSentinel.Delete();
                    ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                    host.Dispose();
                    return;
                }

                // Passed to the EULA gate, where it takes part in the grandfathering decision.
                activatedThisSession = true;
            }

            // On false, the gate has already shut down and disposed the host, so Main only
            // returns.
            if (!TryCompleteEulaAcceptanceGate(
                    host, cleanUptimeCts, sessionSentinel, CloseSplashOnce, activatedThisSession))
            {
                return;
            }

            UpdateSplashProgress("Loading user interface…");
            var mainForm = startupInit.MainForm
                ?? throw new InvalidOperationException("Startup init produced no ShellWindow");
            var appContext = startupInit.AppContext
                ?? throw new InvalidOperationException("Startup init produced no BridgeApplicationContext");
            // Scanner startup waits for the first Application.Idle, meaning the UI thread has
            // drained its queue. The modal dialogs shown below also pump messages, so that first
            // Idle can come from one of them rather than from Application.Run.
            var scannerSafeHost = host.Services.GetRequiredService<IScannerSafeHost>();
            var scannerHostStarted = 0;
            // Declared before the local function so the handler can unsubscribe itself.
            EventHandler? onIdle = null;

            void OnFirstDockPaint(object? sender, EventArgs e)
            {
                // The exchange makes the body run once even if Idle fires again before the
                // unsubscribe takes effect.
                if (Interlocked.Exchange(ref scannerHostStarted, 1) != 0)
                {
                    return;
                }

                Application.Idle -= onIdle;
                readiness.MarkDockPainted();
                StartScannerSafeHost(scannerSafeHost, readiness);
            }

            onIdle = OnFirstDockPaint;
            Application.Idle += onIdle;

            void OnActivationRequested(object? sender, EventArgs e)
            {
                host.Services.GetRequiredService<ITrayMenuActions>().BringKioskToForeground();
            }

            // A later launch's activation request is answered by bringing the kiosk forward. The
            // tray actions are resolved anew on each request.
            singleInstance.ActivationRequested += OnActivationRequested;

            // The tray presence is optional (GetService). When it is registered, it is attached to
            // the shell window.
            if (host.Services.GetService<TrayPresence>() is { } trayPresence)
            {
                var trayActions = host.Services.GetRequiredService<ITrayMenuActions>();
                trayPresence.Attach(mainForm, trayActions);
            }

            var customerDisplay = host.Services.GetService<CustomerDisplayPresenter>();
            if (customerDisplay is not null)
            {
                // The customer display attaches on the shell's first Shown. The handler removes
                // itself, so it attaches only once.
                void OnShellShownAttachCustomerDisplay(object? sender, EventArgs e)
                {
                    mainForm.Shown -= OnShellShownAttachCustomerDisplay;
                    customerDisplay.Attach(mainForm);
                }

                mainForm.Shown += OnShellShownAttachCustomerDisplay;
            }

            appContext.ShowInitialSurface();

            // The phase is recorded after the initial surface is shown, so a sentinel left at an
            // earlier phase shows how far startup got.
            sessionSentinel.UpdatePhase("shell_shown");

            // Only an offline startup shows these. Each dialog has its own try, so a failure in
            // the first does not prevent the grace check.
            if (startupValidationOffline)
            {
                try
                {
                    host.Services.GetRequiredService<OfflineModeOverlay>().ShowDialog(mainForm);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to display startup offline-mode prompt");
                }

                // Startup: surface the "approaching offline grace end" notice once when the
                // operator is already offline. We only show it during the explicit startup
                // validation branch above so a normal online launch doesn't get nagged.
                try
                {
                    var graceOptions = host.Services.GetRequiredService<IOptions<ActivationGraceOptions>>().Value;
                    // The warning needs the feature enabled and a positive threshold. Example:
                    // with a threshold of 3 days and 1.5 days of grace remaining, it logs "1.5
                    // days remaining" and shows the overlay; with 4 days remaining, nothing is
                    // shown.
                    if (graceOptions.Enabled && graceOptions.WarnThreshold > TimeSpan.Zero)
                    {
                        var watchdog = host.Services.GetRequiredService<ActivationGraceWatchdog>();
                        var remaining = watchdog.RemainingGrace;
                        if (remaining < graceOptions.WarnThreshold)
                        {
                            Log.Warning(
                                "Offline grace warning shown to operator: {Days:F1} days remaining (threshold {Threshold})",
                                remaining.TotalDays,
                                graceOptions.WarnThreshold);

                            try
                            {
                                var warningOverlay = host.Services.GetRequiredService<OfflineGraceWarningOverlay>()
                                    .Configure(remaining);
                                warningOverlay.ShowDialog(mainForm);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "Failed to display offline-grace warning overlay");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Activation-grace warning gate threw during startup");
                }
            }

            // Resolved now so it is created on the UI thread. The Ready handlers added by init
            // were subscribed earlier and run first, scheduling the splash close and recording the
            // "ready" phase before this overlay is shown.
            var readyOverlay = host.Services.GetRequiredService<ScanReadyOverlay>();

            void OnBootReady()
            {
                try
                {
                    readyOverlay.ShowSafe();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to show ScanReadyOverlay on boot");
                }
            }

            readiness.Ready += OnBootReady;

            try
            {
                // The eager subscription applies only when the registered tray actions are the
                // ShellWindowTrayMenuActions implementation; any failure is logged and startup
                // continues.
                if (host.Services.GetService<ITrayMenuActions>() is ShellWindowTrayMenuActions shellTrayActions)
                {
                    shellTrayActions.EnsureDockVisibilitySubscribed();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ST-17: eager dock-visibility subscription failed");
            }

            try
            {
                // The preference is read from the settings store. Enabling blocks the UI thread
                // until it completes, then the dock's overlay is synced with the new state; any
                // failure leaves the handheld off and startup continues.
                if (host.Services.GetRequiredService<IUserSettingsStore>().Load().HandheldAutoStartOnBoot)
                {
                    host.Services.GetRequiredService<IHandheldScannerController>()
                        .EnableAsync(CancellationToken.None).GetAwaiter().GetResult();
                    host.Services.GetRequiredService<QuickAccessDock>().SyncHandheldOverlayFromTray();
                    Log.Information("Handheld wedge auto-started from HandheldAutoStartOnBoot preference");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Handheld boot auto-start failed");
            }

            var sessionEndingLogger = host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger<SessionEndingMonitor>();
            // Disposed when Main ends. Its callback calls Application.Exit, which ends
            // Application.Run so the normal shutdown path below still runs.
            using var sessionEndingMonitor = new SessionEndingMonitor(
                sessionEndingLogger,
                onSessionEnding: () =>
                {
                    try
                    {
                        Application.Exit();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex,
                            "ST-19: Application.Exit threw during SessionEnding; letting OS finish session-end");
                    }
                });

            // Added before Run so the filter sees every message of the main loop.
            Application.AddMessageFilter(host.Services.GetRequiredService<TouchPanScrollFilter>());
            Application.Run(appContext);

            Log.Information("UI closed — starting graceful shutdown (10s budget)...");
            // Clean-uptime work is cancelled before shutdown begins. The graceful shutdown gets 10
            // seconds, after which the sentinel is deleted and the host disposed; the
            // ApplicationStopping callback from init also deletes the sentinel.
            cleanUptimeCts.Cancel();

            using var shutdownTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            ProcessLifecycle.GracefulShutdownAsync(host, shutdownTimeout.Token).GetAwaiter().GetResult();
            sessionSentinel.Delete();
            host.Dispose();
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so Main returns normally after logging it.
            Log.Fatal(ex, "Bridge.Edge terminated unexpectedly");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Attempts post-update rollback when repeated boots trip the spiral detector.
    /// Returns true when the caller should exit instead of starting the new build.
    /// </summary>
    private static bool TryRollbackAfterCrashSpiral(IHost host)
    {
        try
        {
            // The rollback service is optional. Without it, or if it throws, the method returns
            // false and startup continues through the cool-down. It blocks synchronously, which is
            // acceptable because it runs on the init thread.
            var rollback = host.Services.GetService<IUpdateRollbackService>();
            if (rollback is null)
            {
                return false;
            }

            return rollback.TryRollbackAsync("crash_spiral", CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Post-update rollback after crash spiral threw");
            return false;
        }
    }

    /// <summary>
    /// Runs on the init thread, so sleeping here does not freeze the splash. The remaining time is
    /// recomputed from a fixed deadline, so time spent updating the splash does not stretch the
    /// total. Example with 2.5 s: shows 3s, sleeps 1 s; about 1.5 s left, shows 2s, sleeps 1 s;
    /// about 0.5 s left, shows 1s, sleeps 0.5 s; then exits.
    /// </summary>
    private static void WaitOutCrashSpiralCooldown(CrashRecovery crashRecovery, Action<string> updateSplashProgress)
    {
        var cooldown = crashRecovery.SpiralCooldown;
        if (cooldown <= TimeSpan.Zero)
        {
            return;
        }

        Log.Warning("Crash-spiral cool-down: holding {Seconds}s before starting anyway", cooldown.TotalSeconds);

        var deadline = DateTime.UtcNow + cooldown;
        var remaining = cooldown;
        while (remaining > TimeSpan.Zero)
        {
            updateSplashProgress(
                $"Recovering from repeated restarts — retrying in {Math.Ceiling(remaining.TotalSeconds):0}s…");
            Thread.Sleep(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1));
            remaining = deadline - DateTime.UtcNow;
        }

        Log.Information("Crash-spiral cool-down elapsed; continuing startup");
    }

    /// <summary>
    /// Runs on the thread-pool task, and each result goes into state for Main. The order matters:
    /// build the host, create UI objects on the UI thread, handle the crash spiral before any
    /// service starts, set the dirty-shutdown flag, start the host, then the sentinel and the
    /// guardian, then validate activation.
    /// </summary>
    private static void RunStartupInit(
        string[] args,
        SingleInstance singleInstance,
        SplashScreen splash,
        Action<string> updateSplashProgress,
        Action closeSplashOnce,
        StartupInitState state)
    {
        updateSplashProgress("Loading configuration…");

        // The SingleInstance from Main is registered as the shared instance. ShellWindow is a
        // singleton and also serves as IShellPresenter, so both resolve to the same window.
        var host = Host.CreateDefaultBuilder(args)
            .UseSerilog()
            .ConfigureServices((context, services) =>
            {
                ServiceRegistration.ConfigureServices(context, services);
                services.AddSingleton(singleInstance);
                services.AddSingleton<ShellWindow>();
                services.AddSingleton<IShellPresenter>(sp => sp.GetRequiredService<ShellWindow>());
                services.AddTransient<ActivationForm>();
            })
            .Build();

        // Stored at once so Main can dispose the host even when the crash-rollback path returns
        // early.
        state.Host = host;

        try
        {
            // The probe only changes the splash text; a failure is logged and does not affect
            // startup.
            var postUpdateGuard = host.Services.GetRequiredService<IPostUpdateGuard>();
            var updateOptions = host.Services.GetRequiredService<IOptions<UpdateOptions>>().Value;
            var currentVersion = AutoUpdateService.GetCurrentVersion();
            if (postUpdateGuard.GetPendingIfInWindow(currentVersion, DateTime.UtcNow, updateOptions.PostUpdateHealthWindow) is not null)
            {
                updateSplashProgress("Finishing update…");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Post-update splash status probe failed");
        }

        splash.Invoke((Action)(() =>
        {
            // Resolving these inside Invoke creates their windows on the UI thread that will run
            // the message loop.
            state.MainForm = host.Services.GetRequiredService<ShellWindow>();
            state.AppContext = host.Services.GetRequiredService<BridgeApplicationContext>();
            // The tray icon and the notification service hold UI objects too. Created here, they
            // are not created by the first hosted service that needs them on this init thread,
            // which would give this thread a UI context without a message loop.
            host.Services.GetRequiredService<ITrayMenuActions>();
            host.Services.GetRequiredService<QuaroTro.Bridge.Edge.Notifications.INotificationService>();
        }));

        // Built directly rather than through the container. Main reads it through state to
        // subscribe its own Ready handler and to mark the dock painted.
        var readiness = new BootReadiness(host.Services.GetRequiredService<ILogger<BootReadiness>>());
        state.Readiness = readiness;

        // Ready can fire on any thread. When the splash has a live handle, the close is queued
        // onto its UI thread with BeginInvoke; otherwise it is called directly. InvokeRequired is
        // read in the log only when the splash is not disposed.
        readiness.Ready += () =>
        {
            Log.Information("BootReadiness: Ready fired; scheduling splash close");
            try
            {
                if (splash.IsHandleCreated && !splash.IsDisposed)
                {
                    splash.BeginInvoke(closeSplashOnce);
                }
                else
                {
                    closeSplashOnce();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Readiness handler failed to schedule splash close (IsHandleCreated={IsHandleCreated}, IsDisposed={IsDisposed}, InvokeRequired={InvokeRequired})",
                    splash.IsHandleCreated, splash.IsDisposed,
                    !splash.IsDisposed && splash.InvokeRequired);
            }
        };

        var crashRecovery = host.Services.GetRequiredService<CrashRecovery>();
        // A false return enters the crash-spiral path. A successful rollback ends init before the
        // host starts; otherwise the cool-down runs and ClearSpiralAndRecordBoot is called before
        // startup continues.
        if (!crashRecovery.RecordStartup())
        {
            if (TryRollbackAfterCrashSpiral(host))
            {
                state.ExitAfterCrashRollback = true;
                return;
            }

            WaitOutCrashSpiralCooldown(crashRecovery, updateSplashProgress);
            crashRecovery.ClearSpiralAndRecordBoot();
        }

        // Set before host.Start so hosted services see the flag when they start.
        host.Services.GetRequiredService<DirtyShutdownSignal>().Set(crashRecovery.IsDirtyShutdown);

        updateSplashProgress("Starting background services…");
        // Start runs the hosted services' startup synchronously on this thread. Readiness learns
        // the host is up only after it returns.
        host.Start();
        readiness.MarkHostStarted();

        // Attached once the host is running, because the handlers use the error reporter and relay
        // restarter from the container. A failure before this point reaches Main as a faulted init
        // task.
        AttachGlobalExceptionHandlers(host.Services);

        var sessionSentinel = host.Services.GetRequiredService<SessionSentinel>();
        // The previous session is checked before this run writes its own sentinel, so the check
        // sees what the last run left.
        sessionSentinel.CheckPreviousSessionAsync(CancellationToken.None).GetAwaiter().GetResult();
        sessionSentinel.WriteCurrentSession();
        sessionSentinel.UpdatePhase("host_started");
        state.SessionSentinel = sessionSentinel;

        // Under a debugger the guardian is never armed. Otherwise it is armed with the sentinel's
        // path, and the result is only logged.
        if (Debugger.IsAttached)
        {
            Log.Information("Debugger attached — unclean-exit guardian not armed (F5 must not fight the debugger); use Ctrl+F5 to exercise native-AV recovery");
        }
        else if (host.Services.GetRequiredService<IRelayRestarter>()
                 .ArmUncleanExitGuardian(sessionSentinel.SentinelPath))
        {
            Log.Information("Unclean-exit guardian relay armed — native AV / hard-kill will relaunch when WER cannot");
        }
        else
        {
            Log.Warning("Unclean-exit guardian relay failed to arm — native AV recovery relies on WER only");
        }

        // Any host stop also deletes the sentinel; a failure here is logged, not thrown.
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() =>
        {
            try { sessionSentinel.Delete(); }
            catch (Exception ex)
            {
                Log.Warning(ex, "SessionSentinel.Delete on ApplicationStopping failed");
            }
        });

        // Recording the phase is best effort, and exceptions are swallowed so a Ready handler
        // never throws.
        readiness.Ready += () =>
        {
            try
            {
                sessionSentinel.UpdatePhase("ready");
            }
            catch
            {
            }
        };

        var cleanUptimeCts = new CancellationTokenSource();
        state.CleanUptimeCts = cleanUptimeCts;
        // The returned task is not awaited. Main and the EULA gate cancel the token on each exit,
        // and Main disposes the source through its using.
        crashRecovery.ClearSentinelAfterCleanUptimeAsync(cleanUptimeCts.Token);

        updateSplashProgress("Validating activation…");
        var validator = host.Services.GetRequiredService<ConfigurationValidator>();
        var activationService = host.Services.GetRequiredService<ActivationService>();
        var configReport = validator.Validate();
        var startupUploadAllowance = host.Services.GetRequiredService<IUploadAllowance>();

        // The serial check gets 10 seconds. A transport failure or any throw (including the
        // timeout) keeps the cached activation and marks the startup offline. Only the exact
        // message "Serial validation failed" clears the state and re-runs the validator, so the
        // new report can ask for activation. Any other invalid result changes nothing.
        if (activationService.IsActivated)
        {
            using var serialValidationCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                var serialResult = activationService
                    .ValidateSerialAsync(serialValidationCts.Token)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (!serialResult.IsValid && serialResult.IsTransportFailure)
                {
                    Log.Warning("Serial re-validation transport failure; keeping cached activation (offline-safe)");
                    state.StartupValidationOffline = true;
                }
                else if (!serialResult.IsValid
                         && string.Equals(serialResult.ErrorMessage, "Serial validation failed", StringComparison.Ordinal))
                {
                    Log.Warning("Cloud reports activation is no longer valid — clearing local state");
                    activationService.ClearState();
                    configReport = validator.Validate();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Serial re-validation threw; keeping cached activation (offline-safe)");
                state.StartupValidationOffline = true;
            }

            // The machine check runs only when still activated and online, with a 15-second limit.
            if (activationService.IsActivated && !state.StartupValidationOffline)
            {
                updateSplashProgress("Validating machine registration…");
                using var machineValidationCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                try
                {
                    var machineResult = activationService
                        .ValidateMachineOnlineAsync(machineValidationCts.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();

                    if (machineResult.IsTransportFailure)
                    {
                        Log.Warning("Startup validate.php transport failure; treating as offline-safe");
                        state.StartupValidationOffline = true;
                        startupUploadAllowance.Resume();
                    }
                    else if (!machineResult.Success || machineResult.UploadAllowed == false)
                    {
                        Log.Warning(
                            "Startup validate.php failed: code={ErrorCode} action={Action}",
                            machineResult.ErrorCode ?? "<none>",
                            machineResult.Action ?? "<none>");
                        state.StartupMachineValidateFailed = true;
                        state.StartupMachineValidateMessage = machineResult.ErrorMessage;
                        // The cloud's own action wins. Otherwise the QR flag is checked before
                        // support. Example: Action null with both flags true gives
                        // "scan_activation_qr"; both flags false gives null.
                        state.StartupMachineValidateAction = machineResult.Action
                            ?? (machineResult.RequiresActivationQr ? "scan_activation_qr"
                                : machineResult.RequiresContactSupport ? "contact_support"
                                : null);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Startup validate.php threw; treating as offline-safe");
                    state.StartupValidationOffline = true;
                    startupUploadAllowance.Resume();
                }
            }

            // Covers the serial-offline path, which skips the machine step. On the machine-offline
            // path Resume has already been called once.
            if (state.StartupValidationOffline)
            {
                startupUploadAllowance.Resume();
            }
        }
        else
        {
            // Uploads stay paused until the machine is activated.
            startupUploadAllowance.Pause("awaiting_activation");
        }

        readiness.MarkConfigurationResolved();

        sessionSentinel.UpdatePhase("activation_validated");
        // ConfigReport is written last, so Main's null check on it also catches an init that
        // returned early.
        state.ConfigReport = configReport;
    }

    /// <summary>
    /// Called from the first Idle handler on the UI thread. If creation fails,
    /// MarkScannerLoopStarted is still called before returning; otherwise the orchestrator runs
    /// StartAsync, and its task is not awaited here.
    /// </summary>
    private static void StartScannerSafeHost(IScannerSafeHost scannerSafeHost, BootReadiness readiness)
    {
        try
        {
            scannerSafeHost.EnsureCreated();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ScannerSafeHost.EnsureCreated failed — scanners will be unavailable");
            readiness.MarkScannerLoopStarted();
            return;
        }

        ScannerStartupOrchestrator.RunAsync(
            ct => scannerSafeHost.StartAsync(ct),
            readiness);
    }

    private static void SetUnhandledExceptionMode()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    }

    /// <summary>
    /// Both services come from GetService and may be null; the handlers cope with that. UI-thread
    /// exceptions arrive via ThreadException because of CatchException mode.
    /// </summary>
    private static void AttachGlobalExceptionHandlers(IServiceProvider services)
    {
        var errorReporter = services.GetService<IErrorReporter>();
        var relayRestarter = services.GetService<IRelayRestarter>();

        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "Unhandled UI thread exception");
            ReportToCloud(errorReporter, "UnhandledUIException", e.Exception);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            Log.Fatal(ex, "Unhandled AppDomain exception (terminating={IsTerminating})", e.IsTerminating);
            ReportToCloud(errorReporter, "UnhandledAppDomainException", ex);

            // On a terminating exception with the guardian armed, relaunch is left to the
            // guardian. Otherwise the relay is tried, at most once.
            if (e.IsTerminating)
            {
                if (relayRestarter?.IsUncleanExitGuardianArmed == true)
                {
                    Log.Information(
                        "Terminating exception — unclean-exit guardian will relaunch (session sentinel still present)");
                    return;
                }

                TryLaunchCrashRelay(relayRestarter);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Unobserved task exception");
            ReportToCloud(errorReporter, "UnobservedTaskException", e.Exception);
            // Marking the exception observed stops the runtime from escalating it further.
            e.SetObserved();
        };
    }

    /// <summary>
    /// A null restarter returns without setting the flag. The exchange then allows only the first
    /// caller through, and launch failures are logged, not thrown.
    /// </summary>
    private static void TryLaunchCrashRelay(IRelayRestarter? relayRestarter)
    {
        if (relayRestarter is null)
        {
            return;
        }

        if (Interlocked.Exchange(ref _crashRelayLaunched, 1) != 0)
        {
            return;
        }

        try
        {
            var launched = relayRestarter.LaunchRelay();
            Log.Information(
                "Crash relay restart launched after terminating exception (launched={Launched})",
                launched);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Crash relay restart failed after terminating exception");
        }
    }

    /// <summary>
    /// Returns true to continue startup. Every false path has already cancelled clean-uptime,
    /// deleted the sentinel, shut down and disposed the host. The installed EULA.rtf is hashed with
    /// SHA-256. EulaAcceptancePolicy compares that hash with the stored one and can seed acceptance
    /// for an earlier install before the overlay is shown.
    /// </summary>
    private static bool TryCompleteEulaAcceptanceGate(
        IHost host,
        CancellationTokenSource cleanUptimeCts,
        SessionSentinel sessionSentinel,
        Action closeSplashOnce,
        bool activatedThisSession)
    {
        try
        {
            var eulaPath = Path.Combine(AppContext.BaseDirectory, "EULA.rtf");
            if (!File.Exists(eulaPath))
            {
                Log.Error("EULA.rtf missing from install directory — exiting");
                closeSplashOnce();
                MessageBox.Show(
                    "The End User Agreement file is missing from this install.\r\n\r\n"
                    + "Contact support. Bridge Edge cannot start without it.",
                    "QuaroTro Bridge — End User Agreement Missing",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                cleanUptimeCts.Cancel();
                sessionSentinel.Delete();
                ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                host.Dispose();
                return false;
            }

            string installedHash;
            try
            {
                installedHash = InstallerChecksum.ComputeFileSha256Hex(eulaPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to hash EULA.rtf — exiting");
                closeSplashOnce();
                MessageBox.Show(
                    "Could not verify the End User Agreement on this install.\r\n\r\nContact support.",
                    "QuaroTro Bridge — End User Agreement Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                cleanUptimeCts.Cancel();
                sessionSentinel.Delete();
                ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                host.Dispose();
                return false;
            }

            var eulaStore = host.Services.GetRequiredService<IEulaAcceptanceStore>();
            var accepted = eulaStore.GetAcceptedEulaSha256();

            if (!EulaAcceptancePolicy.NeedsAcceptance(installedHash, accepted))
            {
                Log.Debug("EULA acceptance current; skipping gate");
                return true;
            }

            // The seeded acceptance continues startup even when it cannot be saved; the next start
            // then goes through the same check again.
            if (EulaAcceptancePolicy.ShouldSeedAcceptanceFromPriorInstall(installedHash, accepted, activatedThisSession))
            {
                if (eulaStore.RecordAccepted(installedHash, DateTime.UtcNow))
                {
                    Log.Information("Grandfathered EULA acceptance from pre-in-app-gate install");
                }
                else
                {
                    Log.Warning("Could not persist grandfathered EULA acceptance — retrying on next start");
                }

                return true;
            }

            closeSplashOnce();

            var overlay = host.Services.GetRequiredService<EulaAcceptanceOverlay>();
            // Only OK continues. After OK, saving the acceptance is mandatory, unlike the
            // grandfathering path.
            if (overlay.ShowDialog() != DialogResult.OK)
            {
                Log.Information("Operator did not accept EULA — exiting");
                cleanUptimeCts.Cancel();
                sessionSentinel.Delete();
                ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                host.Dispose();
                return false;
            }

            if (!TryPersistEulaAcceptance(eulaStore, installedHash))
            {
                Log.Error("EULA acceptance could not be persisted — exiting");
                cleanUptimeCts.Cancel();
                sessionSentinel.Delete();
                ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                host.Dispose();
                return false;
            }

            Log.Information("EULA accepted for current install");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "EULA acceptance gate threw — exiting");
            // Cleanup has its own try, since the failure may have happened after the host was
            // already shut down or disposed.
            try
            {
                cleanUptimeCts.Cancel();
                sessionSentinel.Delete();
                ProcessLifecycle.GracefulShutdownAsync(host, CancellationToken.None).GetAwaiter().GetResult();
                host.Dispose();
            }
            catch (Exception cleanupEx)
            {
                Log.Warning(cleanupEx, "Cleanup after EULA gate failure threw");
            }

            return false;
        }
    }

    /// <summary>
    /// Keeps retrying until the store accepts the record. Any button other than Retry, including
    /// closing the box, returns false.
    /// </summary>
    private static bool TryPersistEulaAcceptance(IEulaAcceptanceStore store, string installedHash)
    {
        while (true)
        {
            if (store.RecordAccepted(installedHash, DateTime.UtcNow))
            {
                return true;
            }

            var retry = MessageBox.Show(
                "Bridge could not save your acceptance of the End User Agreement.\r\n\r\n"
                + "The shared QuaroTro folder under ProgramData is not writable by this Windows account. Select Retry to try again, or Cancel to exit and contact support.",
                "QuaroTro Bridge — End User Agreement",
                MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Warning);

            if (retry != DialogResult.Retry)
            {
                return false;
            }
        }
    }

    private static void RunConfigPathForwarding()
    {
        // Both migrations share one try, so if the first throws, the second is skipped for this
        // run.
        try
        {
            ActivationStateStore.MigrateFromLegacyIfNeeded();
            JsonUserSettingsStore.MigrateFromLegacyIfNeeded();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Config path forwarding failed — continuing with existing config");
        }
    }

    /// <summary>
    /// Does nothing without both a reporter and an exception. It blocks until the report is sent,
    /// and swallows its own failures, because it runs inside the global exception handlers.
    /// </summary>
    private static void ReportToCloud(IErrorReporter? reporter, string errorType, Exception? ex)
    {
        if (reporter is null || ex is null)
        {
            return;
        }

        try
        {
            var payload = new ErrorReport(
                ErrorType: errorType,
                Message: ex.Message,
                StackTrace: ex.StackTrace,
                SessionId: null,
                Stage: null,
                TimestampUtc: DateTime.UtcNow,
                Source: "Program.UnhandledHandler");

            reporter.ReportAsync(payload, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception reportEx)
        {
            Log.Warning(reportEx, "Error reporting to cloud failed — app continues normally");
        }
    }
}
