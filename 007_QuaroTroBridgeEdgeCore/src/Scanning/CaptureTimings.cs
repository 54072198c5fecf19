namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Per-source latency observability for a single capture. Every value is
/// operator-PC wall-clock milliseconds relative to the trigger-press.
/// Null fields mean "this source did not deliver an event for this card"
/// rather than zero, so log readers don't conclude the source returned instantly.
/// </summary>
/// <param name="GuiToCompleteMs">Time from trigger-press to the terminal capture event.</param>
/// <param name="GuiToVisMs">Time from trigger-press to visible-light image delivery.</param>
/// <param name="GuiToBcMs">Time from trigger-press to barcode delivery. Null when the barcode stream produced nothing for this session.</param>
/// <param name="GuiToIrMs">Time from trigger-press to IR image delivery.</param>
/// <param name="GuiToUvMs">Time from trigger-press to UV image delivery.</param>
/// <param name="BarcodeDropped">True when the barcode engine produced no result for this session. Recorded so audit logs can attribute missing barcode decodes correctly.</param>
public sealed record CaptureTimings(
    int GuiToCompleteMs,
    int? GuiToVisMs = null,
    int? GuiToBcMs = null,
    int? GuiToIrMs = null,
    int? GuiToUvMs = null,
    bool BarcodeDropped = false)
{
    /// <summary>
    /// Single human-readable string suitable for log lines and HUD subtitles.
    /// Format: "vis=528 bc=612 ir=705 uv=748 complete=1830" with
    /// "-" substituted for null fields and "bc=dropped" on a barcode-engine miss.
    /// </summary>
    public string ToLogFragment()
    {
        // A null value prints as "name=-" rather than "name=0", keeping "no event delivered"
        // distinct from an instant delivery. For example, Fmt("ir", null) gives "ir=-" and
        // Fmt("ir", 705) gives "ir=705".
        static string Fmt(string name, int? ms) => ms is { } v ? $"{name}={v}" : $"{name}=-";
        // BarcodeDropped takes precedence over GuiToBcMs, so a dropped session prints "bc=dropped"
        // even if a barcode time was also set.
        var bc = BarcodeDropped ? "bc=dropped" : Fmt("bc", GuiToBcMs);
        // Field order is fixed as vis, bc, ir, uv, complete, joined by single spaces. Complete is
        // never null, so a session with no per-source events still yields "vis=- bc=- ir=- uv=-
        // complete=1830".
        return string.Join(' ', [
            Fmt("vis", GuiToVisMs),
            bc,
            Fmt("ir", GuiToIrMs),
            Fmt("uv", GuiToUvMs),
            $"complete={GuiToCompleteMs}",
        ]);
    }
}
