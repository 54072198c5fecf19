using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Entry side of the worker process, which reads JSON request lines from stdin and answers each
/// with exactly one JSON line on stdout.
/// </summary>
public static class BelmezaAviScanWorkerHost
{
    public const string CommandLineSwitch = "--belmeza-aviscan-worker";

    /// <summary>
    /// Exit code for "capture delivered, worker not needed any longer."
    /// Returned by <see cref="Run"/> when the worker handed a capture off, so <see cref="RunFromConsole"/>
    /// can end the process immediately instead of running shutdown cleanup.
    /// </summary>
    internal const int ExitAfterCaptureCode = 2;

    public static int RunFromConsole()
    {
        Action<string> pipeTrace = WriteTrace;
        try
        {
            using var reader = new StreamReader(Console.OpenStandardInput(), Utf8NoBom);
            // AutoFlush is off because Run flushes after each response line, so every reply
            // reaches the host as one whole line.
            using var writer = new StreamWriter(Console.OpenStandardOutput(), Utf8NoBom) { AutoFlush = false };
            using var engine = new DefaultAviScanCaptureEngine(NullLogger.Instance);
            pipeTrace($"aviscan worker started (pid {Environment.ProcessId})");
            var result = Run(reader, writer, engine, pipeTrace);
            if (result == ExitAfterCaptureCode)
            {
                // The capture is already handed off (files and response line flushed); exit outright
                // instead of running the engine teardown.
                pipeTrace("aviscan worker exiting immediately after capture handoff");
                // Environment.Exit skips the using-disposals, so the engine teardown does not run
                // after a handoff.
                Environment.Exit(0);
            }

            pipeTrace($"aviscan worker exiting (code {result})");
            return result;
        }
        catch (Exception ex)
        {
            pipeTrace($"aviscan worker fatal: {ex.GetType().Name}: {ex.Message}");
            // Any unexpected failure becomes exit code 1 after tracing, and nothing is written to
            // stdout.
            return 1;
        }
    }

    /// <summary>
    /// Pump one or more newline-delimited JSON requests until stdin EOF. A worker that returns a capture frame
    /// with <c>WorkerExiting=true</c> ends the loop early with <see cref="ExitAfterCaptureCode"/>.
    /// </summary>
    internal static int Run(TextReader input, TextWriter output, IBelmezaCaptureEngine engine, Action<string>? trace = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(engine);

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            // Blank lines are skipped without a reply, so they cannot knock the
            // one-request-one-response pairing out of step.
            if (line.Length == 0)
            {
                continue;
            }

            BelmezaAviScanWorkerResponse response;
            try
            {
                var request = JsonSerializer.Deserialize(line, BelmezaAviScanWorkerJsonContext.Default.BelmezaAviScanWorkerRequest)
                    ?? throw new InvalidOperationException("null request frame");
                response = Dispatch(engine, request, trace);
            }
            catch (Exception ex)
            {
                trace?.Invoke($"dispatch error: {ex.GetType().Name}: {ex.Message}");
                response = new BelmezaAviScanWorkerResponse
                {
                    Ok = false,
                    Error = $"{ex.GetType().Name}: {ex.Message}"
                };
            }

            output.WriteLine(JsonSerializer.Serialize(response, BelmezaAviScanWorkerJsonContext.Default.BelmezaAviScanWorkerResponse));
            output.Flush();

            // The check runs after the flush, so the host already holds the response when the loop
            // ends.
            if (response.WorkerExiting)
            {
                return ExitAfterCaptureCode;
            }
        }

        // Runs only on stdin EOF, when the host closed the pipe without asking for an exit.
        try
        {
            engine.Shutdown();
        }
        catch (Exception ex)
        {
            trace?.Invoke($"shutdown error: {ex.GetType().Name}");
        }

        return 0;
    }

    private static BelmezaAviScanWorkerResponse Dispatch(IBelmezaCaptureEngine engine, BelmezaAviScanWorkerRequest request, Action<string>? trace)
    {
        switch (request.Method)
        {
            case BelmezaAviScanWorkerMethod.Ping:
                return new BelmezaAviScanWorkerResponse { Ok = true, Ready = engine.IsReady, RuntimeDirectory = engine.RuntimeDirectory };
            case BelmezaAviScanWorkerMethod.Initialize:
            {
                // A blank directory in the request leaves the engine's existing setting unchanged.
                if (engine is ConfigurableAviScanDirectory configurable && !string.IsNullOrWhiteSpace(request.AviScanDirectory))
                {
                    configurable.SetAviScanDirectory(request.AviScanDirectory);
                }

                var ready = engine.Initialize();
                return new BelmezaAviScanWorkerResponse { Ok = true, Ready = ready, RuntimeDirectory = engine.RuntimeDirectory };
            }
            case BelmezaAviScanWorkerMethod.CaptureVisIr:
            {
                var timeoutMs = Math.Clamp(request.TimeoutMs, 100, 120000);
                if (engine is DefaultAviScanCaptureEngine defaultEngine)
                {
                    defaultEngine.SetCaptureWaitOptions(
                        request.AutoScan,
                        request.PaperPollIntervalMs > 0 ? request.PaperPollIntervalMs : 500,
                        request.RequireClearFirst,
                        request.BeepOnCapture);
                }

                var result = engine.CaptureVisIr(
                    TimeSpan.FromMilliseconds(timeoutMs),
                    CancellationToken.None,
                    (BelmezaCaptureMode)request.Mode);
                var response = new BelmezaAviScanWorkerResponse
                {
                    Ok = true,
                    Ready = engine.IsReady,
                    Status = (int)result.Status,
                    RuntimeDirectory = engine.RuntimeDirectory
                };
                if (result.Status != BelmezaCaptureStatus.Captured)
                {
                    return response;
                }

                // WriteHandoff reports failure by setting Ok=false on the response, which the host
                // then raises as a fault.
                WriteHandoff(request.HandoffDirectory, result, response, trace);
                // Sound the buzzer only once the capture has been handed off successfully.
                if (request.BeepOnCapture && response.Ok
                    && engine is DefaultAviScanCaptureEngine buzzerEngine)
                {
                    SoundBuzzer(buzzerEngine, trace);
                }

                // Capture delivered: tell the host this worker is exiting so it retires the process.
                response.WorkerExiting = true;
                return response;
            }
            case BelmezaAviScanWorkerMethod.Probe:
                return RunProbe(engine, request, trace);
            case BelmezaAviScanWorkerMethod.Shutdown:
                engine.Shutdown();
                return new BelmezaAviScanWorkerResponse { Ok = true, Ready = false };
            default:
                return new BelmezaAviScanWorkerResponse { Ok = false, Error = $"unknown method {(int)request.Method}" };
        }
    }

    /// <summary>
    /// Runs a capture-path probe sequence inside this disposable worker process and reports whether it
    /// managed two captures in one process.
    /// </summary>
    private static BelmezaAviScanWorkerResponse RunProbe(IBelmezaCaptureEngine engine, BelmezaAviScanWorkerRequest request, Action<string>? trace)
    {
        var response = new BelmezaAviScanWorkerResponse { Ok = true, Ready = engine.IsReady, RuntimeDirectory = engine.RuntimeDirectory };
        // Probing needs device-specific calls, so any other engine gets an error reply rather than
        // a partial probe.
        if (engine is not DefaultAviScanCaptureEngine aviScanEngine)
        {
            response.Ok = false;
            response.Error = "probe requires the in-worker AviScan engine";
            return response;
        }

        var report = CreateProbeJournal(request.ProbeReportPath, trace);
        var sequence = (BelmezaCapturePathProbeSequence)request.ProbeSequence;
        trace?.Invoke($"probe sequence {sequence} starting");
        var succeeded = aviScanEngine.RunCapturePathProbe(sequence, report);
        report("result", succeeded ? "two captures in one process" : "not repeatable");
        // Status 1 means the sequence succeeded; the worker always exits after a probe.
        response.Status = succeeded ? 1 : 0;
        response.WorkerExiting = true;
        return response;
    }

    /// <summary>
    /// Where the probe records each step: appended to the report file when a path is given, otherwise
    /// sent to the trace.
    /// </summary>
    private static Action<string, string> CreateProbeJournal(string? path, Action<string>? trace)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return (step, detail) => trace?.Invoke($"probe {step} {detail}");
        }

        return (step, detail) =>
        {
            // Timestamps use the invariant culture so report lines have the same format whatever
            // the machine's locale.
            var line = $"{DateTime.UtcNow.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)} {step} {detail}";
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(path, line + Environment.NewLine, Utf8NoBom);
            }
            catch (Exception ex)
            {
                // A journal write failure falls back to the trace with the line included, so the
                // probe step is not lost.
                trace?.Invoke($"probe journal failed ({ex.GetType().Name}): {line}");
            }
        };
    }

    /// <summary>
    /// Best-effort completion buzzer right after a successful capture; a failed buzzer must never cost
    /// the capture, so all failures only trace.
    /// </summary>
    private static void SoundBuzzer(DefaultAviScanCaptureEngine engine, Action<string>? trace)
    {
        try
        {
            engine.SoundBuzzer();
            trace?.Invoke("device buzzer sounded after handoff");
        }
        catch (Exception ex)
        {
            trace?.Invoke($"device buzzer failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Write the capture as handoff files for the host. Image bytes travel as files, not base64 inside a JSON
    /// stdout line. The "complete" marker goes last so a directory without it is unambiguously a capture
    /// cut short mid-write.
    /// </summary>
    private static void WriteHandoff(string? directory, BelmezaCaptureResult result, BelmezaAviScanWorkerResponse response, Action<string>? trace)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            response.Ok = false;
            response.Error = "capture handoff directory missing from request";
            return;
        }

        try
        {
            Directory.CreateDirectory(directory);
            // The pattern variables are unused; the properties are read again when writing.
            if (result.VisJpeg is { Length: > 0 } vis)
            {
                var visPath = Path.Combine(directory, "vis.jpg");
                File.WriteAllBytes(visPath, result.VisJpeg);
                response.VisPath = visPath;
            }

            if (result.IrJpeg is { Length: > 0 } ir)
            {
                var irPath = Path.Combine(directory, "ir.jpg");
                File.WriteAllBytes(irPath, result.IrJpeg);
                response.IrPath = irPath;
            }

            // Written after the images so a reader that finds the marker always sees finished
            // files.
            File.WriteAllBytes(Path.Combine(directory, HandoffCompleteMarker), []);
            trace?.Invoke($"capture handoff written to {Path.GetFileName(directory)}");
        }
        catch (Exception ex)
        {
            response.Ok = false;
            response.Error = $"capture handoff failed: {ex.GetType().Name}: {ex.Message}";
            trace?.Invoke(response.Error);
        }
    }

    /// <summary>Written last by the worker; a handoff directory without it is incomplete.</summary>
    internal const string HandoffCompleteMarker = "complete";

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Writes one log file per UTC day. Any failure is swallowed because tracing must never break
    /// the worker or its stdout protocol.
    /// </summary>
    private static void WriteTrace(string message)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QuaroTro", "Edge", "logs", "belmeza-aviscan-worker");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"belmeza-aviscan-worker-{DateTime.UtcNow:yyyyMMdd}.log");
            File.AppendAllText(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}", Utf8NoBom);
        }
        catch
        {
        }
    }
}
