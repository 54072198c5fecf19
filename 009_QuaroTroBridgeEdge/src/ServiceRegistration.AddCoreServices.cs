using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Contracts;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Notes;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Http;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Views;
using QuaroTro.Bridge.Edge.Views.Settings;
using QuaroTro.Bridge.Edge.Views.Settings.Panes;

namespace QuaroTro.Bridge.Edge;

public static partial class ServiceRegistration
{
    /// <summary>
    /// Values read straight from configuration in this method are snapshots taken once; the
    /// factories below close over them, so they do not follow later configuration reloads the way
    /// the Configure registrations do.
    /// </summary>
    public static IServiceCollection AddCoreServices(
        this IServiceCollection services,
        HostBuilderContext context)
    {

        // Configuration
        services.Configure<ScannerOptions>(context.Configuration.GetSection("Scanners"));
        services.Configure<SessionStorageOptions>(opts =>
        {
            // Binding runs first so the user settings file below can overwrite BasePath; a missing
            // file, unreadable file or blank SessionStoragePath keeps the bound value.
            context.Configuration.GetSection("SessionStorage").Bind(opts);

            // UserSettings.SessionStoragePath (edited from the Settings → Storage page)
            // wins over the SessionStorage:BasePath appsettings default.
            try
            {
                var userSettingsPath = ResolveUserSettingsPath(context.Configuration);
                if (File.Exists(userSettingsPath))
                {
                    using var stream = File.OpenRead(userSettingsPath);
                    // Property names match in any casing. A JSON document of just null
                    // deserializes to null, hence the null-conditional check below.
                    var userSettings = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(
                        stream,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (!string.IsNullOrWhiteSpace(userSettings?.SessionStoragePath))
                    {
                        opts.BasePath = userSettings.SessionStoragePath;
                    }
                }
            }
            catch
            {
                // Best effort: the appsettings SessionStorage:BasePath set above
                // is the fallback.
            }
        });

        services.Configure<IntegrityOptions>(context.Configuration.GetSection("Integrity"));

        // M500 options bind from the per-machine appsettings "M500" section.
        services.Configure<M500Options>(context.Configuration.GetSection("M500"));

        // These snapshots are passed straight into constructors rather than through IOptions.
        var integrityOptions = context.Configuration.GetSection("Integrity").Get<IntegrityOptions>() ?? new IntegrityOptions();
        var visionOpts = context.Configuration.GetSection("Vision").Get<VisionOptions>() ?? new VisionOptions();
        // Read from configuration, with CommonApplicationData\QuaroTro\Sessions as the fallback,
        // then overridden below by UserSettings.SessionStoragePath when set; both SessionPersister
        // and DiskSpaceHealthCheck receive this value.
        var sessionBasePath = context.Configuration.GetSection("SessionStorage")["BasePath"]
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QuaroTro", "Sessions");
        var userSettingsStorePath = ResolveUserSettingsPath(context.Configuration);
        UserSettings scannerUserSettings;
        try
        {
            // Any load failure falls back to a default UserSettings, so a corrupt or unreadable
            // file never stops startup.
            scannerUserSettings = JsonUserSettingsStore.LoadOrDefault(userSettingsStorePath);
        }
        catch
        {
            scannerUserSettings = new UserSettings();
        }

        if (!string.IsNullOrWhiteSpace(scannerUserSettings?.SessionStoragePath))
        {
            sessionBasePath = scannerUserSettings.SessionStoragePath;
        }

        // Configurable timeout for installer downloads (default 60 minutes).
        var installerDownloadTimeout = TimeSpan.FromMinutes(60);
        var timeoutSection = context.Configuration.GetSection("ResilientHttp:InstallerDownloadTimeoutMinutes");
        // Only a whole number of minutes is accepted; a missing or non-integer value keeps the
        // 60-minute default. HttpClient.Timeout rejects zero and negative spans, so a configured
        // value must be at least 1.
        if (timeoutSection.Exists() && int.TryParse(timeoutSection.Value, out var configuredTimeoutMinutes))
        {
            installerDownloadTimeout = TimeSpan.FromMinutes(configuredTimeoutMinutes);
        }

        // Imaging, face detection, session index and persistence
        services.AddSingleton<IImageNormalizer, OpenCvImageNormalizer>();
        services.AddSingleton<IScannerOrientationDetector, OpenCvScannerOrientationDetector>();
        // The detector gets the Vision snapshot taken above, not IOptions<VisionOptions>.
        services.AddSingleton<IFaceDetector, DnnFaceDetector>(sp =>
            new DnnFaceDetector(sp.GetRequiredService<ILogger<DnnFaceDetector>>(), visionOpts));
        services.AddSingleton<IPortraitCandidateGate>(sp =>
            new PortraitCandidateGate(

                sp.GetRequiredService<IFaceDetector>(),
                visionOpts,
                sp.GetRequiredService<ILogger<PortraitCandidateGate>>()));
        services.AddSingleton<IImageGeometryProcessor, OpenCvImageGeometryProcessor>();
        services.AddSingleton<ISessionIndexWriter, SessionIndexWriter>();

        // SessionPersister needs ISessionStore, and SessionStore needs ICloudClient. Resolving the
        // persister therefore also builds the cloud client and runs its bootstrap-secret check.
        services.AddSingleton<ISessionPersister>(sp => new SessionPersister(
            sessionBasePath,
            sp.GetRequiredService<ILogger<SessionPersister>>(),
            sp.GetRequiredService<ISessionIndexWriter>(),
            sp.GetRequiredService<ISessionStore>(),
            sp.GetRequiredService<IOptionsMonitor<PostUploadCleanupOptions>>()

        ));

        // Standalone mode: text-only drop poster.
        services.AddHttpClient<IStandaloneDropPoster, StandaloneDropPoster>()
            .AddStandardResilienceHandler();

        // Settings panes: resolves the pane for a category and wraps it in a dialog.
        services.AddSingleton<Func<SettingsCategory, SettingsPaneDialog?>>(sp => category =>
        {
            // Each call resolves the pane and wraps it in a new dialog. An unknown category yields
            // null, so callers must handle getting no dialog.
            SettingsPane? pane = category switch
            {
                SettingsCategory.SyncUpload => sp.GetRequiredService<SyncUploadPane>(),
                SettingsCategory.Storage => sp.GetRequiredService<StoragePane>(),
                SettingsCategory.Scanner => sp.GetRequiredService<ScannerPane>(),
                SettingsCategory.Display => sp.GetRequiredService<DisplayPane>(),
                SettingsCategory.OcrFraud => sp.GetRequiredService<OcrFraudPane>(),
                SettingsCategory.Security => sp.GetRequiredService<SecurityPane>(),
                SettingsCategory.Maintenance => sp.GetRequiredService<MaintenancePane>(),
                SettingsCategory.Health => sp.GetRequiredService<HealthPane>(),
                SettingsCategory.System => sp.GetRequiredService<SystemPane>(),
                _ => null,
            };

            // ActivatorUtilities passes the pane as the explicit argument and fills the remaining
            // constructor parameters from the container.
            return pane is not null
                ? ActivatorUtilities.CreateInstance<SettingsPaneDialog>(sp, pane)
                : null;
        });

        // Cloud
        // Resilient HTTP client for long-running downloads (e.g., installer downloads).
        // Follows redirects; timeout configurable via ResilientHttp:InstallerDownloadTimeoutMinutes.
        services.AddHttpClient("ResilientDownload", client =>
        {
            // Captured when services are registered, so a changed setting applies only when the
            // host is built again.
            client.Timeout = installerDownloadTimeout;
        })
        .ConfigurePrimaryHttpMessageHandler(_ => new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
        });

        // Built on first resolution, so a missing bootstrap secret surfaces then. It appears as an
        // InvalidOperationException in whichever service first needs ICloudClient, not during
        // registration.
        services.AddSingleton<ICloudClient>(sp =>
        {
            var cloudSection = sp.GetRequiredService<IConfiguration>().GetSection("Cloud");
            var cloudUrl = cloudSection["BaseUrl"]
                ?? Environment.GetEnvironmentVariable("CLOUD_URL")
                ?? "http://localhost:8787";
            // The HTTP listener binds shareable by default; configurable to restore strict binding.
            var useShareableListener = cloudSection.GetValue("ShareableHttpListener", true);
            var authSection = sp.GetRequiredService<IConfiguration>().GetSection("Auth");

            // An empty Auth:BootstrapSecret is not null, so it does not fall through to the
            // environment variable; it fails the whitespace check below instead.
            var bootstrapSecret = authSection["BootstrapSecret"] ?? Environment.GetEnvironmentVariable("VENUE_BOOTSTRAP_SECRET");
            if (string.IsNullOrWhiteSpace(bootstrapSecret))
            {
                throw new InvalidOperationException("Loader bootstrap secret is required. Configure Auth:BootstrapSecret or VENUE_BOOTSTRAP_SECRET.");
            }

            // An unnamed client from the factory; its 30-second timeout and Authorization header
            // apply to this instance only.
            var bootstrapClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient();
            bootstrapClient.Timeout = TimeSpan.FromSeconds(30);
            bootstrapClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(bootstrapSecret);

            // Without a racer id the client falls back to the shared bootstrap token;
            // otherwise it bootstraps a per-venue token through the resolver.
            var tokenResolver = sp.GetRequiredService<IAccessTokenResolver>();
            // Resolution data is read once, when the singleton is built. The branch chosen below
            // stays fixed for the client's lifetime.
            var tokenResolverData = tokenResolver.GetResolutionData();
            var racerId = tokenResolverData.RacerId;
            // Hostname precedence: ENFORCER_VENUE_SLUG, then COMPUTERNAME, then the machine name.
            var localHostnameForClient = Environment.GetEnvironmentVariable("ENFORCER_VENUE_SLUG")
                ?? Environment.GetEnvironmentVariable("COMPUTERNAME")
                ?? Environment.MachineName
                ?? "unknown";

            ICloudClient cloudClient;
            // Zero means no racer id. This path passes no token resolver, bootstrap client or
            // machine fingerprint.
            if (racerId == 0)
            {
                cloudClient = new CloudClient(
                    sp.GetRequiredService<IHttpClientFactory>(),
                    cloudUrl,
                    bootstrapSecret,
                    Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<TimeProvider>(sp),
                    Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ILogger<CloudClient>>(sp),
                    localHostnameForClient,
                    useShareableListener: useShareableListener);
            }
            else
            {
                // Only this branch gets the bootstrap client and machine fingerprint. Both
                // branches share the base URL, secret, hostname and listener setting.
                cloudClient = new CloudClient(
                    sp.GetRequiredService<IHttpClientFactory>(),
                    cloudUrl,
                    bootstrapSecret,
                    GetMachineFingerprint(),
                    accessTokenResolver: tokenResolver,
                    tokenBootstrapClient: new TokenBootstrapClient(bootstrapClient, cloudUrl),
                    timeProvider: Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<TimeProvider>(sp),
                    logger: Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ILogger<CloudClient>>(sp),
                    localHostname: localHostnameForClient,
                    useShareableListener: useShareableListener);
            }

            return cloudClient;
        });

        // Calibration retention governor: caps how many stored calibration versions are kept.
        services.AddSingleton<ICalibrationRetentionGovernor>(sp => new CalibrationRetentionGovernor(
            sp.GetRequiredService<IOptions<PostUploadCleanupOptions>>().Value,
            sp.GetRequiredService<ILogger<CalibrationRetentionGovernor>>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System));

        services.AddSingleton<IProfileService, ProfileService>();

        services.AddSingleton<CloudFileExtractor>();
        // Falls back to TimeProvider.System when no TimeProvider is registered.
        services.AddSingleton<ISessionStore>(sp => new SessionStore(
            sp.GetRequiredService<ILogger<SessionStore>>(),
            sp.GetRequiredService<ICloudClient>(),
            sp.GetRequiredService<CloudFileExtractor>(),
            sp.GetRequiredService<IOptions<PostUploadCleanupOptions>>(),
            sp.GetRequiredService<IOptions<SessionStorageOptions>>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System));
        services.AddSingleton<IMLStore, MLStore>();
        services.AddSingleton<AssetDownloadSemaphore>();
        // Named HTTP client for TensorRT model download
        services.AddHttpClient("TensorRtModelDownload");
        services.AddSingleton<CompertModelInitializer>();
        services.AddSingleton<IReportResultsService, ReportResultsService>();
        // ICloudConfigService is optional. GetService returns null when it is not registered, and
        // that null is passed to the constructor.
        services.AddSingleton<IAutoDecisionService>(sp => new AutoDecisionService(
            sp.GetRequiredService<ILogger<AutoDecisionService>>(),
            sp.GetRequiredService<IProfileService>(),
            sp.GetRequiredService<IOptions<VisionOptions>>(),
            sp.GetRequiredService<IReportResultsService>(),
            sp.GetService<ICloudConfigService>()));
        // Pipeline
        services.AddSingleton<IPortraitCrop, OpenCvPortraitCrop>();

        // OCR
        services.Configure<TesseractTuningOptions>(
            context.Configuration.GetSection(TesseractTuningOptions.SectionName));
        // Tuning and Vision values are snapshots, and the language is fixed to "eng". The IOptions
        // registration just above does not reach this instance.
        var tesseractTuning = context.Configuration.GetSection(TesseractTuningOptions.SectionName).Get<TesseractTuningOptions>()
            ?? new TesseractTuningOptions();
        services.AddSingleton<TesseractOcrService>(sp =>
            new TesseractOcrService(
                sp.GetRequiredService<ILogger<TesseractOcrService>>(),
                visionOpts.TessDataPath,
                "eng",
                tesseractTuning,
                visionOpts.TessDataModelSet));

        // RapidOCR-backed note reader.
        services.Configure<RapidOcrOptions>(
            context.Configuration.GetSection(RapidOcrOptions.SectionName));
        var rapidOcrOpts = context.Configuration.GetSection(RapidOcrOptions.SectionName).Get<RapidOcrOptions>()
            ?? new RapidOcrOptions();
        // One RapidOcrService instance backs the score reader, both note readers and the health
        // check, because each of those registrations forwards to this singleton.
        services.AddSingleton<RapidOcrService>(sp =>
            new RapidOcrService(
                sp.GetRequiredService<ILogger<RapidOcrService>>(),
                rapidOcrOpts));

        // Expose RapidOCR as the score and note readers.
        services.AddSingleton<IDexScoreReader>(sp =>
            sp.GetRequiredService<RapidOcrService>());
        services.AddSingleton<ITextBasedNoteReader>(sp =>
            sp.GetRequiredService<RapidOcrService>());
        services.AddSingleton<ILocalNoteReader>(sp =>
            sp.GetRequiredService<RapidOcrService>());

        // RapidOcrHealthCheck reports engine diagnostics for the status snapshot.
        services.AddSingleton<IHealthCheck>(sp =>
            new RapidOcrHealthCheck(
                sp.GetRequiredService<RapidOcrService>(),
                rapidOcrOpts));

        // RapidOcrService prewarm on startup.
        services.AddHostedService<RapidOcrPrewarmBackgroundService>();

        // This Configure runs after the M500 section bind registered earlier, so FaceUpPlacement
        // ends up as the value read here at startup.
        var faceUp = (context.Configuration.GetSection("M500").Get<M500Options>() ?? new M500Options()).FaceUpPlacement;
        services.Configure<M500Options>(opts => opts.FaceUpPlacement = faceUp);

        var norvevoPath = (context.Configuration.GetSection("Norvevo").Get<NorvevoOptions>() ?? new NorvevoOptions()).ExecutablePath;
        // There are two IScanner registrations. GetRequiredService<IScanner> returns the last one,
        // M500Scanner, while GetServices<IScanner> returns both, Norvevo first.
        services.AddSingleton<IScanner>(sp =>
        {
            return new NorvevoScanner(
                norvevoPath,
                sp.GetRequiredService<QuaroTro.Bridge.Edge.Core.Scanning.WdapiSemaphore>(),
                sp.GetRequiredService<IImageNormalizer>(),
                sp.GetRequiredService<IScannerOrientationDetector>(),
                sp.GetRequiredService<INorvevoSdkThread>(),
                sp.GetRequiredService<ILogger<NorvevoScanner>>(),
                sp.GetRequiredService<WatchdogService>(),
                sp.GetRequiredService<PipelineEvents>(),
                sp.GetRequiredService<IOptions<ScannerOptions>>(),
                sp.GetRequiredService<IScannerUsbPresenceMonitor>(),
                sp.GetRequiredService<INorvevoCaptureState>(),
                sp.GetRequiredService<IDirtyShutdownSignal>());
        });

        var m500Path = (context.Configuration.GetSection("M500").Get<M500Options>() ?? new M500Options()).ExecutablePath;
        // The M500Scanner type argument only fixes the implementation type; the lambda builds the
        // instance.
        services.AddSingleton<IScanner, M500Scanner>(sp =>
        {
            return new M500Scanner(
                m500Path,
                sp.GetRequiredService<QuaroTro.Bridge.Edge.Core.Scanning.WdapiSemaphore>(),
                sp.GetRequiredService<IImageNormalizer>(),
                sp.GetRequiredService<IScannerOrientationDetector>(),
                sp.GetRequiredService<ILogger<M500Scanner>>(),
                sp.GetRequiredService<WatchdogService>(),
                sp.GetRequiredService<IScannerUsbPresenceMonitor>(),
                sp.GetRequiredService<IOptions<M500Options>>(),
                sp.GetRequiredService<IDirtyShutdownSignal>(),
                sp.GetRequiredService<INorvevoCaptureState>(),
                sp.GetRequiredService<INorvevoWdapiArbitrator>(),
                sp.GetRequiredService<M500CardPresenceState>());
        });

        // Registered as a ready instance, so it is created here during registration with the
        // startup threshold, not on first use.
        services.AddSingleton<IIntegrityVerifier>(
            new OpenCvIntegrityVerifier(integrityOptions.Threshold));




        // Per-machine scanner toggles from the user settings override the base defaults.
        services.Configure<ScannerOptions>(opts =>
        {
            // Only toggles actually set in the user settings override; a null toggle keeps the
            // value bound from the Scanners section, because this action runs after that bind.
            if (scannerUserSettings?.EnableNorvevo is { } enableNorvevo) opts.EnableNorvevo = enableNorvevo;
            if (scannerUserSettings?.EnableM500 is { } enableM500) opts.EnableM500 = enableM500;
            if (scannerUserSettings?.EnableBelmeza is { } enableBelmeza) opts.EnableBelmeza = enableBelmeza;
        });

        // Core service registrations
        services.AddSingleton<IUserSettingsStore>(sp =>
            new JsonUserSettingsStore(
                sp.GetRequiredService<ILogger<JsonUserSettingsStore>>(),
                userSettingsStorePath));

        // Watches the startup base path captured above.
        services.AddSingleton<IHealthCheck>(sp =>
            new DiskSpaceHealthCheck(sessionBasePath));

        // Norvevo SDK thread
        services.AddSingleton<INorvevoSdkThread, NorvevoSdkThread>();

        // Active-sheet state shared between the UI and the scanner thread.
        services.AddSingleton<IActiveSheetState, ActiveSheetState>();

        services.AddSingleton<ICaptureFailedReporter, CaptureFailedReporter>();

        services.AddSingleton<IImageFlipService, ImageFlipService>();

        // BacklogUploader must exist before TelemetryUploadService and AuditFlushService
        // because both consume IUploadQueueStatus.
        services.AddSingleton<IUploadQueueStatus>(sp => sp.GetRequiredService<BacklogUploader>());
        services.AddSingleton<BacklogUploader>();
        // Hosted services start in registration order, so the uploader starts before telemetry
        // upload and audit flush.
        services.AddHostedService(sp => sp.GetRequiredService<BacklogUploader>());

        // Telemetry upload — periodic push of bridge health to the cloud
        services.AddSingleton<TelemetryUploadService>();
        services.AddHostedService(sp => sp.GetRequiredService<TelemetryUploadService>());

        // Audit flush — periodic push of bridge audit events to the cloud
        services.AddSingleton<AuditFlushService>();
        services.AddHostedService(sp => sp.GetRequiredService<AuditFlushService>());

        // Watchdog monitors the periodic services
        services.AddSingleton<WatchdogService>();
        // Both scanners also inject WatchdogService, and forwarding keeps them and the running
        // watchdog on one instance.
        services.AddHostedService(sp => sp.GetRequiredService<WatchdogService>());

        // Settings sync — pulls canonical bridge settings from the cloud.
        services.AddSingleton<SettingsSyncService>();
        services.AddHostedService(sp => sp.GetRequiredService<SettingsSyncService>());

        // Template sync — pulls templates from the cloud into the local cache.
        services.AddSingleton<TemplateSyncService>();
        services.AddHostedService(sp => sp.GetRequiredService<TemplateSyncService>());

        // ML asset sync daemon.
        services.AddSingleton<MLSyncHostedService>();
        services.AddHostedService(sp => sp.GetRequiredService<MLSyncHostedService>());
        // Note sync daemon.
        services.AddSingleton<NoteSyncHostedService>();
        services.AddHostedService(sp => sp.GetRequiredService<NoteSyncHostedService>());
        // Retention service.
        services.AddSingleton<RetentionService>();
        services.AddHostedService(sp => sp.GetRequiredService<RetentionService>());

        services.AddSingleton<ScheduledRestartService>();
        services.AddHostedService(sp => sp.GetRequiredService<ScheduledRestartService>());
        // Forwarded so that the health check and the hosted service are the same
        // ScheduledRestartService instance.
        services.AddSingleton<IHealthCheck>(sp =>
            sp.GetRequiredService<ScheduledRestartService>());

        // Update check — periodic cloud version comparison + tray indicator
        services.AddSingleton<UpdateCheckService>();
        services.AddHostedService(sp => sp.GetRequiredService<UpdateCheckService>());
        services.AddSingleton<IHealthCheck>(sp =>
            sp.GetRequiredService<UpdateCheckService>());

        services.AddSingleton<Core.Ocr.Quarantine.IQuarantineStore, Core.Ocr.Quarantine.FileSystemQuarantineStore>();

        // ML note extraction service.
        services.AddSingleton<IMLNoteExtractionService, MLNoteExtractionService>();

        // Session manifest verification.
        services.Configure<Core.Configuration.SessionVerificationOptions>(
            context.Configuration.GetSection(Core.Configuration.SessionVerificationOptions.SectionName));
        services.AddSingleton<ISessionManifestVerificationService,
            SessionManifestVerificationService>();

        // TalraTia import coordinator daemon.
        services.AddSingleton<IClientConfigStore, FileClientConfigStore>();
        services.AddSingleton<TalraTiaImportCoordinator>();
        services.AddSingleton<TalraTiaImportService>();
        // Registered by type rather than forwarded, so this hosted instance is not shared with
        // other consumers.
        services.AddHostedService<TalraTiaImportCoordinatorService>();

        // Races catalog sync daemon.
        services.AddSingleton<RacesCatalogSyncService>();
        services.AddHostedService(sp => sp.GetRequiredService<RacesCatalogSyncService>());

        services.Configure<QuaroTro.Bridge.Edge.Core.Configuration.SltSheetAdjustOptions>(
            context.Configuration.GetSection(QuaroTro.Bridge.Edge.Core.Configuration.SltSheetAdjustOptions.SectionName));

        return services;
    }
}
