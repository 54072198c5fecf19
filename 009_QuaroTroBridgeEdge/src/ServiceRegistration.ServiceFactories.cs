/*
 * Factory methods that the dependency injection container calls to build or forward services. Most
 * of them map a contract to an implementation by asking the provider for the concrete type. When
 * that concrete type has a shared lifetime, one object then serves several contracts, such as a
 * SQLite store that is both a sink and an IFraudFeedbackProducer. The Create methods build objects
 * directly from options, loggers and other resolved services, and some pass null arguments or
 * return delegates that resolve later. Each method takes only the provider and reads no fields.
 */
using System;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Core.Diagnostics;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Imaging;
using QuaroTro.Bridge.Edge.Core.Infrastructure;
using QuaroTro.Bridge.Edge.Core.Ocr.Telemetry;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring.Ir;
using QuaroTro.Bridge.Edge.Core.Scoring.Uv;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Scanning;
using QuaroTro.Bridge.Edge.Views.Settings;
using QuaroTro.Bridge.Edge.Views.Settings.Panes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge;

public static partial class ServiceRegistration
{
    private sealed partial class ServiceFactories
    {
        /// <summary>
        /// Forwards to the concrete store rather than constructing one, so this contract gets
        /// whatever instance the container holds for SqliteScoringFeedbackStore.
        /// </summary>
        internal IFraudFeedbackProducer ResolveScoringFeedbackProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqliteScoringFeedbackStore>();

        /// <summary>
        /// SqliteTamperFeedbackStore is reached through two contracts here. Both resolve the
        /// concrete type, so they get one object when that type is registered as a singleton.
        /// </summary>
        internal ITamperFeedbackStore ResolveTamperFeedbackStore(IServiceProvider sp)
            => sp.GetRequiredService<SqliteTamperFeedbackStore>();

        internal IFraudFeedbackProducer ResolveTamperFeedbackProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqliteTamperFeedbackStore>();

        internal IUvTelemetrySink ResolveUvTelemetrySink(IServiceProvider sp)
            => sp.GetRequiredService<SqliteUvTelemetryStore>();

        /// <summary>
        /// Several factories here return IFraudFeedbackProducer, each from a different concrete
        /// store or tracker, so the producer contract is backed by many implementations.
        /// </summary>
        internal IFraudFeedbackProducer ResolveUvTelemetryProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqliteUvTelemetryStore>();

        internal IPortraitOutcomeSink ResolvePortraitOutcomeSink(IServiceProvider sp)
            => sp.GetRequiredService<SqlitePortraitOutcomeStore>();

        internal IFraudFeedbackProducer ResolvePortraitOutcomeProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqlitePortraitOutcomeStore>();

        internal IIrTelemetrySink ResolveIrTelemetrySink(IServiceProvider sp)
            => sp.GetRequiredService<SqliteIrTelemetryStore>();

        internal IFraudFeedbackProducer ResolveIrTelemetryProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqliteIrTelemetryStore>();

        /// <summary>
        /// IrFleetBaselineStore both consumes fleet feedback and serves baselines. The two
        /// resolutions return the same object only if the concrete type has a shared lifetime.
        /// </summary>
        internal IFleetFeedbackConsumer ResolveIrFleetFeedbackConsumer(IServiceProvider sp)
            => sp.GetRequiredService<IrFleetBaselineStore>();

        internal IIrFleetBaselines ResolveIrFleetBaselines(IServiceProvider sp)
            => sp.GetRequiredService<IrFleetBaselineStore>();

        internal IOcrQualitySink ResolveOcrQualitySink(IServiceProvider sp)
            => sp.GetRequiredService<SqliteOcrQualityStore>();

        internal IFraudFeedbackProducer ResolveOcrQualityProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqliteOcrQualityStore>();

        internal IScoringCandidateSink ResolveScoringCandidateSink(IServiceProvider sp)
            => sp.GetRequiredService<SqliteScoringCandidateStore>();

        internal IFraudFeedbackProducer ResolveScoringCandidateProducer(IServiceProvider sp)
            => sp.GetRequiredService<SqliteScoringCandidateStore>();

        /// <summary>
        /// UvBaselineTracker is exposed under three contracts: feedback producer, fleet feedback
        /// consumer and baseline profile source.
        /// </summary>
        internal IFraudFeedbackProducer ResolveUvBaselineProducer(IServiceProvider sp)
            => sp.GetRequiredService<UvBaselineTracker>();

        internal IFleetFeedbackConsumer ResolveUvBaselineFeedbackConsumer(IServiceProvider sp)
            => sp.GetRequiredService<UvBaselineTracker>();

        internal IUvBaselineProfiles ResolveUvBaselineProfiles(IServiceProvider sp)
            => sp.GetRequiredService<UvBaselineTracker>();

        internal INetworkService ResolveNetworkService(IServiceProvider sp)
            => sp.GetRequiredService<NetworkService>();

        internal ICloudSettingsService ResolveCloudSettingsService(IServiceProvider sp)
            => sp.GetRequiredService<CloudSettingsService>();

        /// <summary>
        /// Returns the same type it asks for, adding no conversion, so callers of this factory get
        /// the container's own VenueOccupancyAdmissionService registration.
        /// </summary>
        internal VenueOccupancyAdmissionService ResolveVenueOccupancyAdmissionService(IServiceProvider sp)
            => sp.GetRequiredService<VenueOccupancyAdmissionService>();

        /// <summary>
        /// Profile lookups are served by CloudPortalService, not by a separate lookup type.
        /// </summary>
        internal ICloudProfileLookup ResolveCloudProfileLookup(IServiceProvider sp)
            => sp.GetRequiredService<CloudPortalService>();

        internal ScanTelemetry CreateScanTelemetry(IServiceProvider sp)
        {
            // The face detector is optional, because GetService yields null when DnnFaceDetector
            // is not registered, and ScanTelemetry then gets a null mode delegate. When it is
            // registered, the delegate resolves the detector on every call and reports the mode at
            // that moment rather than at construction.
            Func<FaceDetectionModelMode>? faceModelMode = sp.GetService<DnnFaceDetector>() != null
                ? () => sp.GetRequiredService<DnnFaceDetector>().GetModelStatus().Mode
                : null;

            // The fourth argument is null, and the portrait sink is fetched with GetService, so
            // construction still succeeds with a null sink when no IPortraitOutcomeSink is
            // registered.
            return new ScanTelemetry(
                sp.GetRequiredService<PipelineEvents>(),
                sp.GetRequiredService<ILogger<ScanTelemetry>>(),
                faceModelMode,
                null,
                sp.GetService<IPortraitOutcomeSink>());
        }

        /// <summary>
        /// Points the telemetry contract at the concrete ScanTelemetry registration.
        /// </summary>
        internal IScanTelemetry ResolveScanTelemetryContract(IServiceProvider sp)
            => sp.GetRequiredService<ScanTelemetry>();

        internal IScanAnalysisFeed ResolveScanAnalysisFeedContract(IServiceProvider sp)
            => sp.GetRequiredService<ScanAnalysisFeed>();

        internal ScanAnalysisFeed ResolveScanAnalysisFeed(IServiceProvider sp)
            => sp.GetRequiredService<ScanAnalysisFeed>();

        /// <summary>
        /// WatchdogService also acts as a health check by being resolved as IHealthCheck.
        /// </summary>
        internal IHealthCheck ResolveWatchdogHealthCheck(IServiceProvider sp)
            => sp.GetRequiredService<WatchdogService>();

        internal WatchBanSyncService ResolveWatchBanSyncService(IServiceProvider sp)
            => sp.GetRequiredService<WatchBanSyncService>();

        /// <summary>
        /// Builds a new guard check each time this factory runs, wrapping the resolved
        /// WatchBanSyncService.
        /// </summary>
        internal IHealthCheck CreateWatchBanSeedGuardHealthCheck(IServiceProvider sp)
            => new WatchBanSeedGuardHealthCheck(sp.GetRequiredService<WatchBanSyncService>());

        internal IHealthCheck CreateBacklogHealthCheck(IServiceProvider sp)
            => new BacklogHealthCheck(sp.GetRequiredService<BacklogUploader>());

        /// <summary>
        /// Receives IOptionsMonitor instead of a fixed value, so the check can read the current
        /// retention options after they change.
        /// </summary>
        internal IHealthCheck CreateRetentionFreshnessHealthCheck(IServiceProvider sp)
            => new RetentionFreshnessHealthCheck(
                sp.GetRequiredService<RetentionService>(),
                sp.GetRequiredService<IOptionsMonitor<RetentionOptions>>());

        /// <summary>
        /// Shares RetentionService and the options monitor with the freshness check above, but
        /// wraps them in a separate check.
        /// </summary>
        internal IHealthCheck CreateLocalFootprintHealthCheck(IServiceProvider sp)
            => new LocalFootprintHealthCheck(
                sp.GetRequiredService<RetentionService>(),
                sp.GetRequiredService<IOptionsMonitor<RetentionOptions>>());

        internal IHealthCheck ResolveAuditFlushHealthCheck(IServiceProvider sp)
            => sp.GetRequiredService<AuditFlushService>();

        /// <summary>
        /// NetworkHealthCheck serves both as a health check and, below, as the cloud connectivity
        /// monitor.
        /// </summary>
        internal IHealthCheck ResolveNetworkHealthCheck(IServiceProvider sp)
            => sp.GetRequiredService<NetworkHealthCheck>();

        internal ICloudConnectivityMonitor ResolveCloudConnectivityMonitor(IServiceProvider sp)
            => sp.GetRequiredService<NetworkHealthCheck>();

        internal IDirtyShutdownSignal ResolveDirtyShutdownSignal(IServiceProvider sp)
            => sp.GetRequiredService<DirtyShutdownSignal>();

        internal CrashRecovery CreateCrashRecovery(IServiceProvider sp)
        {
            // IOptions<T>.Value is read once, so later edits to CrashRecoveryOptions do not reach
            // this instance, unlike the monitor-based checks above.
            CrashRecoveryOptions options = sp.GetRequiredService<IOptions<CrashRecoveryOptions>>().Value;
            // Two arguments are null, and the four numeric settings pass through from the options
            // with no range checks here.
            return new CrashRecovery(
                sp.GetRequiredService<ILogger<CrashRecovery>>(),
                null,
                options.CrashThreshold,
                options.CrashWindowMinutes,
                options.CleanUptimeSeconds,
                options.SpiralCooldownSeconds,
                null);
        }

        internal INorvevoCaptureState ResolveNorvevoCaptureState(IServiceProvider sp)
            => sp.GetRequiredService<NorvevoCaptureState>();

        /// <summary>
        /// WmiScannerUsbPresenceMonitor backs three registrations: the presence contract, its own
        /// concrete type and an IHealthCheck.
        /// </summary>
        internal IScannerUsbPresenceMonitor ResolveScannerUsbPresenceMonitor(IServiceProvider sp)
            => sp.GetRequiredService<WmiScannerUsbPresenceMonitor>();

        internal WmiScannerUsbPresenceMonitor ResolveWmiScannerUsbPresenceMonitor(IServiceProvider sp)
            => sp.GetRequiredService<WmiScannerUsbPresenceMonitor>();

        internal IHealthCheck ResolveScannerUsbPresenceHealthCheck(IServiceProvider sp)
            => sp.GetRequiredService<WmiScannerUsbPresenceMonitor>();

        /// <summary>
        /// M500Scanner backs three contracts: the scanner, its health probe and its lifecycle state
        /// provider.
        /// </summary>
        internal IScanner ResolveM500Scanner(IServiceProvider sp)
            => sp.GetRequiredService<M500Scanner>();

        internal IM500HealthProbe ResolveM500HealthProbe(IServiceProvider sp)
            => sp.GetRequiredService<M500Scanner>();

        internal IM500LifecycleStateProvider ResolveM500LifecycleStateProvider(IServiceProvider sp)
            => sp.GetRequiredService<M500Scanner>();

        /// <summary>
        /// The lifecycle provider is resolved through its interface, which forwards back to
        /// M500Scanner. TimeProvider comes from the container instead of TimeProvider.System, so a
        /// registration can replace the clock.
        /// </summary>
        internal M500StatusPoller CreateM500StatusPoller(IServiceProvider sp)
            => new M500StatusPoller(
                sp.GetRequiredService<WdapiSemaphore>(),
                sp.GetRequiredService<IOptions<M500Options>>(),
                sp.GetRequiredService<IOptions<ScannerOptions>>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<M500StatusPoller>>(),
                sp.GetRequiredService<IM500LifecycleStateProvider>(),
                sp.GetRequiredService<M500CardPresenceState>());

        internal M500StatusPoller ResolveM500StatusPoller(IServiceProvider sp)
            => sp.GetRequiredService<M500StatusPoller>();

        /// <summary>
        /// The Belmeza scanner gets USB presence through the interface, which is forwarded to the
        /// WMI monitor.
        /// </summary>
        internal BelmezaScanner CreateBelmezaScanner(IServiceProvider sp)
            => new BelmezaScanner(
                sp.GetRequiredService<IOptions<BelmezaOptions>>(),
                sp.GetRequiredService<IOptions<ScannerOptions>>(),
                sp.GetRequiredService<IScannerUsbPresenceMonitor>(),
                sp.GetRequiredService<IImageNormalizer>(),
                sp.GetRequiredService<IDocumentBoundaryDetector>(),
                sp.GetRequiredService<ILogger<BelmezaScanner>>(),
                sp.GetRequiredService<PipelineEvents>());

        /// <summary>
        /// Forwards the IScanner contract to the concrete BelmezaScanner, which
        /// CreateBelmezaScanner builds when that factory backs the concrete registration.
        /// </summary>
        internal IScanner ResolveBelmezaScanner(IServiceProvider sp)
            => sp.GetRequiredService<BelmezaScanner>();

        internal IKeystrokeSource ResolveKeystrokeSource(IServiceProvider sp)
            => sp.GetRequiredService<RawInputKeystrokeSource>();

        /// <summary>
        /// GetServices returns every IScanner registration in registration order, including the
        /// M500 and Belmeza forwarders. The sequence is empty when none are registered.
        /// </summary>
        internal IScannerManager CreateScannerManager(IServiceProvider sp)
            => new ScannerManager(
                sp.GetServices<IScanner>(),
                sp.GetRequiredService<ScannerLoop>(),
                sp.GetRequiredService<ILogger<ScannerManager>>());

        /// <summary>
        /// The ScannerLoop that the manager receives is also exposed as a health check.
        /// </summary>
        internal IHealthCheck ResolveScannerLoopHealthCheck(IServiceProvider sp)
            => sp.GetRequiredService<ScannerLoop>();

        internal ITrayMenuActions ResolveTrayMenuActions(IServiceProvider sp)
            => sp.GetRequiredService<ShellWindowTrayMenuActions>();

        /// <summary>
        /// Returns a delegate rather than an overlay. Each call builds a new EulaAcceptanceOverlay
        /// for the given mode and resolves the logger and theme provider at call time from the
        /// captured provider.
        /// </summary>
        internal Func<EulaOverlayMode, EulaAcceptanceOverlay> CreateEulaOverlayFactory(IServiceProvider sp)
            => mode => new EulaAcceptanceOverlay(
                sp.GetRequiredService<ILogger<EulaAcceptanceOverlay>>(),
                sp.GetRequiredService<IThemeProvider>(),
                mode);

        internal TempFileManager ResolveTempFileManager(IServiceProvider sp)
            => sp.GetRequiredService<TempFileManager>();

        internal IShellNavigator ResolveShellNavigator(IServiceProvider sp)
            => sp.GetRequiredService<ShellWindowNavigator>();

        /// <summary>
        /// Each settings pane is handed out as the base SettingsPane by forwarding to its concrete
        /// registration.
        /// </summary>
        internal SettingsPane ResolveSyncUploadPane(IServiceProvider sp)
            => sp.GetRequiredService<SyncUploadPane>();

        internal SettingsPane ResolveStoragePane(IServiceProvider sp)
            => sp.GetRequiredService<StoragePane>();

        internal SettingsPane ResolveScannerPane(IServiceProvider sp)
            => sp.GetRequiredService<ScannerPane>();

        internal SettingsPane ResolveDisplayPane(IServiceProvider sp)
            => sp.GetRequiredService<DisplayPane>();

        internal SettingsPane ResolveOcrFraudPane(IServiceProvider sp)
            => sp.GetRequiredService<OcrFraudPane>();

        internal SettingsPane ResolveSecurityPane(IServiceProvider sp)
            => sp.GetRequiredService<SecurityPane>();

        internal SettingsPane ResolveMaintenancePane(IServiceProvider sp)
            => sp.GetRequiredService<MaintenancePane>();

        internal SettingsPane ResolveHealthPane(IServiceProvider sp)
            => sp.GetRequiredService<HealthPane>();

        internal SettingsPane ResolveSystemPane(IServiceProvider sp)
            => sp.GetRequiredService<SystemPane>();

        /// <summary>
        /// ActivatorUtilities fills the dialog's constructor from the provider and supplies the
        /// given pane for the matching parameter, so each call yields a new dialog bound to that
        /// pane.
        /// </summary>
        internal Func<SettingsPane, SettingsPaneDialog> CreateSettingsPaneDialogFactory(IServiceProvider sp)
            => pane => ActivatorUtilities.CreateInstance<SettingsPaneDialog>(sp, pane);
    }
}
