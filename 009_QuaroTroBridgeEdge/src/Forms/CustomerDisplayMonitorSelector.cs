namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Pure policy for picking which monitor a customer-display window should
/// land on at startup.
///
/// Inputs: total screen count, requested index, and the index the kiosk
/// main window currently occupies. Returns the index to use, or null when
/// no secondary monitor is available.
///
/// Spec 02 §6.7 calls for "first monitor that is not the main form's".
/// This helper generalises that to a configurable target while still
/// honouring the same constraint: the customer never sees the operator
/// wizard, and the operator never accidentally swings the customer view.
/// </summary>
public static class CustomerDisplayMonitorSelector
{
    /// <summary>
    /// Pick the monitor index for the customer-display window.
    /// </summary>
    /// <param name="screenCount">Total monitors visible to the OS.</param>
    /// <param name="requestedIndex">Index from ui.customerDisplayMonitorIndex; -1 means auto.</param>
    /// <param name="mainFormScreenIndex">Index of the monitor currently hosting the kiosk window.</param>
    /// <returns>The chosen index, or null if no secondary monitor is available.</returns>
    public static int? SelectIndex(int screenCount, int requestedIndex, int mainFormScreenIndex)
    {
        if (screenCount <= 0) return null;
        // With one screen the only monitor hosts the kiosk, so there is no secondary.
        if (screenCount == 1) return null; // No secondary monitor — feature degrades to single-screen mode.

        // Honour the requested index when it points at a real screen and
        // isn't the monitor the main form already lives on.
        if (requestedIndex >= 0 && requestedIndex < screenCount && requestedIndex != mainFormScreenIndex)
        {
            return requestedIndex;
        }

        // Auto-pick: first index that isn't the main form's.
        for (int i = 0; i < screenCount; i++)
        {
            // Example: main at 0 gives 1; main at 1 gives 0.
            if (i != mainFormScreenIndex) return i;
        }

        return null;
    }

    /// <summary>
    /// Resolve the chosen customer display monitor by stable device name instead
    /// of enumeration index. ui.customerDisplayMonitorIndex is enumeration
    /// order and can flip across a Windows reboot in multi-monitor setups
    /// with hot-plug devices; the device name (e.g. "\\.\DISPLAY2") is the
    /// stable identity Windows uses internally.
    /// </summary>
    /// <param name="deviceNames">Enumeration-ordered list of screen device names (Screen.AllScreens[i].DeviceName).</param>
    /// <param name="requestedDeviceName">Preferred device name; null/empty = auto-pick.</param>
    /// <param name="mainFormScreenIndex">Index of the monitor currently hosting the kiosk window — it is never picked.</param>
    /// <returns>The chosen enumeration index, or null when no secondary monitor is available.</returns>
    public static int? SelectByDeviceName(
        System.Collections.Generic.IReadOnlyList<string> deviceNames,
        string? requestedDeviceName,
        int mainFormScreenIndex)
    {
        if (deviceNames is null || deviceNames.Count == 0) return null;

        if (!string.IsNullOrWhiteSpace(requestedDeviceName))
        {
            for (int i = 0; i < deviceNames.Count; i++)
            {
                // Ordinal, case-sensitive match. A name matching the main form's screen is
                // skipped, and the search falls to auto-pick.
                if (string.Equals(deviceNames[i], requestedDeviceName, System.StringComparison.Ordinal)
                    && i != mainFormScreenIndex)
                {
                    return i;
                }
            }
            // Fall through to auto-pick — device not present this session.
        }

        // -1 forces auto-pick: the first index that isn't the main form's.
        return SelectIndex(deviceNames.Count, requestedIndex: -1, mainFormScreenIndex);
    }
}
