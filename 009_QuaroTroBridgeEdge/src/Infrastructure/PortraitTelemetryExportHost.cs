using System.Globalization;
using System.IO;
using QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Console mode <c>--export-portrait-telemetry [--out file.csv] [--from yyyy-MM-dd] [--to yyyy-MM-dd]</c>:
/// writes the recorded portrait outcomes of the local database as CSV (stdout without --out).
/// Exit code 0 on success, 1 on failure, 2 on a bad argument.
/// </summary>
public static class PortraitTelemetryExportHost
{
    public static int RunFromConsole(string[] args)
    {
        string? outPath = null;
        DateTime? from = null, to = null;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--out" when value is not null:
                    outPath = value;
                    i++;
                    break;
                case "--from" when TryParseDate(value, out var f):
                    from = f;
                    i++;
                    break;
                case "--to" when TryParseDate(value, out var t):
                    // The exporter's bounds are inclusive: the day ends just before the next midnight.
                    to = t.AddDays(1).AddTicks(-1);
                    i++;
                    break;
                case "--export-portrait-telemetry":
                    break;
                default:
                    Console.Error.WriteLine($"Unknown or incomplete argument: {args[i]}");
                    return 2;
            }
        }

        try
        {
            var database = new SessionDatabase(new LocalDbKeyProvider(logger: null), logger: null);
            var exporter = new PortraitOutcomeExporter(database);
            using var writer = outPath is null ? Console.Out : new StreamWriter(outPath);
            var result = exporter.WriteCsv(writer, from, to);
            writer.Flush();
            Console.Error.WriteLine($"Exported {result.Written} portrait outcome(s), skipped {result.Skipped}.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Portrait telemetry export failed: {ex.Message}");
            return 1;
        }
    }

    private static bool TryParseDate(string? value, out DateTime date)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);
}
