namespace QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;

/// <summary>
/// Poll-loop throttling for cloud-relay routed listeners. Auth failures (bad/revoked
/// station token) must not hit at the normal idle cadence (~1.25s) forever, which spams
/// the cloud and obscures detail. Successful claims and normal empty polls stay fast.
/// </summary>
public static class RemoteScannerPollBackoff
{
    /// <summary>First auth failure: 30 seconds before the next station_pending or claim try.</summary>
    public const int AuthBackoffInitialMs = 30_000;

    /// <summary>Cap after repeated auth failures (5 minutes).</summary>
    public const int AuthBackoffMaxMs = 300_000;

    /// <summary>
    /// Only 401 and 403 are auth failures. Null, 5xx and timeouts keep the normal cadence.
    /// </summary>
    public static bool IsAuthFailure(int? httpStatusCode) =>
        httpStatusCode is 401 or 403;

    /// <summary>
    /// Delay before starting the next poll after <paramref name="consecutiveAuthFailures"/>
    /// consecutive auth failures (0 = use normal idle delay).
    /// </summary>
    public static int NextDelayMs(int consecutiveAuthFailures, int normalPollMs)
    {
        // The idle delay is clamped to 250 ms to 10 s. Example: 50 becomes 250.
        var normal = Math.Clamp(normalPollMs, 250, 10_000);
        if (consecutiveAuthFailures <= 0)
        {
            return normal;
        }

        // 30s, 60s, 120s, 240s, then cap at 300s.
        var exponent = Math.Min(consecutiveAuthFailures - 1, 4);
        // The exponent is capped at 4, so the shift never overflows however large the failure
        // count gets. Five failures give 30000 * 16 = 480000 ms, which is capped to 300000.
        return Math.Min(AuthBackoffInitialMs * (1 << exponent), AuthBackoffMaxMs);
    }
}
