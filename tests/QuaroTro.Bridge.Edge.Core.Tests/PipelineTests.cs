using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Jurisdiction;
using QuaroTro.Bridge.Edge.Core.Ocr;
using QuaroTro.Bridge.Edge.Core.Orientation;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Scoring;
using QuaroTro.Bridge.Edge.Core.Security;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

public sealed class PipelineTests : IDisposable
{
    // An AAMVA licence as a handheld wedge delivers it: the header and the first element share a line.
    private const string AamvaLicence =
        "@\n\u001e\rANSI 636014090102DL00410288ZC03290024DLDAQD1234562\nDCSPUBLIC\nDACJOHN\nDADQUINCY\n" +
        "DBD08312013\nDBB08311977\nDBA08312099\nDBC1\nDAG789 E OAK ST\nDAIANYTOWN\nDAJCA\nDAK902230000\nDCGUSA\n";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Ban_listed_licence_from_the_handheld_goes_through_every_stage_to_a_saved_deny()
    {
        var events = new PipelineEvents();
        var stages = new List<PipelineStage>();
        events.StageCompleted += (_, e) => stages.Add(e.CompletedStage);
        ScanSession? completed = null;
        events.SessionCompleted += (_, s) => completed = s;

        var session = await BuildPipeline(events, FreshLists(Entry(WatchBanListType.Ban))).ProcessAsync(HandheldCapture(), CancellationToken.None);

        Assert.Same(session, completed);
        Assert.Equal(new[] { PipelineStage.Oriented, PipelineStage.Decoded, PipelineStage.OcrComplete, PipelineStage.FaceCropped, PipelineStage.Scored, PipelineStage.Decided, PipelineStage.Persisted }, stages.ToArray());
        Assert.Equal((BarcodeDataSource?)BarcodeDataSource.RawBarcodeDecoded, session.BarcodeSource);
        Assert.Equal("D1234562", session.BarcodeData!.IdNumber);
        Assert.Equal(DecisionVerdict.Deny, session.Decision!.Verdict);
        Assert.Contains(ReviewReason.BanListMatch, session.Decision.Reasons);
        Assert.True(File.Exists(Path.Combine(session.SessionFolderPath!, "meta.json")));
    }

    [Fact]
    public async Task A_ban_found_only_on_the_peer_network_denies_like_a_local_one()
    {
        var peerEntry = Entry(WatchBanListType.Ban);
        var pipeline = BuildPipeline(new PipelineEvents(), FreshLists(), new PeerBan(peerEntry));

        var session = await pipeline.ProcessAsync(HandheldCapture(), CancellationToken.None);

        Assert.Equal(DecisionVerdict.Deny, session.Decision!.Verdict);
        Assert.Same(peerEntry, session.WatchBanResult!.BanEntry);
    }

    [Fact]
    public async Task A_scan_cancelled_while_the_min_age_setting_syncs_ends_as_a_failed_session()
    {
        var events = new PipelineEvents();
        ScanSession? failed = null;
        events.SessionFailed += (_, s) => failed = s;
        var sync = new SettingsSyncService(new CloudStub(),
            Options.Create(new CloudClientOptions { ApiBase = "http://127.0.0.1:9/api", Serial = "SERIAL-1" }),
            NullLogger<SettingsSyncService>.Instance);

        var session = await BuildPipeline(events, FreshLists(), settingsSync: sync).ProcessAsync(HandheldCapture(), new CancellationToken(canceled: true));

        Assert.Equal(PipelineStage.Failed, session.Stage);
        Assert.Same(session, failed);
    }

    [Theory]
    [InlineData(77, false, 1977)]
    [InlineData(26, false, 2026)]
    [InlineData(27, false, 1927)]
    [InlineData(31, true, 2031)]
    [InlineData(80, true, 1980)]
    [InlineData(1999, false, 1999)]
    public void Two_digit_years_expand_around_the_reference_year(int year, bool isExpiry, int expected)
        => Assert.Equal(expected, TwoDigitYearExpander.Expand(year, 2026, isExpiry));

    [Fact]
    public void Card_images_are_purged_only_for_identified_sessions_from_an_earlier_business_day()
    {
        Assert.True(CardImagePurgePolicy.TryReadMeta("{\"captured_at_utc\":\"2026-12-12T09:00:00Z\",\"profile_id\":42}", out var at, out var identified));
        Assert.True(identified);
        var boundary = new DateTime(2026, 12, 13, 6, 0, 0, DateTimeKind.Utc);
        Assert.Equal(CardImagePurgeDecision.Purge, CardImagePurgePolicy.Decide(at, identified, boundary));
        Assert.Equal(CardImagePurgeDecision.Keep, CardImagePurgePolicy.Decide(at, false, boundary));
        Assert.Equal(CardImagePurgeDecision.Keep, CardImagePurgePolicy.Decide(boundary.AddHours(1), true, boundary));
        Assert.False(CardImagePurgePolicy.TryReadMeta("not json", out _, out _));
    }

    [Fact]
    public void Mrz_is_found_in_noisy_ocr_and_rebuilt_from_lines_read_on_different_channels()
    {
        const string line1 = "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<";
        const string line2 = "L898902C36UTO7408122F1204159ZE184226B<<<<<10";
        var noisy = Ocr("UTOPIA PASSPORT\n" + line1.Substring(0, 30) + " " + line1.Substring(30, 12) + "\n" + line2.ToLowerInvariant());
        Assert.Equal(line1 + "\n" + line2, OcrMrzExtractor.ExtractFromResults(new[] { noisy }));

        var td1 = new[] { "I<UTOD231458907<<<<<<<<<<<<<<<", "7408122F1204159UTO<<<<<<<<<<<6", "ERIKSSON<<ANNA<MARIA<<<<<<<<<<" };
        var channels = new[] { Ocr(td1[2] + "\nnoise"), Ocr(td1[0] + "\n" + td1[1].Substring(0, 28)) };
        Assert.Null(OcrMrzExtractor.ExtractFromResults(channels));
        Assert.Equal(3, OcrMrzExtractor.CountNearTd1Lines(channels));
        Assert.Equal(string.Join("\n", td1[0], td1[1].Substring(0, 28) + "<<", td1[2]), OcrMrzExtractor.RecoverTd1FromChannels(channels));
    }

    [Fact]
    public void Aamva_payload_is_read_into_identity_fields()
    {
        var decoder = new Pdf417BarcodeDecoder(NullLogger<Pdf417BarcodeDecoder>.Instance);
        var data = decoder.Decode(AamvaLicence)!;
        Assert.Equal(("JOHN", "PUBLIC", "QUINCY"), (data.FirstName, data.LastName, data.MiddleName));
        Assert.Equal(new DateOnly(1977, 8, 31), data.DateOfBirth);
        Assert.Equal(("CA", "M", "DL"), (data.JurisdictionCode, data.Sex, data.DocumentType));
        Assert.Null(decoder.Decode("not a licence"));
    }

    [Fact]
    public async Task Retention_deletes_uploaded_sessions_past_retention_and_counts_the_rest()
    {
        var sessions = Path.Combine(_root, "sessions");
        WriteSession(sessions, "old-uploaded", DateTime.UtcNow.AddDays(-10), uploaded: true);
        WriteSession(sessions, "old-pending", DateTime.UtcNow.AddDays(-10), uploaded: false);
        WriteSession(sessions, "recent", DateTime.UtcNow.AddDays(-1), uploaded: true);
        var retention = new RetentionService(
            TestDb.Create(),
            new SessionFolderEnumerator(Options.Create(new SessionStorageOptions { BasePath = sessions }), NullLogger<SessionFolderEnumerator>.Instance),
            DpapiSessionStore.CreateUnlogged(),
            new FixedOptions<RetentionOptions>(new RetentionOptions { RetentionDays = 7 }),
            NullLogger<RetentionService>.Instance);

        Assert.Equal(1, await retention.RunOnceAsync(CancellationToken.None, true));
        Assert.False(Directory.Exists(Path.Combine(sessions, "old-uploaded")));
        Assert.Equal(2, retention.SessionFolderCount);
        Assert.Equal(1, retention.UnuploadedSessionCount);
        Assert.NotNull(retention.LastDeletionAtUtc);
    }

    [Fact]
    public void Pin_bypass_lasts_fifteen_minutes()
    {
        var clock = new ManualClock();
        var bypass = new AdminPinBypass(clock);
        Assert.False(bypass.IsActive());
        bypass.Grant();
        clock.Advance(TimeSpan.FromMinutes(14));
        Assert.True(bypass.IsActive());
        clock.Advance(TimeSpan.FromMinutes(2));
        Assert.False(bypass.IsActive());
    }

    private ScanPipeline BuildPipeline(PipelineEvents events, IWatchBanListService lists, IPeerListCheckService? peer = null, SettingsSyncService? settingsSync = null)
    {
        var storage = Options.Create(new SessionStorageOptions { BasePath = _root });
        return new ScanPipeline(
            events,
            new EmguCvOrientationService(NullLogger<EmguCvOrientationService>.Instance),
            new CompositeBarcodeDecoder(
                new Pdf417BarcodeDecoder(NullLogger<Pdf417BarcodeDecoder>.Instance),
                new MilitaryBarcodeDecoder(NullLogger<MilitaryBarcodeDecoder>.Instance),
                new UsidBarcodeDecoder(NullLogger<UsidBarcodeDecoder>.Instance)),
            new IcaoMrzDecoder(NullLogger<IcaoMrzDecoder>.Instance),
            new OrchestratingOcrService(Array.Empty<IOcrEngineAdapter>(), NullLogger<OrchestratingOcrService>.Instance),
            new DnnFaceDetector(NullLogger<DnnFaceDetector>.Instance, _root),
            new CompositeFraudScoringEngine(Array.Empty<IFraudCheck>(), NullLogger<CompositeFraudScoringEngine>.Instance),
            new DecisionPolicy(),
            new JurisdictionResolver(),
            lists,
            new IdentityDuplicateDetector(Options.Create(new DuplicateDetectionOptions()), storage, NullLogger<IdentityDuplicateDetector>.Instance),
            new SessionPersister(_root, NullLogger<SessionPersister>.Instance),
            Options.Create(new AgeVerificationOptions()),
            Options.Create(new FraudThresholdOptions()),
            NullLogger<ScanPipeline>.Instance,
            peerListCheck: peer,
            settingsSync: settingsSync);
    }

    private static CapturedSession HandheldCapture() =>
        new("handheld-" + Guid.NewGuid().ToString("N"), ScannerFamily.Handheld, DateTime.UtcNow,
            null, null, null, null, null, null, AamvaLicence, null);

    private static InMemoryWatchBanListService FreshLists(params WatchBanEntry[] bans)
    {
        var lists = new InMemoryWatchBanListService(Options.Create(new WatchBanOptions()));
        lists.UpdateList(WatchBanListType.Ban, bans);
        lists.UpdateList(WatchBanListType.Watch, Array.Empty<WatchBanEntry>());
        return lists;
    }

    private static WatchBanEntry Entry(WatchBanListType list) =>
        new("D1234562", "PUBLIC", "JOHN", null, list, "test", DateTime.UtcNow);

    private static TaggedOcrResult Ocr(string text) => new(text, OcrEngine.Tesseract, TimeSpan.Zero, 0.5f);

    private static void WriteSession(string root, string id, DateTime capturedAtUtc, bool uploaded)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, id)).FullName;
        File.WriteAllText(Path.Combine(folder, "meta.json"), $"{{\"session_id\":\"{id}\",\"captured_at_utc\":\"{capturedAtUtc:O}\"}}");
        if (uploaded)
            File.WriteAllText(Path.Combine(folder, ".uploaded"), string.Empty);
    }

    private sealed class PeerBan(WatchBanEntry entry) : IPeerListCheckService
    {
        public Task<PeerListCheckResult> CheckAsync(string idNumber, string firstName, string lastName, DateOnly? dob, CancellationToken ct)
            => Task.FromResult(new PeerListCheckResult(true, true, false, entry));
    }

    private sealed class FixedOptions<T>(T value) : IOptionsMonitor<T>
    {
        public T CurrentValue => value;

        public T Get(string? name) => value;

        public IDisposable? OnChange(Action<T, string?> listener) => null;
    }

    private sealed class ManualClock : TimeProvider
    {
        private DateTimeOffset _now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => _now;

        public void Advance(TimeSpan by) => _now += by;
    }
}
