using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CloudStandIn;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.Storage;
using QuaroTro.Bridge.Edge.Forms;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Notifications;
using Serilog.Events;
using Xunit;

namespace QuaroTro.Bridge.Edge.Tests;

public sealed class StartPathTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// removes it with everything the test wrote.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "edge-tests-" + Guid.NewGuid().ToString("N"));

    public StartPathTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("warning", true, LogEventLevel.Warning)]
    [InlineData("3", true, LogEventLevel.Warning)]
    [InlineData("42", false, LogEventLevel.Information)]
    [InlineData(" ", false, LogEventLevel.Information)]
    public void Log_level_accepts_only_named_levels(string value, bool parsed, LogEventLevel level)
    {
        // "3" is accepted as the numeric value of Warning, but "42" is out of range and is
        // refused. A refused or blank value still leaves the result at Information.
        Assert.Equal(parsed, Program.TryParseLevel(value, out var result));
        Assert.Equal(level, result);
    }

    [Fact]
    public void Eula_gate_asks_until_the_installed_hash_is_recorded()
    {
        // This is 64 characters, the length of a SHA-256 digest in hex.
        var installed = new string('a', 64);
        var store = new ProgramDataEulaAcceptanceStore(Path.Combine(_dir, "eula.json"));

        Assert.True(EulaAcceptancePolicy.NeedsAcceptance(installed, store.GetAcceptedEulaSha256()));
        // With nothing recorded and the key activated in this session, there is no prior
        // acceptance to carry over.
        Assert.False(EulaAcceptancePolicy.ShouldSeedAcceptanceFromPriorInstall(installed, null, activatedThisSession: true));

        // The hash is recorded in upper case and then checked against lower case, so the
        // comparison must ignore case.
        Assert.True(store.RecordAccepted(installed.ToUpperInvariant(), DateTime.UtcNow));
        Assert.False(EulaAcceptancePolicy.NeedsAcceptance(installed, store.GetAcceptedEulaSha256()));
        // Any other installed hash must ask again.
        Assert.True(EulaAcceptancePolicy.NeedsAcceptance(new string('b', 64), store.GetAcceptedEulaSha256()));
    }

    [Fact]
    public async Task Sentinel_left_behind_reports_the_last_phase_and_a_deleted_one_does_not()
    {
        var path = Path.Combine(_dir, "session_sentinel.json");
        // Three instances share one path to stand for three launches in a row.
        var running = new SessionSentinel(NullLogger<SessionSentinel>.Instance, sentinelPath: path);
        running.WriteCurrentSession();
        running.UpdatePhase("shell_shown");

        var next = new SessionSentinel(NullLogger<SessionSentinel>.Instance, sentinelPath: path);
        await next.CheckPreviousSessionAsync(CancellationToken.None);
        Assert.Equal("shell_shown", next.PreviousSession?.Phase);

        // Deleting the file marks a clean exit, so the next launch sees no previous session.
        next.Delete();
        var clean = new SessionSentinel(NullLogger<SessionSentinel>.Instance, sentinelPath: path);
        await clean.CheckPreviousSessionAsync(CancellationToken.None);
        Assert.Null(clean.PreviousSession);
    }

    // A probe that sees a sibling: two launches racing, each seeing the other.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Second_instance_is_refused_while_the_first_holds_the_lock(bool probeSeesSibling)
    {
        // Names are unique per run, so parallel runs or an installed copy of the program cannot
        // hold the same mutex. The Local\ prefix scopes it to the logon session.
        var mutex = @"Local\QuaroTroBridgeEdge_Test_" + Guid.NewGuid().ToString("N");
        var pipe = "QuaroTro.Bridge.Edge.Test." + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(pipe, mutex, () => probeSeesSibling);
        using var second = new SingleInstance(pipe, mutex, () => probeSeesSibling);

        // Whatever the probe reports, the mutex alone decides which instance is first.
        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
    }

    [Fact]
    public void Activation_key_is_refused_through_the_cloud_with_the_forms_message()
    {
        using var server = StartServer();
        using var host = BuildHost(server.BaseAddress);
        using var form = host.Services.GetRequiredService<ActivationForm>();

        // Pumping stops as soon as the failure text appears.
        var status = Activate(form, "ABCD-EFGH-JKLM-NPQR", done: s => s.StartsWith("Activation failed", StringComparison.Ordinal));

        Assert.Equal("Activation failed: Key not active/valid or has been deleted from database.", status);
        Assert.Equal(1, server.Requests("validate.php"));
    }

    [Fact]
    public void Empty_key_is_rejected_before_any_cloud_call()
    {
        using var server = StartServer();
        using var host = BuildHost(server.BaseAddress);
        using var form = host.Services.GetRequiredService<ActivationForm>();

        // The predicate is true at once, so nothing is pumped. The message must already be set
        // when the click returns.
        var status = Activate(form, "   ", done: _ => true);

        Assert.Equal("Please enter a Bridge Key.", status);
        Assert.Equal(0, server.Requests("validate.php"));
    }

    // As Program.Main runs it: the UI objects made on the UI thread, the host started off it, the
    // scanners started on the first idle of the message loop, which ends after the first scan.
    [Fact]
    public void Exit_after_a_scan_stops_and_disposes_the_host_within_the_shutdown_budget()
    {
        using var server = StartServer();
        // A one-second simulated interval lets the first session start well inside the 20-second
        // limit.
        var host = BuildHost(server.BaseAddress, ("Scanner:UseSimulated", "true"), ("Scanner:SimulatedIntervalSeconds", "1"));
        var previous = SynchronizationContext.Current;
        // UI objects created below pick up this context, as on the program's UI thread. The
        // finally block puts the previous one back.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            // Resolving these now creates them on this thread before the host starts.
            host.Services.GetRequiredService<BridgeApplicationContext>();
            host.Services.GetRequiredService<ITrayMenuActions>();
            host.Services.GetRequiredService<INotificationService>();
            // The host starts on a pool thread so its startup does not run on, or capture, this
            // thread's context. This thread blocks until the start is done.
            Task.Run(() => host.Start()).GetAwaiter().GetResult();
            var scanners = host.Services.GetRequiredService<IScannerSafeHost>();
            using var form = new Form();
            var scanned = false;
            // SessionStarted can be raised off the UI thread. BeginInvoke moves the flag and the
            // Close onto the form's thread.
            host.Services.GetRequiredService<PipelineEvents>().SessionStarted += (_, _) => form.BeginInvoke((Action)(() => { scanned = true; form.Close(); }));
            // If no session starts, this closes the form after 20 s and the scanned assertion
            // fails instead of hanging.
            using var giveUp = new System.Windows.Forms.Timer { Interval = 20_000, Enabled = true };
            giveUp.Tick += (_, _) => form.Close();
            EventHandler? idle = null;
            Application.Idle += idle = (_, _) =>
            {
                // The handler removes itself, so the scanners are created and started only on the
                // first idle.
                Application.Idle -= idle;
                scanners.EnsureCreated();
                _ = ScannerStartupOrchestrator.RunAsync(scanners.StartAsync, new BootReadiness());
            };
            Application.Run(form);
            Assert.True(scanned);

            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The token bounds the shutdown itself, and the 10-second Wait bounds the test. Wait
            // returns false if the task is still running.
            Assert.True(ProcessLifecycle.GracefulShutdownAsync(host, budget.Token).Wait(TimeSpan.FromSeconds(10)), "the shutdown did not end within its budget");
            host.Dispose();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [Fact]
    public void Capture_probe_takes_a_sequence_by_name_only()
        => Assert.Equal(2, BelmezaCapturePathProbeHost.RunFromConsole(new[] { "--belmeza-capture-probe", "42" }));

    // The station's database, as the console mode opens it; the test's rows are told by their id.
    [Fact]
    public void Portrait_export_to_a_day_ends_before_the_next_midnight()
    {
        // This opens the station's real database, not a copy. Rows are marked with a fresh id and
        // removed in finally, even if an assertion fails.
        var database = new SessionDatabase(new LocalDbKeyProvider(logger: null), logger: null);
        var id = Guid.NewGuid().ToString("N");
        void Sql(string sql, params (string Name, string Value)[] values)
        {
            using var connection = database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }

        var csv = Path.Combine(_dir, "portraits.csv");
        try
        {
            // The first time is the last millisecond of 1 May, and the second is the next
            // midnight.
            foreach (var at in new[] { "2031-05-01T23:59:59.999Z", "2031-05-02T00:00:00Z" })
            {
                var sample = $"{{\"session_id\":\"{id}\",\"scanner_family\":\"M500\",\"portrait_present\":true,\"tier\":\"t\",\"escalated\":false,\"from_back_channel\":false,\"face_ms\":1,\"recorded_at_utc\":\"{at}\"}}";
                Sql("INSERT INTO fraud_feedback (channel, payload_json, captured_at_utc) VALUES ('portrait_outcome', $sample, $at)", ("$sample", sample), ("$at", at));
            }

            // A one-day range includes 23:59:59.999 but not 00:00 of the next day.
            Assert.Equal(0, PortraitTelemetryExportHost.RunFromConsole(new[] { "--export-portrait-telemetry", "--from", "2031-05-01", "--to", "2031-05-01", "--out", csv }));
            // Other rows in the database are filtered out by id. The first CSV column is the
            // recorded time as stored.
            Assert.Equal(new[] { "2031-05-01T23:59:59.999Z" }, File.ReadLines(csv).Where(l => l.Contains(id)).Select(l => l.Split(',')[0]));
        }
        finally
        {
            // The id is bound as a parameter and joined into the pattern in SQL.
            Sql("DELETE FROM fraud_feedback WHERE payload_json LIKE '%' || $id || '%'", ("$id", id));
        }
    }

    private static CloudStandInServer StartServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new CloudStandInServer(port);
        server.Start();
        return server;
    }

    // The program's own composition root, as Program adds to it, pointed at the stand-in and at a
    // private folder.
    private IHost BuildHost(string apiBase, params (string Key, string Value)[] settings) => Host.CreateDefaultBuilder()
        .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Cloud:ApiBase"] = apiBase,
            ["UserSettings:Path"] = Path.Combine(_dir, "user-settings.json"),
            ["SessionStorage:BasePath"] = Path.Combine(_dir, "sessions"),
        }.Concat(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value)))))
        .ConfigureServices((context, services) =>
        {
            ServiceRegistration.ConfigureServices(context, services);
            services.AddSingleton<ShellWindow>();
            // Both registrations resolve to the same ShellWindow singleton.
            services.AddSingleton<IShellPresenter>(sp => sp.GetRequiredService<ShellWindow>());
            // Transient, so each test gets its own form to dispose.
            services.AddTransient<ActivationForm>();
        })
        .Build();

    // Types the key, clicks Activate and pumps messages until the status line settles. As on the
    // program's UI thread, the form's awaits resume on this thread's message loop.
    private static string Activate(ActivationForm form, string key, Func<string, bool> done)
    {
        // The controls are private fields read by name. Renaming one makes the `!` throw at run
        // time.
        T Field<T>(string name) => (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            form.Show();
            Field<TextBox>("_keyInput").Text = key;
            var status = Field<Label>("_statusLabel");
            Field<Button>("_activateButton").PerformClick();
            // After 30 s the current text is returned anyway, so a failing assertion shows what
            // the status actually said.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done(status.Text) && DateTime.UtcNow < deadline)
            {
                // DoEvents runs the continuations that the form's awaits posted to this context.
                Application.DoEvents();
                Thread.Sleep(20);
            }

            return status.Text;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
