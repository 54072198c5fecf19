using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Size-capped rotation for native diagnostic log files, so a long-running host cannot grow them
/// without limit.
/// </summary>
internal static class NativeLogRotation
{
    /// <summary>Extension of the single retained previous generation of a native log file.</summary>
    internal const string PreviousGenerationSuffix = ".1";

    /// <summary>
    /// Rotates <paramref name="logPath"/> to a single retained <c>.1</c> generation once it exceeds
    /// <paramref name="maxBytes"/> (discarding the older generation). Returns true when a rotation
    /// happened. The caller must guarantee no writer holds the file open while this runs.
    /// </summary>
    internal static bool RotateIfOversized(string logPath, long maxBytes, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        ArgumentNullException.ThrowIfNull(logger);

        // A cap of zero or less turns rotation off instead of rotating on every call.
        if (maxBytes <= 0)
        {
            return false;
        }

        try
        {
            var fileInfo = new FileInfo(logPath);
            // A file exactly at the cap is kept; it rotates only once it is larger.
            if (!fileInfo.Exists || fileInfo.Length <= maxBytes)
            {
                return false;
            }

            var previousGenerationPath = logPath + PreviousGenerationSuffix;
            // The old generation is deleted first because File.Move without overwrite throws when
            // the target exists.
            if (File.Exists(previousGenerationPath))
            {
                File.Delete(previousGenerationPath);
            }

            // The length is captured before the move so the log reports the size that triggered
            // rotation.
            var observedBytes = fileInfo.Length;
            File.Move(logPath, previousGenerationPath);
            logger.LogInformation(
                "Rotated native log {File} at {Bytes} byte(s) (cap {MaxBytes}); previous generation kept as {Previous}",
                Path.GetFileName(logPath),
                observedBytes,
                maxBytes,
                Path.GetFileName(previousGenerationPath));
            return true;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not rotate native log {File}; leaving it in place", Path.GetFileName(logPath));
            return false;
        }
    }
}
