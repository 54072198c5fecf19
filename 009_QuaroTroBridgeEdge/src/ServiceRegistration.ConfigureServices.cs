/*
 * Builds the dependency-injection container when the host starts. It binds option classes to their
 * configuration sections, registers named HTTP clients, and wires up vision, session storage,
 * scanners, fraud scoring, cloud sync, health checks and the WinForms UI. Some choices are fixed
 * while this method runs, from values read straight from configuration and from the saved
 * user-settings.json: stub or real webcam, no-op or real vision, the session folder, and which
 * hardware scanners exist. Many services are registered once as a concrete singleton and then
 * exposed through factories under interfaces, hosted services and health checks, so every role
 * shares one instance. Factories run only on first resolution, so a registration may refer to a
 * type added further down.
 */
using System.Drawing;
using System.IO;
using System.Net.Http;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Diagnostics;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Ocr.Layout;
using QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Scoring.Ir;
using QuaroTro.Bridge.Edge.Core.Scoring.OcrFieldSearch;
using QuaroTro.Bridge.Edge.Core.Scoring.SignedBarcode;
using QuaroTro.Bridge.Edge.Core.Scoring.Templates;
using QuaroTro.Bridge.Edge.Core.Scoring.Uv;
using QuaroTro.Bridge.Edge.Core.Security;
using QuaroTro.Bridge.Edge.Core.Statistics;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.VisitHistory;
using QuaroTro.Bridge.Edge.Core.Webcam;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Notifications;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Printing;
using QuaroTro.Bridge.Edge.Theme;
using ICloudClient = QuaroTro.Bridge.Edge.Core.Cloud.ICloudClient;
using QuaroTro.Bridge.Edge.Views.Settings;
using Panes = QuaroTro.Bridge.Edge.Views.Settings.Panes;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Views;
using QuaroTro.Bridge.Edge.Vision;
using QuaroTro.Bridge.Edge.Views.Admin;
using QuaroTro.Bridge.Edge.Diagnostics;
using QuaroTro.Bridge.Edge.Scanning;
using ICloudSettingsService = QuaroTro.Bridge.Edge.Core.Cloud.ICloudSettingsService;
using SessionSentinel = QuaroTro.Bridge.Edge.Core.Cloud.SessionSentinel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Serilog;
using Screen = System.Windows.Forms.Screen;
using UserSettings = QuaroTro.Bridge.Edge.Core.Configuration.UserSettings;

namespace QuaroTro.Bridge.Edge;

public static partial class ServiceRegistration
{
    public static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        // Each Configure call binds its section only when that options type is first requested. A
        // missing section leaves every property at its class default, and nothing fails here.
        // Names with a colon, such as Scanner:M500, address a child section of Scanner.
        services.Configure<AgeVerificationOptions>(context.Configuration.GetSection("AgeVerification"));
        services.Configure<FraudThresholdOptions>(context.Configuration.GetSection("FraudThresholds"));
        services.Configure<FraudOrchestrationOptions>(context.Configuration.GetSection("FraudOrchestration"));
        services.Configure<JurisdictionScanReliabilityOptions>(context.Configuration.GetSection("JurisdictionScanReliability"));
        services.Configure<SignedBarcodeOptions>(context.Configuration.GetSection("SignedBarcode"));
        services.Configure<WatchBanOptions>(context.Configuration.GetSection("WatchBan"));
        services.Configure<UnknownScanLookupOptions>(context.Configuration.GetSection("UnknownScanLookup"));
        services.Configure<RewardsOptions>(context.Configuration.GetSection("Rewards"));
        services.Configure<DuplicateDetectionOptions>(context.Configuration.GetSection("DuplicateDetection"));
        services.Configure<CloudClientOptions>(context.Configuration.GetSection("Cloud"));
        services.Configure<RemoteScannerOptions>(context.Configuration.GetSection("RemoteScanner"));
        // Post-configure runs after every Configure for CloudClientOptions. The activator
        // therefore sees the values already bound from the Cloud section and can overwrite them.
        services.AddSingleton<IPostConfigureOptions<CloudClientOptions>, ActivationOptionsConfigurator>();
        services.Configure<RetentionOptions>(context.Configuration.GetSection("Retention"));
        services.Configure<UpdateOptions>(context.Configuration.GetSection("Update"));
        services.Configure<SqliteMaintenanceOptions>(context.Configuration.GetSection("SqliteMaintenance"));
        // No section is bound here. IOptions<SessionStorageOptions> always carries the resolved
        // default base path. The folder that SessionPersister actually receives is computed
        // separately further down, from the SessionStorage section and user-settings.json.
        services.Configure<SessionStorageOptions>(opts =>
        {
            opts.BasePath = SessionStorageOptions.ResolveDefaultBasePath();
        });
        services.Configure<VisionOptions>(context.Configuration.GetSection("Vision"));
        services.Configure<ScannerOptions>(context.Configuration.GetSection("Scanner"));
        services.Configure<M500Options>(context.Configuration.GetSection("Scanner:M500"));
        // The M500 and Belmeza option classes bind child sections of Scanner, not the Scanner
        // section itself. Keys placed directly under Scanner do not reach them.
        services.Configure<BelmezaOptions>(context.Configuration.GetSection("Scanner:Belmeza"));
        // Validation runs when BelmezaOptions are first read, not at startup. A failure throws
        // OptionsValidationException at that point.
        services.AddSingleton<IValidateOptions<BelmezaOptions>, BelmezaOptionsValidator>();
        services.Configure<AuditOptions>(context.Configuration.GetSection("Audit"));
        services.Configure<OfflineGovernanceOptions>(context.Configuration.GetSection("OfflineGovernance"));
        services.Configure<WebcamOptions>(context.Configuration.GetSection("Webcam"));
        services.Configure<TempFileOptions>(context.Configuration.GetSection("TempFiles"));
        services.Configure<OcrPreprocessingOptions>(context.Configuration.GetSection("OcrPreprocessing"));
        services.Configure<TesseractTuningOptions>(context.Configuration.GetSection("TesseractTuning"));
        services.Configure<OcrCandidateOptions>(context.Configuration.GetSection("OcrCandidates"));
        services.Configure<OcrConfidenceCalibrationOptions>(context.Configuration.GetSection("OcrConfidenceCalibration"));
        services.Configure<MrzRecoveryOptions>(context.Configuration.GetSection("MrzRecovery"));
        services.Configure<UiOptions>(context.Configuration.GetSection("Ui"));
        services.Configure<UiScaleOptions>(context.Configuration.GetSection("UiScale"));
        // Registered right after the options it reads, so IUiScale resolves against the Ui and
        // UiScale sections bound just above.
        services.AddSingleton<QuaroTro.Bridge.Edge.Infrastructure.IUiScale, QuaroTro.Bridge.Edge.Infrastructure.UiScale>();
        services.Configure<OcrReviewOptions>(context.Configuration.GetSection("OcrReview"));
        services.Configure<ImageBarcodeFallbackOptions>(context.Configuration.GetSection("ImageBarcodeFallback"));
        services.Configure<OcrLabelExtractionOptions>(context.Configuration.GetSection("OcrLabelExtraction"));
        services.Configure<HandheldSuppressionOptions>(context.Configuration.GetSection("HandheldSuppression"));
        services.Configure<ErrorReportingOptions>(context.Configuration.GetSection("ErrorReporting"));
        services.Configure<BacklogUploaderOptions>(context.Configuration.GetSection("BacklogUploader"));
        services.Configure<WatchdogOptions>(context.Configuration.GetSection("Watchdog"));
        services.Configure<CrashRecoveryOptions>(context.Configuration.GetSection("CrashRecovery"));
        services.Configure<ActivationGraceOptions>(context.Configuration.GetSection("ActivationGrace"));
        services.Configure<PostUploadCleanupOptions>(context.Configuration.GetSection("PostUploadCleanup"));
        services.Configure<CrossBridgeOptions>(context.Configuration.GetSection("CrossBridge"));

        // Named HttpClients.
        services.AddHttpClient("CloudApi", c => c.Timeout = TimeSpan.FromSeconds(30))
            .AddStandardResilienceHandler();
        // Each named client has its own timeout and the standard resilience pipeline.
        // HttpClient.Timeout covers the whole send, retries inside the handler included. With this
        // 15-second client, all attempts together must finish within 15 seconds.
        services.AddHttpClient("WatchBan", c => c.Timeout = TimeSpan.FromSeconds(15))
            .AddStandardResilienceHandler();
        services.AddHttpClient("Audit", c => c.Timeout = TimeSpan.FromSeconds(20))
            .AddStandardResilienceHandler();

        // The error-upload client follows the same pattern with a 25-second budget. Consumers get
        // it by name from IHttpClientFactory.
        services.AddHttpClient("ErrorUpload", c => c.Timeout = TimeSpan.FromSeconds(25))
            .AddStandardResilienceHandler();

        // Installer download client: long, configurable timeout and no resilience handler.
        var installerDownloadTimeout = TimeSpan.FromMinutes(System.Math.Clamp(
            context.Configuration.GetSection("Update")
                .GetValue(nameof(UpdateOptions.InstallerDownloadTimeoutMinutes), 60),
            1, 240));
        // The timeout comes from Update:InstallerDownloadTimeoutMinutes and is clamped to 1–240
        // minutes, with 60 when the key is absent. For example, 500 gives 240 minutes and 0 gives
        // 1 minute. The value is read once here, so a later config change does not affect an
        // already-registered client. No resilience handler is added, so a failed download is not
        // retried by the pipeline.
        services.AddHttpClient("UpdateDownload", client =>
        {
            client.Timeout = installerDownloadTimeout;
            // Every request from this named client carries this User-Agent token.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Bridge-AutoUpdate");
        });

        // One WebView2 environment provider and one badge print host are shared by the whole
        // process.
        services.AddSingleton<IWebView2EnvironmentProvider, WebView2EnvironmentProvider>();
        services.AddSingleton<BadgePrintHost>();

        // Webcam: stub service when Webcam:UseStub=true or Webcam:Enabled=false,
        // otherwise the AForge-backed service.
        var webcamOptions = context.Configuration.GetSection("Webcam").Get<WebcamOptions>()
            ?? new WebcamOptions();
        // The section is read directly at startup because the choice decides which types get
        // registered at all. Get returns null when the Webcam section is absent, and the fallback
        // then uses WebcamOptions defaults. The stub is used whenever UseStub is true or Enabled
        // is false.
        if (webcamOptions.UseStub || !webcamOptions.Enabled)
        {
            services.AddSingleton<IWebcamService, StubWebcamService>();
        }
        else
        {
            // In the real branch, the capture source, USB reset helper, health check and
            // auto-restart service are registered only when the webcam is enabled. Nothing else in
            // this method registers them.
            services.AddSingleton<IVideoCaptureSource, AForgeVideoCaptureSource>();
            services.AddSingleton<IUsbDeviceReseter, UsbDeviceReseter>();
            services.AddSingleton<PersistentWebcamService>();
            // Both the IWebcamService registration and the hosted-service registration resolve the
            // single PersistentWebcamService singleton. Callers therefore use the same instance
            // that the host starts and stops.
            services.AddSingleton<IWebcamService>(sp => sp.GetRequiredService<PersistentWebcamService>());
            services.AddHostedService(sp => sp.GetRequiredService<PersistentWebcamService>());
            services.AddSingleton<IHealthCheck, WebcamHealthCheck>();
            services.AddHostedService<WebcamAutoRestartService>();
        }
        // The capture toggle is registered in both webcam branches.
        services.AddSingleton<IWebcamCaptureToggle, WebcamCaptureToggle>();
        services.AddSingleton<ChargebackService>();
        // ChargebackService is one singleton, also exposed as IChargebackRepository. Writes
        // through either type reach the same object.
        services.AddSingleton<IChargebackRepository>(sp => sp.GetRequiredService<ChargebackService>());
        services.AddSingleton<IChargebackCaptureCoordinator, ChargebackCaptureCoordinator>();
        services.AddSingleton<PhotoTestService>();
        services.AddSingleton<ChargebackPrintHost>();
        // The print host is likewise a single instance, reached both as itself and through the
        // Core.Scanning interface.
        services.AddSingleton<Core.Scanning.IChargebackPrintHost>(sp => sp.GetRequiredService<ChargebackPrintHost>());
        services.AddSingleton<ChargebackPrinter>();

        services.AddSingleton<IThemeProvider>(sp =>
        {
            // If no ILoggerFactory is registered, a null logger stands in so theme setup can still
            // log without throwing.
            var log = sp.GetService<ILoggerFactory>()?.CreateLogger<ThemeService>()
                ?? NullLoggerFactory.Instance.CreateLogger<ThemeService>();
            var svc = new ThemeService(log);
            var dir = ThemeService.GetThemesDirectory();
            // Installing the default themes and the logo, then loading the themes, happens inside
            // one try block. Any exception is logged, and the partly loaded ThemeService is still
            // returned, so resolving IThemeProvider does not fail because of a theme folder
            // problem.
            try
            {
                // Install default Neon theme on first run (only if not exists)
                ThemeService.InstallDefaultTheme(dir);
                // Install Flat and Catppuccin HUD builtins (no-op if already present)
                if (!ThemeService.InstallDefaultWhiteTheme(dir))
                    log.LogWarning("Could not install builtin Flat theme (directory write may have failed: {Dir})", dir);
                // A false return from either builtin installer only produces a warning. Loading
                // continues with whatever themes are present.
                if (!ThemeService.InstallDefaultHudTheme(dir))
                    log.LogWarning("Could not install builtin Catppuccin HUD theme (directory write may have failed: {Dir})", dir);
                // Install bundled logo if theme has no logo yet
                InstallLogoFromEmbedded(dir, "quarotro-wordmark.png");
                // LoadAll runs after the installers, so it can see the files they just wrote. Zero
                // loaded themes produces a warning, not an error.
                svc.LoadAll(dir);
                if (svc.AvailableThemeIds.Count == 0)
                    log.LogWarning("No themes loaded from {Dir} — falling back to neon-ember builtin", dir);
            }
            catch (Exception tex)
            {
                log.LogError(tex, "Theme installation/load failed for {Dir} — falling back to neon-ember builtin", dir);
            }

            // The same ThemeService instance serves every IThemeProvider consumer, because this
            // factory runs only once for a singleton.
            return svc;
        });
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Configuration.IStationNameProvider,
            QuaroTro.Bridge.Edge.Core.Configuration.UserSettingsStationNameProvider>();
        // HTTP-backed cloud clients for profiles, images, manual check-in search and recent
        // visits. Each is a singleton built by the container from its constructor dependencies.
        services.AddSingleton<IProfileListClient, HttpProfileListClient>();
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IProfileImageEndpoint,
            HttpProfileImageEndpoint>();
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IProfileSyncStateStore,
            ProfileSyncStateStore>();
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IScanImageClient, HttpScanImageClient>();
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IManualCheckInSearchClient,
            HttpManualCheckInSearchClient>();
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IRecentVisitsClient,
            HttpRecentVisitsClient>();
        services.AddSingleton<IRemoteScannerClient, HttpRemoteScannerClient>();
        services.AddSingleton<RemoteScannerDecisionEvaluator>();
        services.AddSingleton<RemoteScannerHostedService>();
        // The remote-scanner service is one singleton that the host runs. Its HealthCheck property
        // is exposed as a separate IHealthCheck, read from that same instance.
        services.AddHostedService(sp => sp.GetRequiredService<RemoteScannerHostedService>());
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<RemoteScannerHostedService>().HealthCheck);
        services.AddSingleton<ProfileSyncService>();
        // Profile sync follows the same pattern: the hosted instance is the one whose HealthCheck
        // property is registered.
        services.AddHostedService(sp => sp.GetRequiredService<ProfileSyncService>());
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<ProfileSyncService>().HealthCheck);
        services.AddSingleton<ProfileImageCache>();
        // ProfileImageCache is also exposed as IProfileImagePruner. Pruning acts on the same cache
        // that serves images.
        services.AddSingleton<IProfileImagePruner>(sp => sp.GetRequiredService<ProfileImageCache>());
        services.AddSingleton<IUploadAllowance, UploadAllowanceState>();
        services.AddSingleton<ICloudClient, HttpCloudClient>();
        // Error / bug reporting.
        services.AddSingleton<ErrorReportPayloadBuilder>();
        // The error-report queue is a singleton, so the reporter and the queue processor hosted
        // service share one queue if both take it as a dependency.
        services.AddSingleton<ErrorReportQueue>();
        services.AddSingleton<SessionSentinel>();
        services.AddSingleton<IErrorReporter, ErrorReporter>();
        services.AddHostedService<ErrorReportQueueProcessor>();
        services.AddSingleton<ISessionLogSliceReader, SessionLogSliceReader>();
        services.AddSingleton<ScanIssueDiagnosticReporter>();
        // The diagnostic reporter is one instance that the host runs and that other services can
        // resolve directly.
        services.AddHostedService(sp => sp.GetRequiredService<ScanIssueDiagnosticReporter>());
        // Registered as an existing instance, so the container hands out
        // WindowsFingerprintSource.Default as it is and does not construct one.
        services.AddSingleton<IFingerprintSource>(WindowsFingerprintSource.Default);
        services.AddSingleton<ActivationService>();
        services.AddSingleton<IAuditHistoryStore, LocalAuditHistoryStore>();
        services.AddSingleton<AuditService>();
        services.AddSingleton<ISessionViewAuditor, SessionViewAuditor>();
        services.AddSingleton<ISoundCueService, SoundCueService>();
        services.AddHostedService<CaptureCueHostedService>();
        // PipelineEvents is a single shared instance. Every subscriber and publisher that injects
        // it sees the same events.
        services.AddSingleton<PipelineEvents>();

        // Barcode / MRZ decoding and duplicate detection.
        services.AddSingleton<Pdf417BarcodeDecoder>();
        // The individual decoders are registered as concrete singletons. IBarcodeDecoder itself
        // resolves to CompositeBarcodeDecoder.
        services.AddSingleton<MilitaryBarcodeDecoder>();
        services.AddSingleton<UsidBarcodeDecoder>();
        services.AddSingleton<ImageBarcodeFallbackMetrics>();
        services.AddSingleton<IImageBarcodeReader, ZXingImageBarcodeReader>();
        services.AddSingleton<BofBarcodeDecoder>();
        // BofBarcodeDecoder is one instance, reachable both as the concrete type and as
        // IBofBarcodeDecoder.
        services.AddSingleton<IBofBarcodeDecoder>(sp => sp.GetRequiredService<BofBarcodeDecoder>());
        services.AddSingleton<IBarcodeDecoder, CompositeBarcodeDecoder>();
        services.AddSingleton<IMrzDecoder, IcaoMrzDecoder>();
        services.AddSingleton<ContentHashDuplicateDetector>();
        // Both duplicate detectors are singletons. IDuplicateDetector resolves to the
        // identity-based one, while the content-hash detector is available by its concrete type.
        services.AddSingleton<IDuplicateDetector, IdentityDuplicateDetector>();
        // TryAdd adds the system clock only if no TimeProvider has been registered yet. A test or
        // earlier registration that supplies its own clock is kept, and the second TryAdd in the
        // M500 branch then does nothing.
        services.TryAddSingleton(TimeProvider.System);

        // Vision: orientation, OCR and face detection (no-op implementations when Vision:UseNoOp=true).
        var visionOpts = new VisionOptions();
        // Vision options are bound into a local object as well as through Configure. These local
        // values are captured in the factories below and do not follow later configuration
        // changes.
        context.Configuration.GetSection("Vision").Bind(visionOpts);
        // With UseNoOp set, orientation, OCR and face detection all get no-op implementations, and
        // the portrait gate passes everything through. No Tesseract, RapidOcr, DNN model or
        // warm-up service is registered.
        if (visionOpts.UseNoOp)
        {
            services.AddSingleton<IOrientationService, NoOpOrientationService>();
            services.AddSingleton<IOcrService, NoOpOcrService>();
            services.AddSingleton<IFaceDetector, NoOpFaceDetector>();
            services.AddSingleton<IPortraitCandidateGate, PassThroughPortraitCandidateGate>();
        }
        else
        {
            services.AddSingleton<IOrientationService, EmguCvOrientationService>();
            var tesseractTuning = new TesseractTuningOptions();
            // Tuning values are bound once here and handed to TesseractOcrService as a plain
            // object, not through IOptions.
            context.Configuration.GetSection("TesseractTuning").Bind(tesseractTuning);
            // TesseractOcrService receives the Vision tessdata settings and the TesseractTuning
            // values bound once at startup, in English. The same instance is also exposed as
            // IMrzOcrService below.
            services.AddSingleton(sp => new TesseractOcrService(
                sp.GetRequiredService<ILogger<TesseractOcrService>>(),
                visionOpts.TessDataPath,
                "eng",
                tesseractTuning,
                visionOpts.TessDataModelSet));
            // Tesseract's engine adapter is always registered in the real vision branch.
            // RapidOcr's adapter is added after it only when RapidOcr:Enabled is true.
            services.AddSingleton<IOcrImagePreprocessor, OcrImagePreprocessor>();
            services.AddSingleton<IOcrEngineAdapter, TesseractOcrEngineAdapter>();
            var rapidOcrOpts = new RapidOcrOptions();
            context.Configuration.GetSection("RapidOcr").Bind(rapidOcrOpts);
            // The RapidOcr options object is registered as an instance and also passed explicitly
            // to RapidOcrService and its health check. All three see the same object.
            // RapidOcrService and the health check are registered even when RapidOcr is disabled.
            services.AddSingleton(rapidOcrOpts);
            services.AddSingleton(sp => ActivatorUtilities.CreateInstance<RapidOcrService>(sp, rapidOcrOpts));
            if (rapidOcrOpts.Enabled)
            {
                // With two adapters registered, enumerating IOcrEngineAdapter yields Tesseract
                // then RapidOcr. Resolving a single IOcrEngineAdapter returns the last one
                // registered, which is RapidOcr whenever it is enabled.
                services.AddSingleton<IOcrEngineAdapter, RapidOcrEngineAdapter>();
            }
            services.AddSingleton<IHealthCheck>(sp => ActivatorUtilities.CreateInstance<RapidOcrHealthCheck>(sp, rapidOcrOpts));
            services.AddSingleton<IOcrService, OrchestratingOcrService>();
            // IMrzOcrService forwards to the one TesseractOcrService singleton built above, so MRZ
            // reads share its engine and its tuning.
            services.AddSingleton<IMrzOcrService>(sp => sp.GetRequiredService<TesseractOcrService>());
            services.AddSingleton<IMrzImagePreprocessor, MrzImagePreprocessor>();
            services.AddSingleton<IDocumentBoundaryDetector, DocumentBoundaryDetector>();
            services.AddHostedService<OcrWarmupHostedService>();
            // DnnFaceDetector is built once with the vision options. IFaceDetector,
            // IFaceOrientationProbe and the face-model health check all resolve that same
            // instance.
            services.AddSingleton(sp => ActivatorUtilities.CreateInstance<DnnFaceDetector>(sp, visionOpts));
            services.AddSingleton<IFaceDetector>(sp => sp.GetRequiredService<DnnFaceDetector>());
            services.AddSingleton<IFaceOrientationProbe>(sp => sp.GetRequiredService<DnnFaceDetector>());
            services.AddSingleton<IPortraitCandidateGate>(sp => ActivatorUtilities.CreateInstance<PortraitCandidateGate>(sp, visionOpts));
            services.AddHostedService(sp => ActivatorUtilities.CreateInstance<FaceModelWarmupHostedService>(sp));
            services.AddSingleton<IHealthCheck>(sp => new FaceModelHealthCheck(sp.GetRequiredService<DnnFaceDetector>()));
        }
        // The pipeline is registered in both vision branches. It receives whichever orientation,
        // OCR and face services were chosen above.
        services.AddSingleton<IScanPipeline, ScanPipeline>();

        // Session storage: configured path, overridden by the saved user setting.
        var sessionStorage = new SessionStorageOptions();
        context.Configuration.GetSection("SessionStorage").Bind(sessionStorage);
        // Order of precedence for the session folder: the SessionStorage:BasePath setting, then
        // the default when that is blank, and then user-settings.json's SessionStoragePath when
        // that is non-blank. For example, a blank config value and a saved value of D:\Sessions
        // give D:\Sessions.
        if (string.IsNullOrWhiteSpace(sessionStorage.BasePath))
        {
            sessionStorage.BasePath = SessionStorageOptions.ResolveDefaultBasePath();
        }
        var sessionBasePath = sessionStorage.BasePath;
        // Any failure to open or parse user-settings.json is swallowed, and the path chosen from
        // configuration stays in effect. A file whose SessionStoragePath is null, empty or
        // whitespace also leaves it unchanged.
        try
        {
            var sessionSettingsPath = ResolveUserSettingsPath(context.Configuration);
            if (System.IO.File.Exists(sessionSettingsPath))
            {
                using var stream = System.IO.File.OpenRead(sessionSettingsPath);
                var settings = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(
                    stream,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (!string.IsNullOrWhiteSpace(settings?.SessionStoragePath))
                {
                    sessionBasePath = settings.SessionStoragePath;
                }
            }
        }
        catch { /* unreadable user-settings.json — keep the configured path */ }

        // The folder is created up front when possible. A failure is only logged, through the
        // static Serilog logger, because the DI logging pipeline does not exist yet while services
        // are being registered.
        try
        {
            System.IO.Directory.CreateDirectory(sessionBasePath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not pre-create session base path {Path} — writers will retry on demand", sessionBasePath);
        }
        services.AddSingleton<ISessionStore, DpapiSessionStore>();
        services.AddSingleton<BarcodeSideLocator>();
        // SessionPersister receives the resolved folder as an extra constructor argument next to
        // its injected dependencies. This is the path computed above, not the value in
        // IOptions<SessionStorageOptions>.
        services.AddSingleton<ISessionPersister>(sp => ActivatorUtilities.CreateInstance<SessionPersister>(sp, sessionBasePath));
        services.AddSingleton<SessionFolderReader>();
        services.AddSingleton<ILocalDbKeyProvider, LocalDbKeyProvider>();
        services.AddSingleton<ISessionDatabase, SessionDatabase>();
        services.AddSingleton<ISessionIndexWriter, SessionIndexWriter>();
        services.AddSingleton<ISqliteWatchBanStore, SqliteWatchBanStore>();
        services.AddSingleton<IProfileStore, SqliteProfileStore>();
        // SQLite maintenance and session-index migration run as hosted services. The stores
        // registered around them are singletons shared with those background tasks.
        services.AddHostedService<SqliteMaintenanceService>();
        services.AddSingleton<SessionFolderEnumerator>();
        services.AddHostedService<SessionIndexMigrationService>();
        services.AddSingleton<ISessionQueryService, SqliteSessionQueryService>();
        services.AddSingleton<IStatsBreakdownService, StatsBreakdownService>();
        services.AddSingleton<IPersistedSessionLoader, PersistedSessionLoader>();
        services.AddSingleton<FileBasedVisitHistoryService>();
        // The file-based visit history is one instance, reachable both as IVisitHistoryService and
        // by its concrete type.
        services.AddSingleton<IVisitHistoryService>(sp => sp.GetRequiredService<FileBasedVisitHistoryService>());
        services.AddSingleton<IManualCheckInExecutor, ManualCheckInExecutor>();
        services.AddSingleton<IUnknownScanIdentificationExecutor, UnknownScanIdentificationExecutor>();
        services.AddSingleton<IUnknownScanLookupGate, UnknownScanLookupGate>();
        services.AddSingleton<IUserAnnotationStore, SqliteUserAnnotationStore>();
        // Registered straight as IHostedService rather than through AddHostedService. The host
        // still runs it like any other hosted service.
        services.AddSingleton<IHostedService, UserAnnotationMigrationService>();
        services.AddSingleton<InMemoryWatchBanListService>();
        // The in-memory watch/ban list is a single instance, so every IWatchBanListService
        // consumer reads the same list.
        services.AddSingleton<IWatchBanListService>(sp => sp.GetRequiredService<InMemoryWatchBanListService>());

        // Fraud checks and scoring.
        services.AddSingleton<IFraudCheck, DemoCardFraudCheck>();
        services.AddSingleton<IOcrFieldSearch, OcrFieldSearch>();
        services.AddSingleton<IOcrLayoutClassifier, OcrLayoutClassifier>();
        services.AddSingleton<IFraudCheck, AamvaStructureFraudCheck>();
        services.AddSingleton<IFraudCheck, FieldComparerFraudCheck>();
        services.AddSingleton<IFraudCheck, TemplateFraudCheck>();
        services.AddSingleton<IFraudCheck, VendorSecurityCheckFraudCheck>();
        services.AddSingleton<IFraudCheck, VendorChecksumFraudCheck>();
        services.AddSingleton<IFraudCheck, IrChannelPresenceCheck>();
        services.AddSingleton<IFraudCheck, UvChannelPresenceCheck>();
        services.AddSingleton<IFraudCheck, IrUvCrossCheck>();
        services.AddSingleton<IFraudCheck, TamperFraudCheck>();
        // These two checks are built by ActivatorUtilities with no extra arguments, so their
        // constructors draw only on registered services.
        services.AddSingleton<IFraudCheck>(sp => ActivatorUtilities.CreateInstance<OcrFieldSearchFraudCheck>(sp));
        services.AddSingleton<IFraudCheck>(sp => ActivatorUtilities.CreateInstance<OcrLayoutFraudCheck>(sp));
        services.AddSingleton<IGenuineLayoutTemplateSource, DefaultGenuineLayoutTemplateSource>();
        services.AddSingleton<IFraudCheck, GenuineLayoutFraudCheck>();
        services.AddSingleton<ISignedBarcodePublicKeySource, ConfigFileSignedBarcodePublicKeySource>();
        services.AddSingleton<IFraudCheck, SignedBarcodeFraudCheck>();
        services.AddSingleton<IAdaptiveScorer, AdaptiveScorer>();
        services.AddSingleton<FraudModelDownloadService>();
        services.AddHostedService<AdaptiveScorerRetrainHostedService>();
        // The scoring engine, decision policy and jurisdiction resolver are singletons. The cloud
        // verdict source is the empty implementation in this registration.
        services.AddSingleton<IFraudScoringEngine, CompositeFraudScoringEngine>();
        services.AddSingleton<IDecisionPolicy, DecisionPolicy>();
        services.AddSingleton<IJurisdictionResolver, JurisdictionResolver>();
        services.AddSingleton<ICloudVerdictSource, EmptyCloudVerdictSource>();
        services.AddSingleton<IOverrideService, CloudOverrideService>();
        services.AddSingleton<IAdminPinService, CloudAdminPinService>();
        services.AddSingleton<IAdminPinBypass, AdminPinBypass>();
        services.AddSingleton<IWatchBanCloudOperations, WatchBanCloudOperations>();
        services.AddSingleton<SqliteWatchBanOutboxStore>();
        services.AddSingleton<IWatchBanEntryAddService, WatchBanEntryAddService>();
        // The update service, user status and statistics services are singletons.
        // UserStatusService is also exposed as IUserStatusService through the same instance.
        services.AddSingleton<AutoUpdateService>();
        services.AddSingleton<IStaleUpdateTracker, SqliteStaleUpdateTracker>();
        services.AddSingleton<UserStatusService>();
        services.AddSingleton<IUserStatusService>(sp => sp.GetRequiredService<UserStatusService>());
        services.AddSingleton<LoyaltyTierController>();
        services.AddSingleton<StatisticsService>();
        services.AddSingleton<ActivationGraceWatchdog>();
        // The grace watchdog is one instance run by the host. The exit monitor is a separate
        // hosted service constructed by the container.
        services.AddHostedService(sp => sp.GetRequiredService<ActivationGraceWatchdog>());
        services.AddHostedService<ActivationGraceExitMonitor>();
        services.AddSingleton<MLFeedbackSyncService>();
        services.AddSingleton<IMLSyncStateStore, MLSyncStateStore>();
        // MLSyncHostedService and NoteSyncHostedService are registered here only as singletons.
        // They are added as hosted services in the background-services block at the end of this
        // method.
        services.AddSingleton<MLSyncHostedService>();
        services.AddSingleton<SqliteNoteOutboxStore>();
        // SqliteNoteOutboxStore is the INoteSyncService, so queued notes and the sync interface
        // share one store.
        services.AddSingleton<INoteSyncService>(sp => sp.GetRequiredService<SqliteNoteOutboxStore>());
        services.AddSingleton<NoteSyncHostedService>();

        // Feedback stores, telemetry sinks and fleet baselines.
        services.AddSingleton<ITemplateSampleExtractor, TemplateSampleExtractor>();
        // Each feedback store below is one concrete singleton exposed under its own sink or store
        // interface and also as IFraudFeedbackProducer. What a sink records is therefore held by
        // the same object that is enumerated as a producer.
        services.AddSingleton<SqliteLayoutSampleStore>();
        services.AddSingleton<ILayoutSampleStore>(sp => sp.GetRequiredService<SqliteLayoutSampleStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteLayoutSampleStore>());
        services.AddSingleton<ILayoutSampleLearner, LayoutSampleLearner>();
        services.AddSingleton<SqliteScoringFeedbackStore>();
        services.AddSingleton<IScoringFeedbackStore>(sp => sp.GetRequiredService<SqliteScoringFeedbackStore>());
        // IFraudFeedbackProducer accumulates one entry per forwarding registration. Enumerating it
        // yields the layout-sample, scoring-feedback, tamper, UV telemetry, portrait, IR
        // telemetry, OCR quality and scoring-candidate stores, then UvBaselineTracker, in that
        // order.
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteScoringFeedbackStore>());
        services.AddSingleton<SqliteTamperFeedbackStore>();
        services.AddSingleton<ITamperFeedbackStore>(sp => sp.GetRequiredService<SqliteTamperFeedbackStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteTamperFeedbackStore>());
        services.AddSingleton<IOperatorVerdictService, OperatorVerdictService>();
        services.AddSingleton<MigrationMarkerStore>();
        services.AddSingleton<IHostedService, FraudFeedbackMigrationService>();
        services.AddSingleton<IHostedService, MigrationBurnInCleanupService>();
        services.AddSingleton<UvTelemetryBuffer>();
        services.AddSingleton<SqliteUvTelemetryStore>();
        services.AddSingleton<IUvTelemetrySink>(sp => sp.GetRequiredService<SqliteUvTelemetryStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteUvTelemetryStore>());
        services.AddSingleton<SqlitePortraitOutcomeStore>();
        services.AddSingleton<IPortraitOutcomeSink>(sp => sp.GetRequiredService<SqlitePortraitOutcomeStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqlitePortraitOutcomeStore>());
        services.AddSingleton<SqliteIrTelemetryStore>();
        services.AddSingleton<IIrTelemetrySink>(sp => sp.GetRequiredService<SqliteIrTelemetryStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteIrTelemetryStore>());
        services.AddSingleton<IrFleetBaselineStore>();
        // IrFleetBaselineStore acts both as a fleet-feedback consumer and as the IR baseline
        // source. Baselines received through one role are visible through the other.
        services.AddSingleton<IFleetFeedbackConsumer>(sp => sp.GetRequiredService<IrFleetBaselineStore>());
        services.AddSingleton<IIrFleetBaselines>(sp => sp.GetRequiredService<IrFleetBaselineStore>());
        services.AddSingleton<SqliteOcrQualityStore>();
        services.AddSingleton<IOcrQualitySink>(sp => sp.GetRequiredService<SqliteOcrQualityStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteOcrQualityStore>());
        services.AddSingleton<SqliteScoringCandidateStore>();
        services.AddSingleton<IScoringCandidateSink>(sp => sp.GetRequiredService<SqliteScoringCandidateStore>());
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<SqliteScoringCandidateStore>());
        services.AddSingleton<IScoringCandidateRecorder, ScoringCandidateRecorder>();
        services.AddSingleton<UvBaselineTracker>();
        services.AddSingleton<IFraudFeedbackProducer>(sp => sp.GetRequiredService<UvBaselineTracker>());
        services.AddSingleton<IFleetFeedbackConsumer>(sp => sp.GetRequiredService<UvBaselineTracker>());
        // UvBaselineTracker serves three roles from one instance: feedback producer,
        // fleet-feedback consumer and UV baseline profile source.
        services.AddSingleton<IUvBaselineProfiles>(sp => sp.GetRequiredService<UvBaselineTracker>());
        services.AddSingleton<IUvSampleRecorder, UvSampleRecorder>();
        services.AddSingleton<NetworkService>();
        // Network and cloud-settings services are concrete singletons forwarded to their
        // interfaces, so both kinds of lookup reach one object.
        services.AddSingleton<INetworkService>(sp => sp.GetRequiredService<NetworkService>());
        services.AddSingleton<CloudSettingsService>();
        services.AddSingleton<ICloudSettingsService>(sp => sp.GetRequiredService<CloudSettingsService>());
        services.AddSingleton<VenueOccupancyState>();
        services.AddSingleton<IVenueOccupancyClient, HttpVenueOccupancyClient>();
        services.AddSingleton<VenueOccupancyAdmissionService>();
        // The occupancy admission service is both resolvable directly and run by the host, as a
        // single instance.
        services.AddHostedService(sp => sp.GetRequiredService<VenueOccupancyAdmissionService>());
        services.AddSingleton<CloudPortalService>();
        // CloudPortalService also serves as ICloudProfileLookup through the same instance.
        services.AddSingleton<ICloudProfileLookup>(sp => sp.GetRequiredService<CloudPortalService>());
        services.AddSingleton<IUrlLauncher, ShellUrlLauncher>();
        services.AddSingleton<BrowserLaunchHelper>();
        services.AddSingleton<TenantPortalOpener>();
        services.AddSingleton<CloudProfileOpener>();
        services.AddSingleton<CloudSettingsOpener>();
        services.AddSingleton<ConfigurationValidator>();
        // ScanTelemetry is built by ActivatorUtilities and exposed as IScanTelemetry through a
        // forward, so all telemetry reaches one instance.
        services.AddSingleton<ScanTelemetry>(sp => ActivatorUtilities.CreateInstance<ScanTelemetry>(sp));
        services.AddSingleton<IScanTelemetry>(sp => sp.GetRequiredService<ScanTelemetry>());
        services.AddSingleton<DoorAuthenticityMetrics>();
        services.AddSingleton<ScanAnalysisFeed>();
        services.AddSingleton<IScanAnalysisFeed>(sp => sp.GetRequiredService<ScanAnalysisFeed>());
        // The analysis feed is a single instance acting as IScanAnalysisFeed and as a hosted
        // service.
        services.AddHostedService(sp => sp.GetRequiredService<ScanAnalysisFeed>());
        services.AddTransient<ScanAnalysisConsoleForm>();
        // The factory is transient, and every call to the delegate resolves a new console form.
        services.AddTransient<Func<ScanAnalysisConsoleForm>>(sp => () => sp.GetRequiredService<ScanAnalysisConsoleForm>());
        services.AddSingleton<WatchdogService>();
        // WatchdogService is an IHealthCheck here and is added as a hosted service in the
        // background block. Both roles use one instance.
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<WatchdogService>());
        // The install-integrity check is created by a static factory from the running process, not
        // by the container's constructor injection.
        services.AddSingleton<IHealthCheck>(_ => InstallIntegrityHealthCheck.CreateFromCurrentProcess());

        services.AddSingleton<Core.Health.ISystemVolumeEncryptionProbe, Core.Health.RegistrySystemVolumeEncryptionProbe>();
        services.AddSingleton<IHealthCheck, Core.Health.DiskEncryptionHealthCheck>();
        services.AddSingleton<IHealthCheck, WatchBanHealthCheck>();
        services.AddSingleton<IHealthCheck, SessionDatabaseHealthCheck>();

        services.AddSingleton<WatchBanSyncService>();
        services.AddHostedService(sp => sp.GetRequiredService<WatchBanSyncService>());
        services.AddSingleton<IPeerListCheckService, PeerListCheckService>();
        services.AddSingleton<INetworkBanOverrideService, NetworkBanOverrideService>();
        services.AddSingleton<IHealthCheck, ErrorReporterHealthCheck>();
        // BacklogUploader and AuditFlushService are registered further down. This still works
        // because these factories run only when health checks are resolved, after registration is
        // finished.
        services.AddSingleton<IHealthCheck>(sp => new BacklogHealthCheck(sp.GetRequiredService<BacklogUploader>()));
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<AuditFlushService>());

        services.AddSingleton<NetworkHealthCheck>();
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<NetworkHealthCheck>());
        // NetworkHealthCheck serves as both a health check and the cloud connectivity monitor, so
        // both see one connectivity state.
        services.AddSingleton<ICloudConnectivityMonitor>(sp => sp.GetRequiredService<NetworkHealthCheck>());
        services.AddSingleton<ServiceHealthMonitor>();

        services.AddSingleton<SettingsSyncService>();
        services.AddSingleton<TemplateSyncService>();

        // WDAPI gatekeeper + dirty-shutdown sentinel.
        services.AddSingleton<WdapiSemaphore>();
        services.AddSingleton<DirtyShutdownSignal>();
        // DirtyShutdownSignal is one instance, reachable as itself and through
        // IDirtyShutdownSignal.
        services.AddSingleton<IDirtyShutdownSignal>(sp => sp.GetRequiredService<DirtyShutdownSignal>());
        // Built by hand from the CrashRecovery section (threshold, window, clean uptime, cool-down).
        services.AddSingleton(sp =>
        {
            var crash = sp.GetRequiredService<IOptions<CrashRecoveryOptions>>().Value;
            return new CrashRecovery(
                sp.GetRequiredService<ILogger<CrashRecovery>>(),
                crashThreshold: crash.CrashThreshold,
                crashWindowMinutes: crash.CrashWindowMinutes,
                cleanUptimeSeconds: crash.CleanUptimeSeconds,
                spiralCooldownSeconds: crash.SpiralCooldownSeconds);
        });
        services.AddSingleton<NorvevoCaptureState>();
        // The capture state is one instance shared between the concrete type and
        // INorvevoCaptureState.
        services.AddSingleton<INorvevoCaptureState>(sp => sp.GetRequiredService<NorvevoCaptureState>());

        // Default arbitrator is a no-op; replaced below when Norvevo and M500 are both enabled.
        services.TryAddSingleton<INorvevoWdapiArbitrator, NoOpNorvevoWdapiArbitrator>();

        services.AddSingleton<WmiScannerUsbPresenceMonitor>();
        services.AddSingleton<IScannerUsbPresenceMonitor>(sp => sp.GetRequiredService<WmiScannerUsbPresenceMonitor>());
        services.AddHostedService(sp => sp.GetRequiredService<WmiScannerUsbPresenceMonitor>());
        // One WMI monitor instance serves four roles: the concrete type, the USB presence
        // interface, a hosted service and a health check.
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<WmiScannerUsbPresenceMonitor>());

        // Image normalizer + orientation detector.
        services.AddSingleton<IImageNormalizer, ImageNormalizer>();
        services.AddSingleton<IScannerOrientationDetector, ScannerOrientationDetector>();

        var scannerOptions = new ScannerOptions();
        // A local ScannerOptions copy is bound here so the scanner enables can decide which types
        // are registered. The IOptions<ScannerOptions> that services see is brought into line by
        // the PostConfigure below.
        context.Configuration.GetSection("Scanner").Bind(scannerOptions);

        // Scanner enables saved in user-settings.json override appsettings.json.
        UserSettings? scannerUserSettings = null;
        try
        {
            // user-settings.json is read again for the scanner block. Only non-null Enable flags
            // override appsettings. For example, appsettings EnableM500=true and saved
            // EnableM500=false give false, while a saved null keeps true.
            var earlyStorePath = ResolveUserSettingsPath(context.Configuration);
            if (System.IO.File.Exists(earlyStorePath))
            {
                using var src = System.IO.File.OpenRead(earlyStorePath);
                var loaded = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(
                    src,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                scannerUserSettings = loaded;
                if (loaded is not null)
                {
                    if (loaded.EnableNorvevo  is { } eNorvevo)  scannerOptions.EnableNorvevo  = eNorvevo;
                    if (loaded.EnableM500    is { } eM500)    scannerOptions.EnableM500    = eM500;
                    if (loaded.EnableBelmeza is { } eBelmeza) scannerOptions.EnableBelmeza = eBelmeza;
                    // M500 face orientation from the saved settings.
                    if (loaded.M500FaceUpPlacement is { } m500FaceUp)
                    {
                        var m500FaceUpFromUserSettings = m500FaceUp;
                        // The face-up placement is added as a post-configure step only when the
                        // saved file has a value. Otherwise M500Options keeps the value bound from
                        // Scanner:M500.
                        services.PostConfigure<M500Options>(opts => opts.FaceUpPlacement = m500FaceUpFromUserSettings);
                    }
                }
            }
        }
        catch { /* corrupt user-settings.json — keep appsettings-driven defaults */ }

        // This replays the same enable overrides onto IOptions<ScannerOptions>, so runtime readers
        // see the flags used for registration. When the file was missing, unreadable or
        // deserialized to null, scannerUserSettings is null and the options are left as bound.
        services.PostConfigure<ScannerOptions>(opts =>
        {
            if (scannerUserSettings is null)
            {
                return;
            }

            if (scannerUserSettings.EnableNorvevo is { } eNorvevo)
            {
                opts.EnableNorvevo = eNorvevo;
            }
            if (scannerUserSettings.EnableM500 is { } eM500)
            {
                opts.EnableM500 = eM500;
            }
            if (scannerUserSettings.EnableBelmeza is { } eBelmeza)
            {
                opts.EnableBelmeza = eBelmeza;
            }
        });

        // Trace is used because no DI logger exists yet. It records the enables after the overlay,
        // which are the values that drive the branches below.
        System.Diagnostics.Trace.TraceInformation(
            "Effective scanner enables after user-settings overlay: Norvevo={0}, M500={1}, Belmeza={2}",
            scannerOptions.EnableNorvevo,
            scannerOptions.EnableM500,
            scannerOptions.EnableBelmeza);

        // The real arbitrator is needed only when both Norvevo and M500 hardware are enabled and
        // the scanners are not simulated. In any other combination the no-op stays registered.
        if (scannerOptions.EnableNorvevo && scannerOptions.EnableM500 && !scannerOptions.UseSimulated)
        {
            // Only with both real Norvevo and M500. Replace removes the no-op descriptor and adds
            // this one, so a single arbitrator stays registered.
            services.Replace(ServiceDescriptor.Singleton<INorvevoWdapiArbitrator, NorvevoWdapiArbitrator>());
        }

        // Simulated mode registers only the simulated scanner: no vendor DLLs, no Belmeza purge,
        // and no handheld scanner.
        if (scannerOptions.UseSimulated)
        {
            // Case-insensitive. A missing or unrecognised name falls back to Norvevo.
            var family = Enum.TryParse<ScannerFamily>(scannerOptions.SimulatedFamily, true, out var parsed)
                ? parsed
                : ScannerFamily.Norvevo;
            // The interval is at least one second. A configured 0 or a negative number becomes 1
            // s, and 5 stays 5 s.
            var interval = TimeSpan.FromSeconds(Math.Max(1, scannerOptions.SimulatedIntervalSeconds));
            // The simulated scanner is registered as a ready-built instance. In this mode it is
            // the only IScanner, so no vendor DLL path is ever resolved.
            services.AddSingleton<IScanner>(new SimulatedScanner(family, interval));
        }
        else
        {
            // Vendor DLL paths that are not rooted are taken relative to the application's base
            // directory. An absolute path is used as configured.
            var baseDir = AppContext.BaseDirectory;
            if (scannerOptions.EnableNorvevo)
            {
                var norvevoPath = Path.IsPathRooted(scannerOptions.NorvevoDllPath)
                    ? scannerOptions.NorvevoDllPath
                    : Path.Combine(baseDir, scannerOptions.NorvevoDllPath);
                // Norvevo brings its SDK thread, the WDAPI self-healer and the SDK thread hosted
                // service. None of these exist unless Norvevo is enabled in real-hardware mode.
                services.AddSingleton<INorvevoSdkThread, QuaroTro.Bridge.Edge.Infrastructure.WinFormsNorvevoSdkThread>();
                services.AddHostedService<QuaroTro.Bridge.Edge.Infrastructure.WdapiSelfHealer>();
                services.AddHostedService<QuaroTro.Bridge.Edge.Infrastructure.NorvevoSdkThreadHostedService>();
                // NorvevoScanner receives the resolved DLL path as an extra constructor argument.
                // Its other dependencies come from the container.
                services.AddSingleton<IScanner>(sp => ActivatorUtilities.CreateInstance<NorvevoScanner>(sp, norvevoPath));
            }

            if (scannerOptions.EnableM500)
            {
                var m500Path = Path.IsPathRooted(scannerOptions.M500DllPath)
                    ? scannerOptions.M500DllPath
                    : Path.Combine(baseDir, scannerOptions.M500DllPath);
                services.AddSingleton<M500CardPresenceState>();
                // M500Scanner is one instance serving as an IScanner, a health probe and a
                // lifecycle state provider. All three views share its state.
                services.AddSingleton(sp => ActivatorUtilities.CreateInstance<M500Scanner>(sp, m500Path));
                services.AddSingleton<IScanner>(sp => sp.GetRequiredService<M500Scanner>());
                services.AddSingleton<IM500HealthProbe>(sp => sp.GetRequiredService<M500Scanner>());
                services.AddSingleton<IM500LifecycleStateProvider>(sp => sp.GetRequiredService<M500Scanner>());
                services.TryAddSingleton(TimeProvider.System);
                // The status poller is a single instance resolved by type and run as a hosted
                // service. The two M500 health checks and the jam handler are added only in this
                // branch.
                services.AddSingleton(sp => ActivatorUtilities.CreateInstance<M500StatusPoller>(sp));
                services.AddHostedService(sp => sp.GetRequiredService<M500StatusPoller>());
                services.AddSingleton<IHealthCheck, M500StatusHealthCheck>();
                services.AddHostedService<M500JamPersistedHandler>();
                services.AddSingleton<IHealthCheck, M500ScannerHealthCheck>();
            }

            // Belmeza is only registered when its AviScan runtime pre-flight succeeds.
            if (scannerOptions.EnableBelmeza)
            {
                // AviScanDirectory is read straight from configuration. The value is null when
                // absent and is handed to the installation check unchanged.
                var belmezaAviScanDir = context.Configuration
                    .GetSection("Scanner:Belmeza")["AviScanDirectory"];
                if (Core.Scanning.BelmezaAviScanRuntime.IsInstalled(belmezaAviScanDir))
                {
                    // Registered only after a successful pre-flight, so a failed check leaves
                    // Belmeza out of the scanner list entirely. Its health check is still
                    // registered below.
                    services.AddSingleton(sp => ActivatorUtilities.CreateInstance<BelmezaScanner>(sp));
                    // Belmeza joins the IScanner list only after a successful pre-flight. Its
                    // position stays between M500 and Handheld.
                    services.AddSingleton<IScanner>(sp => sp.GetRequiredService<BelmezaScanner>());
                }
                else
                {
                    // A failed pre-flight only writes a trace warning. Startup continues with the
                    // remaining scanners.
                    System.Diagnostics.Trace.TraceWarning(
                        "Belmeza enabled but AviScan runtime pre-flight failed (AviScanApi.dll + " +
                        "CameraApi.dll). Scanner NOT registered; BelmezaScannerHealthCheck will " +
                        "surface Degraded. Install LDSetup AviScanProcess or vendor libs/Belmeza/AviScan.");
                }

                // The broker purge runs whenever hardware scanners are in use, Belmeza enabled or
                // not.
                services.AddHostedService<BelmezaBrokerPurgeHostedService>();

                // This health check is registered whenever Belmeza is enabled, including when the
                // scanner itself was left out.
                services.AddSingleton<IHealthCheck, BelmezaScannerHealthCheck>();
            }
            else
            {
                // The broker purge also runs when Belmeza is disabled.
                services.AddHostedService<BelmezaBrokerPurgeHostedService>();
            }

            // HandheldScanner is always registered as the fallback.
            services.AddSingleton<IScanner, HandheldScanner>();
        }

        // The settings store is given the path returned by the same resolver used for the startup
        // reads above. Settings it saves are what those reads pick up on the next start.
        var userSettingsStorePath = ResolveUserSettingsPath(context.Configuration);
        services.AddSingleton<IUserSettingsStore>(sp => new JsonUserSettingsStore(sp.GetRequiredService<ILogger<JsonUserSettingsStore>>(), userSettingsStorePath));
        services.AddSingleton<IHandheldScannerController, HandheldScannerController>();
        services.AddSingleton<Scanning.RawInputKeystrokeSource>();
        // The raw-input keystroke source is one instance, reachable as itself and as
        // IKeystrokeSource.
        services.AddSingleton<IKeystrokeSource>(sp => sp.GetRequiredService<Scanning.RawInputKeystrokeSource>());
        // GetServices returns scanners in registration order: Norvevo, M500, Belmeza, then
        // Handheld, each only when registered. The manager starts the scanner loop.
        services.AddSingleton<IScannerManager>(provider => new ScannerManager(
            provider.GetServices<IScanner>(),
            provider.GetRequiredService<ScannerLoop>(),
            provider.GetRequiredService<ILogger<ScannerManager>>()));
        services.AddSingleton<Core.Health.ScannerHealthState>();
        services.AddSingleton<IHandheldSuccessTracker, HandheldSuccessTracker>();
        // ScannerLoop is registered after the ScannerManager factory that resolves it. This works
        // because that factory runs only on first resolution. The loop is also a health check
        // through the same instance.
        services.AddSingleton<ScannerLoop>();
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<ScannerLoop>());
        services.AddSingleton<Core.Scanning.IScannerResetService, Core.Scanning.ScannerResetService>();
        services.AddSingleton<IScannerSafeHost, MessageOnlyScannerHost>();
        services.AddSingleton<TrayPresence>();
        services.AddSingleton<ShellWindowTrayMenuActions>();
        services.AddSingleton<ITrayMenuActions>(sp => sp.GetRequiredService<ShellWindowTrayMenuActions>());
        services.AddSingleton<IShellCloudProfileOpener, ShellCloudProfileOpener>();
        services.AddSingleton<IShellScanResultNavigator, ShellScanResultNavigator>();
        services.AddSingleton<ExitWorkflow>();
        // The Func is a singleton, but each call still resolves the registered singleton
        // ExitWorkflow. Resolution is put off until the delegate is invoked.
        services.AddSingleton<Func<ExitWorkflow>>(sp => () => sp.GetRequiredService<ExitWorkflow>());
        services.AddSingleton<Forms.QuickAccessDock>();
        services.AddSingleton<Controls.TouchPanScrollFilter>();
        // Same deferred-resolution pattern for the quick-access dock: the delegate returns the one
        // dock instance.
        services.AddSingleton<Func<Forms.QuickAccessDock>>(sp => () => sp.GetRequiredService<Forms.QuickAccessDock>());
        services.AddSingleton<BridgeApplicationContext>();
        // The application context is a single instance. ShellAutoActivator is run by the host.
        services.AddHostedService<ShellAutoActivator>();

        // WinForms host windows.
        services.AddTransient<Forms.ScanProgressForm>();
        // The scan-ready overlay is a singleton, while the other overlays here are transient.
        // Every request for those gets a new form.
        services.AddSingleton<Forms.ScanReadyOverlay>();
        services.AddTransient<Forms.NorvevoFlipOverlay>();
        services.AddTransient<Forms.NorvevoReadingOverlay>();
        // Each Func in this group resolves a transient form, so every invocation creates a new
        // overlay.
        services.AddTransient<Func<Forms.NorvevoFlipOverlay>>(sp => () => sp.GetRequiredService<Forms.NorvevoFlipOverlay>());
        services.AddTransient<Forms.RestartCountdownOverlay>();
        services.AddTransient<Func<Forms.RestartCountdownOverlay>>(sp => () => sp.GetRequiredService<Forms.RestartCountdownOverlay>());
        services.AddTransient<Forms.UpdateCountdownOverlay>();
        services.AddTransient<Func<Forms.UpdateCountdownOverlay>>(sp => () => sp.GetRequiredService<Forms.UpdateCountdownOverlay>());
        services.AddTransient<Forms.UpdateProgressOverlay>();
        services.AddTransient<Func<Forms.UpdateProgressOverlay>>(sp => () => sp.GetRequiredService<Forms.UpdateProgressOverlay>());
        services.AddSingleton<IUpdatePresenter, WinFormsUpdatePresenter>();
        services.AddSingleton<IInstallerStagingService, InstallerStagingService>();
        // Update staging, post-update guard, telemetry, rollback and installer launch are
        // singletons. PostUpdateHealthService runs as a hosted service.
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IPostUpdateGuard,
            QuaroTro.Bridge.Edge.Core.Storage.SqlitePostUpdateGuard>();
        services.AddSingleton<IUpdateEventTelemetry, UpdateEventTelemetry>();
        services.AddSingleton<IUpdateRollbackService, UpdateRollbackService>();
        services.AddSingleton<QuaroTro.Bridge.Edge.Core.Cloud.IEulaAcceptanceStore,
            QuaroTro.Bridge.Edge.Core.Cloud.ProgramDataEulaAcceptanceStore>();
        services.AddSingleton<IInstallerProcessLauncher, ProcessInstallerLauncher>();
        services.AddSingleton<IUpdateInstaller, UpdateInstaller>();
        services.AddHostedService<PostUpdateHealthService>();
        // The delegate resolves Forms.ShellWindow from the container each time it is called. Its
        // lifetime depends on how ShellWindow itself is registered.
        services.AddTransient<Func<Forms.ShellWindow>>(sp => () => sp.GetRequiredService<Forms.ShellWindow>());
        services.AddSingleton<IRestartCountdownPresenter, WinFormsRestartCountdownPresenter>();
        services.AddSingleton<IRelayRestarter, ProcessRelayRestarter>();

        services.AddTransient<Forms.WebcamPreviewOverlay>();
        services.AddTransient<Forms.ChargebackCaptureOverlay>();
        services.AddTransient<Forms.PhoneLoginQrOverlay>();
        services.AddTransient<Forms.RemoteScannerQrOverlay>();
        services.AddTransient<Forms.InputOverlay>();
        services.AddTransient<Forms.DayStartOverlay>();
        services.AddTransient<Forms.ScheduledRestartOverlay>();
        services.AddTransient<Forms.OfflineGraceWarningOverlay>();
        services.AddTransient<Forms.OfflineModeOverlay>();
        services.AddTransient<Forms.EulaAcceptanceOverlay>();
        // Each call gives a new overlay built with its mode.
        services.AddTransient(sp => new ServiceFactories().CreateEulaOverlayFactory(sp));
        services.AddTransient<Overlays.AddToWatchBanOverlay>();
        services.AddTransient<Overlays.FlagOverlay>();
        services.AddTransient<Overlays.ManualCheckInOverlay>();
        services.AddTransient<Controls.UnknownScanLookupPanel>();
        services.AddTransient<Overlays.EditOverlay>();
        services.AddTransient<Overlays.OcrReviewOverlay>();
        // A new manual check-in overlay is created on each call to this delegate.
        services.AddTransient<Func<Overlays.ManualCheckInOverlay>>(sp =>
            () => sp.GetRequiredService<Overlays.ManualCheckInOverlay>());
        services.AddTransient<Forms.HandheldReadingOverlay>();
        // HandheldStatusForm is a singleton. HandheldOverlayForm is transient and comes through
        // its Func factory.
        services.AddSingleton<Forms.HandheldStatusForm>();
        services.AddTransient<Forms.HandheldOverlayForm>();
        services.AddTransient<Func<Forms.HandheldOverlayForm>>(sp => () => sp.GetRequiredService<Forms.HandheldOverlayForm>());

        // Customer display + notifications.
        services.AddTransient<Forms.CustomerDisplayWindow>();
        // The Func is a singleton, but the window is transient, so each call opens a new customer
        // display window.
        services.AddSingleton<Func<Forms.CustomerDisplayWindow>>(sp => () => sp.GetRequiredService<Forms.CustomerDisplayWindow>());
        services.AddSingleton<Forms.CustomerDisplayPresenter>();
        services.AddSingleton<IToastNotifier, WinRtToastNotifier>();
        services.AddSingleton<INotificationService, TrayAndToastNotificationService>();
        // The upload-queue alert binds a nested Notifications section. The balloon monitor is a
        // hosted service that can read those options.
        services.Configure<UploadQueueAlertOptions>(context.Configuration.GetSection("Notifications:UploadQueueAlert"));
        services.AddHostedService<UploadQueueBalloonMonitor>();
        services.AddSingleton<IJumpListManager, WindowsJumpListManager>();
        services.AddHostedService<JumpListRefreshService>();
        services.AddSingleton<IDecisionOutcomeStats, DecisionOutcomeStatsService>();

        // Temp file manager.
        services.AddSingleton<Core.Infrastructure.TempFileManager>();
        // TempFileManager is one instance, resolvable directly and run by the host.
        services.AddHostedService(sp => sp.GetRequiredService<Core.Infrastructure.TempFileManager>());

        services.AddTransient<Controls.TitleBar>();
        services.AddTransient<Overlays.ScanningOverlay>();

        // Shell navigation.
        services.AddSingleton<IViewFactory, ViewFactory>();
        services.AddSingleton<ShellWindowNavigator>();
        // ShellWindowNavigator is one instance, also exposed as IShellNavigator, so navigation
        // state is shared.
        services.AddSingleton<IShellNavigator>(sp => sp.GetRequiredService<ShellWindowNavigator>());
        services.AddSingleton<IModalAlertService, ModalAlertService>();

        // WinForms views (transient — a fresh instance per mount).
        services.AddTransient<IdleView>();
        services.AddTransient<ScanResultView>();
        services.AddTransient<RecentScansView>();
        services.AddTransient<GalleryView>();
        services.AddTransient<WatchBanView>();
        services.AddTransient<Panes.SyncUploadPane>();
        services.AddTransient<Panes.StoragePane>();
        services.AddTransient<Panes.ScannerPane>();
        services.AddTransient<Panes.DisplayPane>();
        services.AddTransient<Panes.OcrFraudPane>();
        services.AddTransient<Panes.SecurityPane>();
        services.AddTransient<Panes.MaintenancePane>();
        services.AddTransient<Panes.HealthPane>();
        services.AddTransient<Panes.SystemPane>();

        // Settings panes. Each SettingsPane is transient and resolves a fresh pane per call.
        // Enumerating SettingsPane yields panes in this order; ShowSettingsAt picks one by its
        // Category.
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.SyncUploadPane>());
        // The SettingsPane entries resolve the concrete pane types above, so each enumeration
        // builds a new set. NetworkPane is added after SystemPane, so it comes last in the
        // enumeration.
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.StoragePane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.ScannerPane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.DisplayPane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.OcrFraudPane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.SecurityPane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.MaintenancePane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.HealthPane>());
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.SystemPane>());
        services.AddTransient<TenantNetworkSettingsView>();
        services.AddTransient<CloudPortalSettingsView>();
        services.AddTransient<Panes.NetworkPane>();
        services.AddTransient<SettingsPane>(sp => sp.GetRequiredService<Panes.NetworkPane>());
        services.AddTransient(sp => new ServiceFactories().CreateSettingsPaneDialogFactory(sp));
        // Category to pane mapping. Any category not listed shows the System pane.
        services.AddTransient<Func<SettingsCategory, SettingsPaneDialog>>(sp => category => ActivatorUtilities.CreateInstance<SettingsPaneDialog>(sp,
            category switch
            {
                SettingsCategory.Scanner => sp.GetRequiredService<Panes.ScannerPane>(),
                SettingsCategory.OcrFraud => sp.GetRequiredService<Panes.OcrFraudPane>(),
                SettingsCategory.SyncUpload => sp.GetRequiredService<Panes.SyncUploadPane>(),
                SettingsCategory.Storage => sp.GetRequiredService<Panes.StoragePane>(),
                SettingsCategory.Network => sp.GetRequiredService<Panes.NetworkPane>(),
                SettingsCategory.Display => sp.GetRequiredService<Panes.DisplayPane>(),
                SettingsCategory.Security => sp.GetRequiredService<Panes.SecurityPane>(),
                SettingsCategory.Maintenance => sp.GetRequiredService<Panes.MaintenancePane>(),
                SettingsCategory.Health => sp.GetRequiredService<Panes.HealthPane>(),
                _ => (SettingsPane)sp.GetRequiredService<Panes.SystemPane>(),
            }));

        // Factories for transient shell dialogs.
        services.AddTransient<Func<Forms.DayStartOverlay>>(sp => () => sp.GetRequiredService<Forms.DayStartOverlay>());
        // Each of these delegates resolves a new transient overlay per call.
        services.AddTransient<Func<Forms.ScheduledRestartOverlay>>(sp => () => sp.GetRequiredService<Forms.ScheduledRestartOverlay>());
        services.AddTransient<Func<Forms.WebcamPreviewOverlay>>(sp => () => sp.GetRequiredService<Forms.WebcamPreviewOverlay>());
        services.AddTransient<Func<Forms.ChargebackCaptureOverlay>>(sp => () => sp.GetRequiredService<Forms.ChargebackCaptureOverlay>());
        services.AddTransient<Func<Forms.PhoneLoginQrOverlay>>(sp => () => sp.GetRequiredService<Forms.PhoneLoginQrOverlay>());
        services.AddTransient<Func<Forms.RemoteScannerQrOverlay>>(sp => () => sp.GetRequiredService<Forms.RemoteScannerQrOverlay>());
        services.AddTransient<StatsView>();
        services.AddTransient<HealthDashboardView>();
        services.AddTransient<ChargebackTabView>();
        services.AddTransient<AdminView>();

        // Caps the calibration sessions kept after upload (PostUploadCleanup section).
        services.AddSingleton<Core.Cloud.ICalibrationRetentionGovernor>(sp => new CalibrationRetentionGovernor(
            sp.GetRequiredService<IOptions<PostUploadCleanupOptions>>().Value,
            sp.GetRequiredService<ILogger<CalibrationRetentionGovernor>>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System));

        // Core background services.
        services.AddSingleton<BacklogUploader>();
        // BacklogUploader is the IUploadQueueStatus, so queue status reflects the uploader that
        // the host runs.
        services.AddSingleton<IUploadQueueStatus>(sp => sp.GetRequiredService<BacklogUploader>());
        services.AddSingleton<TelemetryUploadService>();
        services.AddSingleton<AuditFlushService>();
        // Each hosted-service factory resolves the singleton registered earlier, so the host runs
        // the same instance that other services inject. The host starts hosted services in the
        // order they were added across this whole method.
        services.AddHostedService(sp => sp.GetRequiredService<BacklogUploader>());
        services.AddHostedService(sp => sp.GetRequiredService<TelemetryUploadService>());
        services.AddHostedService(sp => sp.GetRequiredService<AuditFlushService>());
        // WatchdogService starts as a hosted service here and is also registered as a health check
        // further up, one instance in both roles.
        services.AddHostedService(sp => sp.GetRequiredService<WatchdogService>());
        services.AddHostedService<Infrastructure.FreezeRestartMonitor>();
        services.AddHostedService(sp => sp.GetRequiredService<SettingsSyncService>());
        services.AddHostedService(sp => sp.GetRequiredService<TemplateSyncService>());
        // This is where the ML sync and note sync singletons registered earlier become running
        // hosted services.
        services.AddHostedService(sp => sp.GetRequiredService<MLSyncHostedService>());
        services.AddHostedService(sp => sp.GetRequiredService<NoteSyncHostedService>());
        services.AddSingleton<RetentionService>();
        services.AddHostedService(sp => sp.GetRequiredService<RetentionService>());
        // The Func singletons here defer resolving tray actions, the stale-update coordinator and
        // notifications until a caller invokes them.
        services.AddSingleton<Func<ITrayMenuActions>>(sp => () => sp.GetRequiredService<ITrayMenuActions>());
        services.AddSingleton<IStaleUpdateCoordinator, StaleUpdateCoordinator>();
        services.AddSingleton<Func<IStaleUpdateCoordinator>>(sp => () => sp.GetRequiredService<IStaleUpdateCoordinator>());
        services.AddSingleton<ScheduledRestartService>();
        services.AddHostedService(sp => sp.GetRequiredService<ScheduledRestartService>());
        // ScheduledRestartService is run by the host and also reports health through the same
        // instance.
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<ScheduledRestartService>());
        services.AddSingleton<Func<INotificationService>>(sp => () => sp.GetRequiredService<INotificationService>());
        services.AddSingleton<UpdateCheckService>();
        services.AddHostedService(sp => sp.GetRequiredService<UpdateCheckService>());
        // UpdateCheckService is one instance that the host runs and that is also exposed as a
        // health check.
        services.AddSingleton<IHealthCheck>(sp => sp.GetRequiredService<UpdateCheckService>());
    }
}
