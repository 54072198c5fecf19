namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Decides whether `BelmezaCaptureEngine.Shutdown` should call
/// `AviScanCreator::SDK::CreatorShutdown` BEFORE invoking `ftDocShutdown`.
///
/// The decision is taken at most once: after the first evaluation
/// <c>nextAttempted</c> is always true. It fires only when the option is enabled,
/// a signal is present and the prior shutdown was dirty.
/// </summary>
internal static class PreInitShutdownPolicy
{
    /// <summary>
    /// Returns true only on the first call, and only when the option is enabled, a signal is
    /// present and the prior shutdown was dirty.
    /// </summary>
    public static bool ShouldInvoke(
        bool alreadyAttempted,
        bool optionEnabled,
        bool hasSignal,
        bool isDirtyShutdown,
        out bool nextAttempted)
    {
        // Once attempted, later calls never invoke, whatever the other flags say.
        if (alreadyAttempted)
        {
            nextAttempted = true;
            return false;
        }

        // Set before the option checks so a disabled or signal-less first evaluation still
        // consumes the single attempt.
        nextAttempted = true;

        if (!optionEnabled)
        {
            return false;
        }

        if (!hasSignal)
        {
            return false;
        }

        return isDirtyShutdown;
    }
}
