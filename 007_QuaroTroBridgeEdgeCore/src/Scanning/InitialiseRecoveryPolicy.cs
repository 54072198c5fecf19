using MMM.Readers;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Pure decision logic for whether M500SystemScan should retry InitialiseReader.Initialise()
/// against a stale-handle error. Kept in a standalone class so it can be unit-tested without
/// instantiating the full M500SystemScan scanner.
/// </summary>
internal static class InitialiseRecoveryPolicy
{
    /// <summary>
    /// Returns true when the initial Initialise() call should be retried. The SDK leaves the
    /// stale serial handle and initialise flag in place on a CommsError; calling Close() and
    /// retrying once is sufficient to recover.
    /// </summary>
    public static bool ShouldRecover(MMM.Readers.ErrorCode initialError)
    {
        // Only CommsError is recoverable; every other error code is treated as final.
        return initialError == ErrorCode.CommsError;
    }
}
