using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

public class RulesTests
{
    private static ExtractedBarcodeData Card(string? id, string last, DateOnly? dob) =>
        new("ANNA", last, null, dob, null, id, "CA", null, null, null, null, RawData: string.Empty);

    private static WatchBanEntry Entry(WatchBanListType list, string id, string last, DateOnly dob) =>
        new(id, last, "ANNA", dob, list, "test", DateTime.UtcNow);

    [Fact]
    public void Watch_and_ban_lists_match_by_normalised_id_then_by_surname_and_birth_date()
    {
        var lists = new InMemoryWatchBanListService(Options.Create(new WatchBanOptions()));
        lists.AddEntry(Entry(WatchBanListType.Ban, "D123-4567", "SMITH", new DateOnly(1990, 1, 2)));
        lists.AddEntry(Entry(WatchBanListType.Watch, "W999", "JONES", new DateOnly(1985, 3, 4)));

        var byId = lists.Check(Card("d 1234567", "OTHER", null), null);
        Assert.True(byId.IsBanMatch && !byId.IsWatchMatch);
        var byNameAndDob = lists.Check(Card("X1", "jones", new DateOnly(1985, 3, 4)), null);
        Assert.True(byNameAndDob.IsWatchMatch && !byNameAndDob.IsBanMatch);
        Assert.False(lists.Check(Card("X1", "JONES", new DateOnly(1985, 3, 5)), null).IsWatchMatch);
    }

    [Fact]
    public async Task A_ban_list_the_purge_guard_skips_is_neither_applied_nor_stored()
    {
        var lists = new InMemoryWatchBanListService(Options.Create(new WatchBanOptions()));
        lists.UpdateList(WatchBanListType.Ban, Enumerable.Range(1, 10).Select(i => Entry(WatchBanListType.Ban, "B" + i, "SMITH", new DateOnly(1990, 1, 2))).ToList());
        var store = new SqliteWatchBanStore(TestDb.Create(), NullLogger<SqliteWatchBanStore>.Instance);
        var cloud = new CloudStub(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("[{\"id_number\":\"B1\",\"first_name\":\"ANNA\",\"last_name\":\"SMITH\"}]") });

        await SyncOnce(new WatchBanSyncService(cloud, lists, CloudOptions, Options.Create(new WatchBanOptions()), NullLogger<WatchBanSyncService>.Instance, store, TimeSpan.FromHours(1)));

        Assert.Equal(10, lists.CountByListType(WatchBanListType.Ban));
        Assert.Equal(0, await store.CountAsync(WatchBanListType.Ban, CancellationToken.None));
    }

    [Fact]
    public async Task A_cloud_timeout_counts_as_a_failed_watch_ban_sync()
    {
        var cloud = new CloudStub(_ => throw new TaskCanceledException("HttpClient.Timeout"));
        var sync = new WatchBanSyncService(cloud, new InMemoryWatchBanListService(Options.Create(new WatchBanOptions())), CloudOptions,
            NullLogger<WatchBanSyncService>.Instance, TimeSpan.FromHours(1));

        await SyncOnce(sync);

        Assert.Equal(1, sync.ConsecutiveFailures);
    }

    private static readonly IOptions<CloudClientOptions> CloudOptions = Options.Create(new CloudClientOptions { ApiBase = "http://127.0.0.1:9/api", Serial = "SERIAL-1" });

    private static async Task SyncOnce(WatchBanSyncService sync)
    {
        await sync.StartAsync(CancellationToken.None);
        for (var i = 0; i < 100 && !sync.FirstSyncAttempted; i++)
            await Task.Delay(50);
        await sync.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Activation_refused_by_the_cloud_fails_and_keeps_uploads_paused()
    {
        var options = Options.Create(new CloudClientOptions { ApiBase = "http://127.0.0.1:9/api" });
        var http = new CloudStub();
        var cloud = new HttpCloudClient(http, options, NullLogger<HttpCloudClient>.Instance);
        var uploads = new UploadAllowanceState(NullLogger<UploadAllowanceState>.Instance);
        var activation = new ActivationService(cloud, http, WindowsFingerprintSource.Default, options,
            NullLogger<ActivationService>.Instance, uploadAllowance: uploads);

        var result = await activation.ActivateAsync("SERIAL-1", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("/api/bridge/validate.php", http.LastUri!.AbsolutePath);
        Assert.False(uploads.IsAllowed);
    }

    [Fact]
    public async Task Cloud_urls_keep_a_host_name_that_starts_with_api()
    {
        const string apiBase = "http://apihost.example/api";
        Assert.Equal("http://apihost.example/remote_scanner/bridge/poll.php", RemoteScannerUrlBuilder.BuildBridgeEndpoint(apiBase, "poll.php"));
        var (update, portal) = (new CloudStub(), new CloudStub());
        var options = Options.Create(new CloudClientOptions { ApiBase = apiBase, Serial = "SERIAL-1" });
        await new AutoUpdateService(update, options, NullLogger<AutoUpdateService>.Instance).CheckEdgeUpdateAsync("1.0", CancellationToken.None);
        Assert.Equal("http://apihost.example/downloads/latest.json", update.LastUri?.ToString());
        await new CloudPortalService(portal, options, NullLogger<CloudPortalService>.Instance).GetNotesAsync("D1");
        Assert.Equal("http://apihost.example/cloudSystem/api/get_notes.php", portal.LastUri?.GetLeftPart(UriPartial.Path));
    }

    [Fact]
    public void Decision_policy_denies_under_age_and_expired_documents()
    {
        var today = new DateOnly(2026, 12, 13);
        var evidence = new EvidenceProfile(ScannerFamily.M500, true, false, false, true, true, true, true, false,
            0.95f, 0f, SyncFreshness.Fresh(DateTime.UtcNow, TimeSpan.FromHours(1)), SyncFreshness.Fresh(DateTime.UtcNow, TimeSpan.FromHours(1)));
        DecisionOutcome Decide(DateOnly dob, DateOnly expiry) => new DecisionPolicy().Evaluate(evidence, dob, expiry,
            false, false, false, DateTime.UtcNow, new AgeVerificationOptions(), new FraudThresholdOptions(), localToday: today);

        Assert.Equal(DecisionVerdict.Allow, Decide(new DateOnly(1990, 1, 1), today.AddYears(2)).Verdict);
        var minor = Decide(today.AddYears(-21).AddDays(1), today.AddYears(2));
        Assert.Contains(ReviewReason.Underage, minor.Reasons);
        Assert.NotEqual(DecisionVerdict.Allow, minor.Verdict);
        Assert.Contains(ReviewReason.ExpiredId, Decide(new DateOnly(1990, 1, 1), today.AddDays(-1)).Reasons);
    }

    [Fact]
    public void Passport_mrz_decodes_with_check_digits()
    {
        const string mrz = "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<\nL898902C36UTO7408122F1204159ZE184226B<<<<<10";
        var decoder = new IcaoMrzDecoder(NullLogger<IcaoMrzDecoder>.Instance);

        var data = decoder.Parse(mrz);
        Assert.NotNull(data);
        Assert.Equal(("ERIKSSON", "L898902C3", new DateOnly(1974, 8, 12)), (data!.LastName, data.IdNumber, data.DateOfBirth));
        Assert.Null(decoder.Parse(mrz.Replace("L898902C36", "L898902C35")));
    }

    [Fact]
    public void Aamva_id_number_keeps_a_licence_number_with_a_tag_like_run() =>
        Assert.Equal("WDLABCD456DG", AamvaIdNumberExtractor.ExtractFromRawAamva("@\n\u001e\rANSI 636000090002DL00410278ZV03190008DLDAQWDLABCD456DG\nDCSSAMPLE\n"));

    [Fact]
    public void Label_ocr_keeps_names_address_and_state_on_their_own_lines()
    {
        const string ocr = "DRIVER LICENSE\n1 PUBLIC\nVETERAN\n2 JOHN QUINCY\nDONOR\n3 DOB 01/02/1980\n4d D1234562\n8 123 MAIN ST\nSPRINGFIELD, IL 62701\n";
        var data = AamvaLabelOcrExtractor.Extract(ocr).Data!;
        Assert.Equal(("PUBLIC", "JOHN", "QUINCY"), (data.LastName, data.FirstName, data.MiddleName));
        Assert.Equal(("123 MAIN ST, SPRINGFIELD", "IL"), (data.Address, data.State));
    }

    [Theory]
    [InlineData(7, true)]
    [InlineData(23, true)]
    [InlineData(12, false)]
    public void Update_install_window_wraps_past_midnight(int hour, bool inside) =>
        Assert.Equal(inside, StaleUpdatePolicy.IsWithinWindow(new TimeOnly(hour, 0), new TimeOnly(22, 0), new TimeOnly(8, 0)));

    [Fact]
    public void Handheld_scan_without_a_face_crop_is_not_marked_check_id_manually()
    {
        bool Warns(ScannerFamily family) => DisplayFormatters.BuildCropReliabilityWarning(new ScanSession
        {
            SessionId = "s", Stage = PipelineStage.Decided, ScannerFamily = family, CapturedAtUtc = DateTime.UtcNow, BarcodeData = Card("D1", "SMITH", null),
        }).ShouldWarn;
        Assert.False(Warns(ScannerFamily.Handheld));
        Assert.True(Warns(ScannerFamily.M500));
    }
}
