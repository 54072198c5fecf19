/*
 * Holds the state of the scan result panel as a partial class. That state covers injected services
 * and options, and the WinForms controls for the verdict banner, the warning banners, the identity
 * chips and fields, the image tiles and the evidence list. It also covers fixed captions and
 * layout sizes. Several asynchronous lookups each keep a CancellationTokenSource beside a string
 * naming the session it was bound to, and some of them also keep a Task. Boolean fields record
 * state such as whether a verdict was submitted or an override was applied.
 */
using System.Security.Cryptography;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using static QuaroTro.Bridge.Edge.Core.Decision.DisplayFormatters;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Health;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Theme;
using Microsoft.Extensions.Logging;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace QuaroTro.Bridge.Edge.Views;

/// <summary>
/// Verdict + identity display panel.
/// </summary>
public sealed partial class ScanResultView : UserControl, IContextualActions
{
    /// <summary>
    /// Services and options are readonly, so they can only be set in a constructor or initializer
    /// and stay fixed for the life of the control.
    /// </summary>
    private readonly IThemeProvider _theme;
    private readonly IOverrideService _overrideService;
    private readonly IOperatorVerdictService _verdictService;
    private readonly IScanTelemetry _telemetry;
    private readonly ISoundCueService _sound;
    private readonly IShellNavigator _navigator;
    private readonly IUserSettingsStore _settingsStore;
    private readonly UiOptions _uiOptions;
    private readonly ILogger<ScanResultView> _logger;

    /// <summary>
    /// Each banner is a Panel paired with the Label that carries its text, so a banner's container
    /// and its message are separate fields.
    /// </summary>
    private readonly Panel _verdictBanner;
    private readonly Label _verdictSentence;
    private readonly Label _timingLabel;
    private readonly Panel _expiredBanner;
    private readonly Label _expiredLabel;
    private readonly Panel _duplicateBanner;
    private readonly Label _duplicateLabel;
    private readonly Panel _fraudBanner;
    private readonly Label _fraudBannerLabel;
    private readonly Panel _crossBridgeBanner;
    private readonly Label _crossBridgeLabel;
    private readonly Panel _recentVisitsPanel;
    private readonly Label _recentVisitsHeaderLabel;
    private readonly Label _recentVisitsBodyLabel;
    /// <summary>
    /// This field is not readonly, so a new token source can replace it; the string beside it
    /// records the session the recent-visits lookup was bound to.
    /// </summary>
    private CancellationTokenSource _recentVisitsCts;
    private string _recentVisitsBoundSessionId;
    private readonly Panel _flagsPanel;
    private readonly Label _flagsHeaderLabel;
    private readonly Label _flagsBodyLabel;
    private readonly Panel _userNotesPanel;
    private readonly Label _userNotesHeaderLabel;
    private readonly Label _userNotesBodyLabel;
    /// <summary>
    /// The user annotations lookup uses the same pairing of a token source and the session id it
    /// belongs to.
    /// </summary>
    private CancellationTokenSource _annotationsCts;
    private string _annotationsBoundSessionId;
    private readonly Panel _addressMismatchBanner;
    private readonly Label _addressMismatchLabel;
    private readonly Panel _cropWarningBanner;
    private readonly Label _cropWarningLabel;
    /// <summary>
    /// These flags are mutable instance state and start false, as C# bool fields do, until
    /// something sets them.
    /// </summary>
    private bool _showFraudButtons;
    private bool _verdictSubmitted;
    private bool _verdictConfirmationInFlight;

    private readonly Panel _identityPanel;
    private readonly UnknownScanLookupPanel _unknownLookupPanel;
    private readonly Label _nameLabel;
    private readonly Label _ageChip;
    /// <summary>
    /// This is a plain, non-readonly AgeChipState held alongside the readonly _ageChip label.
    /// </summary>
    private AgeChipState _ageChipStateForTesting;
    private readonly Label _banChip;
    private readonly Label _watchChip;
    private readonly Label _verifiedChip;
    private readonly Label _birthdayChip;
    private readonly FlowLayoutPanel _chipRow;
    private readonly Label _dobLabel;
    private readonly Label _idNumberLabel;
    private readonly Label _issuerLabel;
    private readonly Label _sexLabel;
    private readonly Label _documentTypeLabel;
    private readonly Label _countryLabel;
    /// <summary>
    /// Unlike the labels around it, this one is not readonly, so it can be assigned after
    /// construction.
    /// </summary>
    private Label _countryRowLabel;
    private readonly Label _expirationLabel;
    private readonly Label _militaryStripLabel;
    private readonly Label _statusLabel;
    private readonly Label _statusValue;

    private readonly Panel _imagesPanel;
    private readonly TableLayoutPanel _imageGrid;
    private readonly PictureBox _profileTile;
    private readonly PictureBox _webcamTile;
    private readonly PictureBox _idFrontTile;
    private readonly PictureBox _backTile;
    private readonly Panel _idFrontContainer;
    private readonly Panel _idBackContainer;
    private readonly Panel _webcamContainer;
    private readonly PictureBox _remoteCardTile;
    private readonly Panel _remoteCardContainer;

    /// <summary>
    /// The profile, webcam and last-webcam captions each have a variant ending in "(last visit)",
    /// while the remote card caption has none.
    /// </summary>
    private const string ProfileTileCaption = "Profile Photo";
    private const string WebcamTileCaption = "Live Photo";
    private const string ProfileTileReferenceCaption = "Profile Photo (last visit)";
    private const string WebcamTileReferenceCaption = "Live Photo (last visit)";
    private const string LastWebcamTileCaption = "Last Webcam";
    private const string LastWebcamTileReferenceCaption = "Last Webcam (last visit)";
    private const string RemoteCardTileCaption = "ID Card";

    private readonly Label _profileCaptionLabel;
    private readonly Label _webcamCaptionLabel;
    private readonly Label _profileEmptyState;
    private readonly Panel _profileContainer;
    /// <summary>
    /// The \r\n splits this placeholder into two lines when a Label shows it.
    /// </summary>
    private const string ProfileEmptyStateText = "Photo not captured\r\nUse Live Photo to verify";

    private readonly PictureBox _lastWebcamTile;
    private readonly Label _lastWebcamCaptionLabel;
    private readonly Panel _lastWebcamContainer;
    private readonly TableLayoutPanel _lastWebcamStrip;
    private const int LastWebcamStripHeight = 104;
    private readonly Panel _cardRowRightHost;
    private bool _lastWebcamPromoted;
    /// <summary>
    /// TableLayoutPanel rows are zero-based, so index 1 is the second row; 50f as a row percent is
    /// half of the percent-sized height.
    /// </summary>
    private const int IdCardRowIndex = 1;
    private const float IdCardRowPercent = 50f;
    private const int NarrowChromeWidthThreshold = 1400;
    /// <summary>
    /// The three evidence heights run 160, 112 and 88 from roomiest to most compact, and 900 is the
    /// viewport threshold named for the short height.
    /// </summary>
    private const int EvidencePanelDefaultHeight = 160;
    private const int EvidencePanelShortHeight = 112;
    private const int EvidencePanelLookupHeight = 88;
    private const int EvidencePanelShortViewportThreshold = 900;
    private int _imagesPanelBasePadding;
    private int _tileBaseMargin;
    /// <summary>
    /// These hold raw image bytes and are null until assigned, which is the default for an array
    /// field.
    /// </summary>
    private byte[] _referenceFaceBytes;
    private byte[] _referenceWebcamBytes;
    private byte[] _remoteCardBytes;
    private bool _scanProfileImagePainted;

    private readonly Panel _contentPanel;
    private readonly Panel _evidencePanel;
    private readonly Label _evidenceTitle;
    private readonly ListBox _reasonsList;
    private readonly Label _fraudScoreLabel;
    /// <summary>
    /// The Windows Forms timer raises Tick on the UI thread, so its handlers can touch these
    /// controls without marshalling.
    /// </summary>
    private readonly WinFormsTimer _autoReturnTimer;
    private readonly WinFormsTimer _flashTimer;
    private bool _flashState;
    /// <summary>
    /// Maps each Label instance to a float font size, keyed by the label object itself.
    /// </summary>
    private readonly Dictionary<Label, float> _baseFontSizes;
    /// <summary>
    /// This is null until a session is assigned, since it is a reference field with no initializer.
    /// </summary>
    private ScanSession _session;
    private bool _overrideApplied;
    private bool _autoDismissed;
    private readonly CloudPortalService _cloudPortal;
    private readonly Label _notesLabel;
    private string _lastNotesFetchIdNumber;
    /// <summary>
    /// The minimum age is readonly, so it is fixed once the control is built.
    /// </summary>
    private readonly int _minAge;
    private readonly SettingsSyncService _settingsSync;
    private readonly LoyaltyTierController _loyalty;
    private readonly IRecentVisitsClient _recentVisits;
    private readonly ICloudConnectivityMonitor _connectivity;
    private readonly IUserAnnotationStore _annotations;
    private LoyaltyTierIdentity _statusBoundIdentity;
    private string _statusBoundSessionId;
    /// <summary>
    /// The loyalty refresh keeps both its cancellation source and its Task as fields, so both
    /// outlive the method that starts them.
    /// </summary>
    private CancellationTokenSource _loyaltyCts;
    private Task _loyaltyRefreshTask;
    private readonly IModalAlertService _modalAlerts;
    private readonly IShellPresenter _shellPresenter;
    private readonly ProfileImageCache _profileImageCache;
    /// <summary>
    /// This is a nullable long, where null means no reference profile id is held; the session id
    /// string below records which session set it.
    /// </summary>
    private long? _referenceProfileId;
    private string _referenceBoundSessionId;
    private bool _referenceImageHandlerWired;
    private readonly IProfileStore _profileStore;
    private readonly ICloudProfileLookup _profileLookup;
    private readonly SessionStorageOptions _sessionStorageOptions;
    private readonly IScanImageClient _scanImageClient;
    private readonly ISessionStore _sessionStore;
    private readonly ISessionViewAuditor _viewAudit;
    /// <summary>
    /// The previous-webcam lookup keeps three fields: a token source, the session id it was bound
    /// to, and its Task.
    /// </summary>
    private CancellationTokenSource _previousWebcamCts;
    private string _previousWebcamBoundSessionId;
    private Task _previousWebcamTask;
    private CancellationTokenSource _remoteRefsCts;
    private Task _remoteRefsTask;
    private readonly IPortraitCandidateGate _portraitGate;
    private CancellationTokenSource _portraitGateCts;
    private Task _portraitGateTask;
    private readonly INetworkBanOverrideService _networkBanOverride;
    private bool _networkBanIgnored;
    private readonly IVenueOccupancyClient _occupancyClient;
    private readonly VenueOccupancyState _occupancyState;
    private readonly IStationNameProvider _stationName;
    /// <summary>
    /// The recount prompt delay is a readonly TimeSpan fixed at construction, while
    /// _occupancyRecountOffered beside it is a mutable flag.
    /// </summary>
    private readonly TimeSpan _occupancyRecountPromptAfter;
    private bool _occupancyRecountOffered;
    private Task _occupancyRecountTask;
    private bool _birthdayCelebrationOffered;
    private bool _isLiveScan;
    private const string DuplicatePriorPhotoCaption = "Photo from the previous scan";
    /// <summary>
    /// This equals 0.000001 as a float.
    /// </summary>
    private const float NegligibleWeight = 1e-06f;
}
