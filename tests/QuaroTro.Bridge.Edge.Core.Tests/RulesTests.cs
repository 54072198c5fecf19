using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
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
    public async Task Activation_refused_by_the_cloud_fails_and_keeps_uploads_paused()
    {
        var options = Options.Create(new CloudClientOptions { ApiBase = "http://127.0.0.1:9/api" });
        var http = new RefusingFactory();
        var cloud = new HttpCloudClient(http, options, NullLogger<HttpCloudClient>.Instance);
        var uploads = new UploadAllowanceState(NullLogger<UploadAllowanceState>.Instance);
        var activation = new ActivationService(cloud, http, WindowsFingerprintSource.Default, options,
            NullLogger<ActivationService>.Instance, uploadAllowance: uploads);

        var result = await activation.ActivateAsync("SERIAL-1", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("/api/bridge/validate.php", http.LastPath);
        Assert.False(uploads.IsAllowed);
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

    private sealed class RefusingFactory : IHttpClientFactory
    {
        public string? LastPath { get; private set; }

        public HttpClient CreateClient(string name) => new(new Refusing(this));

        private sealed class Refusing(RefusingFactory owner) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                owner.LastPath = request.RequestUri!.AbsolutePath;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }
        }
    }
}
