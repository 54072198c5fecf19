using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Scanning;
using QuaroTro.Bridge.Edge.Core.Storage;
using Xunit;

namespace QuaroTro.Bridge.Edge.Core.Tests;

public class UploadTests
{
    [Fact]
    public async Task Backlog_uploads_a_saved_session_once_uploads_are_allowed()
    {
        var root = Path.Combine(Path.GetTempPath(), "core-upload-" + Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(root, "saved", "s-42");
        var store = new DpapiSessionStore(NullLogger<DpapiSessionStore>.Instance);
        Directory.CreateDirectory(folder);
        await store.WriteBytesAsync(Path.Combine(folder, "meta.json"), Encoding.UTF8.GetBytes("{\"session_id\":\"s-42\",\"verdict\":\"Allow\"}"));
        await store.WriteBytesAsync(Path.Combine(folder, "face_crop.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

        var cloud = new RecordingCloud();
        var allowance = new UploadAllowanceState(NullLogger<UploadAllowanceState>.Instance);
        var uploader = new BacklogUploader(cloud, new PipelineEvents(), NullLogger<BacklogUploader>.Instance,
            storageOptions: Options.Create(new SessionStorageOptions { BasePath = Path.Combine(root, "base") }),
            cloudOptions: Options.Create(new CloudClientOptions { Serial = "SERIAL-1" }),
            uploadAllowance: allowance, sessionStore: store);
        await uploader.StartAsync(CancellationToken.None);
        try
        {
            allowance.Resume();
            await uploader.EnqueueAsync(new ScanSession
            {
                SessionId = "s-42",
                Stage = PipelineStage.Persisted,
                ScannerFamily = ScannerFamily.M500,
                CapturedAtUtc = DateTime.UtcNow,
                SessionFolderPath = folder,
            });
            for (var i = 0; i < 100 && uploader.UploadedCount == 0; i++)
                await Task.Delay(100);
        }
        finally
        {
            await uploader.StopAsync(CancellationToken.None);
        }

        var payload = Assert.Single(cloud.Uploads);
        Assert.Equal("s-42", payload.SessionId);
        Assert.Contains("\"verdict\":\"Allow\"", payload.MetaJson);
        Assert.Equal(1, uploader.UploadedCount);
    }

    [Fact]
    public async Task Ml_feedback_captured_while_an_upload_is_in_flight_stays_pending()
    {
        var log = new ScoringLog(Path.Combine(Path.GetTempPath(), "core-mlsync-" + Guid.NewGuid().ToString("N"), "scoring_feedback.jsonl"));
        log.Append(Feedback());
        var cloud = new CloudStub(_ =>
        {
            Thread.Sleep(20);
            log.Append(Feedback()); // a scan finishes while the upload is in flight
            Thread.Sleep(20);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
        });
        var state = new StateStore();
        var ml = new MLSyncHostedService(new MLFeedbackSyncService(cloud, CloudOptions, NullLogger<MLFeedbackSyncService>.Instance),
            state, new[] { log }, NullLogger<MLSyncHostedService>.Instance, cloudOptions: CloudOptions);

        await ml.FlushUploadAsync(TimeSpan.FromSeconds(10));

        Assert.NotNull(state.Load().LastUploadUtc);
        Assert.NotNull(log.DrainPendingJson(state.Load().LastUploadUtc));
    }

    [Fact]
    public async Task Scan_image_named_by_a_root_relative_path_is_fetched_from_the_api_server()
    {
        var cloud = new CloudStub(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(new byte[] { 0x89, 0x50 }) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } },
        });
        var client = new HttpScanImageClient(cloud, CloudOptions, NullLogger<HttpScanImageClient>.Instance);

        var image = await client.FetchAsync("/api/verify_scan.php?id=7", null, "s-7", CancellationToken.None);

        Assert.Equal(ScanImageStatus.Ok, image.Status);
        Assert.Equal("http://127.0.0.1:9/api/verify_scan.php?id=7", cloud.LastUri!.ToString());
    }

    [Fact]
    public async Task Cloud_reads_that_time_out_report_error_or_unavailable_instead_of_a_cancellation()
    {
        var timedOut = new CloudStub(_ => throw new TaskCanceledException("The request timed out"));

        var image = await new HttpScanImageClient(timedOut, CloudOptions, NullLogger<HttpScanImageClient>.Instance)
            .FetchAsync("https://127.0.0.1:9/api/verify_scan.php?id=7", null, "s-7", CancellationToken.None);
        var search = await new HttpManualCheckInSearchClient(timedOut, CloudOptions, NullLogger<HttpManualCheckInSearchClient>.Instance)
            .SearchAsync("Public", 5, CancellationToken.None);

        Assert.Equal(ScanImageStatus.Error, image.Status);
        Assert.Equal(ManualCheckInSearchStatus.Unavailable, search.Status);
    }

    private static IOptions<CloudClientOptions> CloudOptions { get; } =
        Options.Create(new CloudClientOptions { ApiBase = "http://127.0.0.1:9/api", Serial = "SERIAL-1" });

    private static FraudFeedbackEntry Feedback() => new() { Features = new[] { 1.0 }, Label = 1, Ts = DateTime.UtcNow.ToString("O") };

    private sealed class ScoringLog(string path) : FraudFeedbackLogStore(path, NullLogger.Instance)
    {
        public override FraudFeedbackChannel Channel => FraudFeedbackChannel.ScoringFeedback;
    }

    private sealed class StateStore : IMLSyncStateStore
    {
        private MLSyncState _state = new();
        public MLSyncState Load() => _state;
        public void Save(MLSyncState state) => _state = state;
    }

    private sealed class RecordingCloud : ICloudClient
    {
        public List<SessionUploadPayload> Uploads { get; } = new();

        public Task<IngestResult> IngestSessionAsync(SessionUploadPayload payload, CancellationToken ct)
        {
            lock (Uploads) Uploads.Add(payload);
            return Task.FromResult(new IngestResult(true, null));
        }

        public Task<ActivationResult> ValidateAsync(string key, string machineFingerprint, CancellationToken ct) => throw new NotSupportedException();
        public Task<CheckActivationResult> CheckActivationAsync(string serial, string machineFingerprint, string buildingFingerprint, CancellationToken ct) => throw new NotSupportedException();
        public Task<AutoLoginResult> GetAutoLoginUrlAsync(string? redirect, CancellationToken ct) => throw new NotSupportedException();
        public Task<TelemetryResult> UploadTelemetryAsync(TelemetryBatch batch, CancellationToken ct) => throw new NotSupportedException();
    }
}
