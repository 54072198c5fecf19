using System;
using System.Diagnostics;
using System.Threading;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Barcode-side picker for paired visible front/back JPEGs. Runs the image barcode reader on
/// each side and reports which, if any, carries a PDF417 — so the caller can route the decode
/// to the channel that actually has the symbology.
///
/// Latency budget: each reader call is bounded by <c>ImageBarcodeFallbackOptions.MaxRotations</c>
/// and a per-slot timeout, and both calls together share one total budget.
/// </summary>
public sealed class BarcodeSideLocator
{
    private readonly IImageBarcodeReader _reader;
    private readonly ImageBarcodeFallbackOptions _options;
    private readonly ILogger<BarcodeSideLocator> _logger;

    public BarcodeSideLocator(
        IImageBarcodeReader reader,
        IOptions<ImageBarcodeFallbackOptions> options,
        ILogger<BarcodeSideLocator> logger)
    {
        _reader = reader;
        _options = options?.Value ?? new ImageBarcodeFallbackOptions();
        _logger = logger;
    }

    /// <summary>
    /// Returns the settled side given the two paired visible-front and visible-back JPEG bytes.
    ///
    /// <para><b>Disagreement rule:</b> if both sides carry a decodable PDF417, or neither does,
    /// <see cref="BarcodeSide.Unknown"/> is returned. <see cref="BarcodeSide.Unknown"/> is also
    /// returned when the fallback is disabled.</para>
    ///
    /// <para><b>Budget semantics (batch budget).</b> The total wall-clock budget
    /// <see cref="ImageBarcodeFallbackOptions.SideProbeTotalBudgetMs"/> is the cap
    /// across BOTH paired-channel probes — a <c>Stopwatch</c> is started before front decoding
    /// and read before back decoding, so a slow call on the front cannot hand the back probe a
    /// fresh budget. Each slot carves off a per-slot
    /// <see cref="ImageBarcodeFallbackOptions.SideProbeTimeoutMs"/> clamped to
    /// whatever is left of the batch budget. Once the budget is exhausted the remaining slot
    /// is treated as barcode-free. Reader failures other than cancellation are also treated as
    /// barcode-free by <see cref="TryDecode"/>.</para>
    /// </summary>
    /// <param name="visFront">Raw JPEG bytes of the visible-front frame (or null when missing).</param>
    /// <param name="visBack">Raw JPEG bytes of the visible-back frame (or null when missing).</param>
    /// <param name="ct">Cancellation token threaded into the reader.</param>
    public BarcodeSide Locate(byte[]? visFront, byte[]? visBack, CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            return BarcodeSide.Unknown;
        }

        // One stopwatch spans both probes, so time the front probe spends is taken out of what the
        // back probe gets.
        var budget = Stopwatch.StartNew();
        // Front is probed before back; with a tight budget the back slot is the one that gets
        // skipped as barcode-free.
        bool frontHas = TryDecode(visFront, budget, ct);
        bool backHas = TryDecode(visBack, budget, ct);

        var side = (frontHas, backHas) switch
        {
            (true, false) => BarcodeSide.Front,
            (false, true) => BarcodeSide.Back,
            // Both or neither carry a barcode: undecided.
            _ => BarcodeSide.Unknown
        };

        _logger.LogDebug(
            "BarcodeSideLocator: front={Front} back={Back} side={Side} elapsedMs={Elapsed}",
            frontHas, backHas, side, budget.ElapsedMilliseconds);
        return side;
    }

    /// <summary>
    /// Milliseconds of per-slot budget remaining, clamped to [0, <paramref name="perSlotMs"/>]. Once
    /// the shared batch budget is exhausted this returns 0 — TryDecode short-circuits to
    /// non-detectable without dispatching to the reader.
    /// </summary>
    internal static int ResolveSlotTimeoutMs(long elapsedMs, int perSlotMs, int totalBudgetMs)
    {
        // Non-positive settings are raised to 1 ms, so a zero config still gives a 1 ms slot
        // rather than no probe.
        var perSlot = Math.Max(1, perSlotMs);
        // Example: total 1500, elapsed 1200, per-slot 1000 gives min(1000, 300) = 300 ms.
        var totalLeft = Math.Max(1, totalBudgetMs) - elapsedMs;
        if (totalLeft <= 0)
        {
            return 0;
        }
        // The cast is safe because the result never exceeds perSlot, which is an int.
        return (int)Math.Min(perSlot, totalLeft);
    }

    private bool TryDecode(byte[]? jpegBytes, Stopwatch budget, CancellationToken ct)
    {
        // Buffers of 100 bytes or fewer are treated as having no barcode without calling the
        // reader.
        if (jpegBytes is null || jpegBytes.Length <= 100)
        {
            return false;
        }
        var perSlotMs = ResolveSlotTimeoutMs(
            budget.ElapsedMilliseconds,
            _options.SideProbeTimeoutMs,
            _options.SideProbeTotalBudgetMs);
        if (perSlotMs <= 0)
        {
            _logger.LogDebug(
                "Barcode side probe out of budget after {Elapsed}ms; treating channel as barcode-free",
                budget.ElapsedMilliseconds);
            return false;
        }
        try
        {
            return _reader.TryDecodePdf417(
                jpegBytes,
                _options.MaxRotations,
                perSlotMs,
                ct) is not null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being read as barcode-free, which
            // would bias the side decision.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Barcode side probe failed; treating channel as barcode-free");
            return false;
        }
    }
}
