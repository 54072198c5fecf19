using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Per-attempt scan budget decision for the M500 capture path, evaluated
/// once per poll cycle against the received event mask and the elapsed
/// time budgets in <see cref="M500Options"/>.
///
/// <para>
/// The function is intentionally synchronous and side-effect free: the
/// caller assembles the input state, calls <see cref="Evaluate"/>, and
/// dispatches on the returned <see cref="M500ScanBudgetAction"/>.
/// </para>
/// </summary>
public static class M500ScanBudgetDecision
{
    /// <summary>Barcode-ready bit of the received event mask.</summary>
    public const int EvBcRdy = 0x0001;

    /// <summary>RGB-image-ready bit of the received event mask.</summary>
    public const int EvRgbRdy = 0x0002;

    /// <summary>Infrared-image-ready bit of the received event mask.</summary>
    public const int EvIrRdy = 0x0004;

    /// <summary>UV-image-ready bit of the received event mask.</summary>
    public const int EvUvRdy = 0x0008;

    /// <summary>SDK event code 4: barcode ready.</summary>
    public const int SdkEvBcRdy = 4;

    /// <summary>SDK event code 5: RGB image ready.</summary>
    public const int SdkEvRgbRdy = 5;

    /// <summary>SDK event code 6: infrared image ready.</summary>
    public const int SdkEvIrRdy = 6;

    /// <summary>SDK event code 7: UV image ready.</summary>
    public const int SdkEvUvRdy = 7;

    /// <summary>SDK event code 23: scan abort.</summary>
    public const int SdkEvScanAbort = 23;

    /// <summary>SDK event code 20: scan begin.</summary>
    public const int SdkEvScanBegin = 20;

    /// <summary>SDK event code 1: transfer 1.</summary>
    public const int SdkEvXfer1 = 1;

    /// <summary>SDK event code 2: transfer 2.</summary>
    public const int SdkEvXfer2 = 2;

    /// <summary>SDK event code 3: transfer 3.</summary>
    public const int SdkEvXfer3 = 3;

    /// <summary>SDK event code 8: transfer 8.</summary>
    public const int SdkEvXfer8 = 8;

    /// <summary>SDK event code 10: heartbeat.</summary>
    public const int SdkEvHeartbeat = 10;

    /// <summary>SDK event code 21: clean scan end.</summary>
    public const int SdkEvScanEnd = 21;

    /// <summary>SDK event code 11.</summary>
    public const int SdkEvUnknown0xB = 11;

    /// <summary>
    /// Returns true when <paramref name="sdkEventCode"/> is one of the
    /// named SDK event codes above.
    /// </summary>
    public static bool IsKnownSdkEventCode(int sdkEventCode) => sdkEventCode switch
    {
        SdkEvBcRdy => true,
        SdkEvRgbRdy => true,
        SdkEvIrRdy => true,
        SdkEvUvRdy => true,
        SdkEvScanAbort => true,
        SdkEvScanBegin => true,
        SdkEvScanEnd => true,
        SdkEvXfer1 => true,
        SdkEvXfer2 => true,
        SdkEvXfer3 => true,
        SdkEvXfer8 => true,
        SdkEvHeartbeat => true,
        SdkEvUnknown0xB => true,
        _ => false,
    };

    /// <summary>
    /// Returns true when <paramref name="sdkEventCode"/> is one of the two
    /// codes treated as a terminal scan event:
    /// <see cref="SdkEvScanEnd"/> and <see cref="SdkEvScanAbort"/>.
    /// </summary>
    public static bool IsSdkScanTerminalCode(int sdkEventCode) => sdkEventCode switch
    {
        SdkEvScanEnd => true,
        SdkEvScanAbort => true,
        _ => false,
    };

    /// <summary>
    /// Event codes that must not trigger the scan-started overlay:
    /// <see cref="SdkEvXfer8"/>, <see cref="SdkEvHeartbeat"/>,
    /// <see cref="SdkEvUnknown0xB"/> and <see cref="SdkEvScanEnd"/>.
    /// </summary>
    public static bool SuppressesScanStartedOverlay(int sdkEventCode) => sdkEventCode switch
    {
        SdkEvXfer8 => true,
        SdkEvHeartbeat => true,
        SdkEvUnknown0xB => true,
        SdkEvScanEnd => true,
        _ => false,
    };

    /// <summary>
    /// Budget policy decision. Pure function over the received event mask,
    /// the two arrival clocks, and the <see cref="M500Options"/> settings.
    /// </summary>
    /// <list type="number">
    ///   <item><description>
    ///   No RGB image once <see cref="M500Options.OcrFallbackTimeoutMs"/>
    ///   has elapsed: <see cref="M500ScanBudgetAction.Cancel"/>.
    ///   </description></item>
    ///   <item><description>
    ///   RGB image without both infrared and UV images, once
    ///   <see cref="M500Options.ChannelTimeoutMs"/> has elapsed since the
    ///   visible arrival: <see cref="M500ScanBudgetAction.EmitPartial"/>.
    ///   </description></item>
    ///   <item><description>
    ///   Full visible triad once <see cref="M500Options.OcrFallbackTimeoutMs"/>
    ///   has elapsed: <see cref="M500ScanBudgetAction.EmitPartial"/>.
    ///   </description></item>
    ///   <item><description>
    ///   No barcode and not yet dropped, once
    ///   <see cref="M500Options.BarcodeTimeoutMs"/> has elapsed since the
    ///   visible arrival: <see cref="M500ScanBudgetAction.DropBarcodeExpectation"/>.
    ///   </description></item>
    /// </list>
    public static M500ScanBudgetAction Evaluate(
        TimeSpan elapsedSinceGuiScan,
        TimeSpan? elapsedSinceVisArrival,
        int receivedEvents,
        bool barcodeAlreadyDropped,
        M500Options options)
    {
        // The mask bits EvBcRdy to EvUvRdy are a separate numbering from the SdkEv event codes;
        // mixing them would test the wrong channels.
        ArgumentNullException.ThrowIfNull(options);

        var rgbReceived = (receivedEvents & EvRgbRdy) != 0;
        var irReceived = (receivedEvents & EvIrRdy) != 0;
        var uvReceived = (receivedEvents & EvUvRdy) != 0;
        var barcodeMaskReceived = (receivedEvents & EvBcRdy) != 0;

        // Whole-attempt budget elapsed without any RGB image: nothing to ship.
        if (elapsedSinceGuiScan.TotalMilliseconds >= options.OcrFallbackTimeoutMs && !rgbReceived)
        {
            // Checked first, so when RGB is missing Cancel takes precedence over dropping the
            // barcode expectation.
            return M500ScanBudgetAction.Cancel;
        }

        // RGB with only one of IR and UV still counts as incomplete and waits ChannelTimeoutMs
        // from the visible arrival, e.g. visible at 1200 ms with a 500 ms channel timeout emits at
        // 1700 ms.
        if (rgbReceived && !(irReceived && uvReceived))
        {
            // Incomplete visible triad: give the remaining channels
            // ChannelTimeoutMs before emitting a partial result.
            if (elapsedSinceVisArrival is { } elapsedAfterVis
                && elapsedAfterVis.TotalMilliseconds >= options.ChannelTimeoutMs)
            {
                // If the visible arrival time is null, this branch emits nothing and evaluation
                // falls through to the barcode check.
                return M500ScanBudgetAction.EmitPartial;
            }
        }
        else if (elapsedSinceGuiScan.TotalMilliseconds >= options.OcrFallbackTimeoutMs)
        {
            // Reached with a full triad, and also with no RGB before the overall budget expires;
            // in the latter case the budget has not elapsed, so this never fires without RGB.
            return M500ScanBudgetAction.EmitPartial;
        }

        // Barcode-channel timeout: stop waiting for a barcode that has not
        // arrived within BarcodeTimeoutMs of the visible arrival.
        if (!barcodeAlreadyDropped
            && !barcodeMaskReceived
            && elapsedSinceVisArrival is { } elapsedSinceVis
            && elapsedSinceVis.TotalMilliseconds >= options.BarcodeTimeoutMs)
        {
            // Returned at most once per attempt; the caller reports the drop back through
            // barcodeAlreadyDropped.
            return M500ScanBudgetAction.DropBarcodeExpectation;
        }

        // None while all budgets still have time left, so the caller keeps polling.
        return M500ScanBudgetAction.None;
    }
}
