using System.Diagnostics;
using System.IO;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Console mode <c>--belmeza-capture-probe [sequence] [--report file]</c>: runs one capture-path
/// probe sequence (default: all) of the Belmeza AviScan runtime, each in a fresh
/// <c>--belmeza-aviscan-worker</c> process, and prints whether it managed two captures. Exit code 0
/// when every probe succeeded, 1 otherwise, 2 on a bad argument.
/// </summary>
public static class BelmezaCapturePathProbeHost
{
    // Worker protocol method numbers (BelmezaAviScanWorkerMethod).
    private const int InitializeMethod = 1;
    private const int ProbeMethod = 3;

    public static int RunFromConsole(string[] args)
    {
        var sequences = (BelmezaCapturePathProbeSequence[])Enum.GetValues(typeof(BelmezaCapturePathProbeSequence));
        string? report = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--belmeza-capture-probe")
            {
                continue;
            }

            if (args[i] == "--report" && i + 1 < args.Length)
            {
                report = Path.GetFullPath(args[++i]);
            }
            // Only a sequence's name: TryParse alone also takes numbers and comma lists.
            else if (Enum.GetNames(typeof(BelmezaCapturePathProbeSequence)).Contains(args[i], StringComparer.OrdinalIgnoreCase)
                     && Enum.TryParse<BelmezaCapturePathProbeSequence>(args[i], ignoreCase: true, out var one))
            {
                sequences = new[] { one };
            }
            else
            {
                Console.Error.WriteLine($"Unknown argument: {args[i]}. Sequences: {string.Join(", ", Enum.GetNames(typeof(BelmezaCapturePathProbeSequence)))}");
                return 2;
            }
        }

        var allSucceeded = true;
        foreach (var sequence in sequences)
        {
            var outcome = RunOne(sequence, report);
            Console.WriteLine($"{sequence}: {outcome}");
            allSucceeded &= outcome == "two captures in one process";
        }

        return allSucceeded ? 0 : 1;
    }

    private static string RunOne(BelmezaCapturePathProbeSequence sequence, string? report)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
        var onMono = Type.GetType("Mono.Runtime") is not null;
        var info = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + BelmezaAviScanWorkerHost.CommandLineSwitch)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        try
        {
            using var worker = Process.Start(info)!;
            worker.StandardInput.WriteLine($"{{\"Method\":{InitializeMethod}}}");
            worker.StandardInput.Flush();
            var init = worker.StandardOutput.ReadLine();
            if (init is null || !init.Contains("\"Ready\":true"))
            {
                worker.StandardInput.Close();
                worker.WaitForExit(5000);
                return "runtime not ready (" + (init ?? "no answer") + ")";
            }

            var reportJson = report is null ? "null" : System.Text.Json.JsonSerializer.Serialize(report);
            worker.StandardInput.WriteLine($"{{\"Method\":{ProbeMethod},\"ProbeSequence\":{(int)sequence},\"ProbeReportPath\":{reportJson}}}");
            worker.StandardInput.Flush();
            var answer = worker.StandardOutput.ReadLine();
            worker.StandardInput.Close();
            worker.WaitForExit(5000);
            return answer is not null && answer.Contains("\"Status\":1") ? "two captures in one process" : "not repeatable";
        }
        catch (Exception ex)
        {
            return "worker failed: " + ex.Message;
        }
    }
}
