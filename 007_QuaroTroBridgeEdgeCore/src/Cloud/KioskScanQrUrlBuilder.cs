using System;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Pure string-building for the local-kiosk QR URL — the absolute URL a
/// staff member's phone lands on when scanning the kiosk QR.
///
/// Returns null when the URL can't be constructed safely (blank apiBase, empty
/// cloud-system base, or empty normalized tenant serial).
/// </summary>
public static class KioskScanQrUrlBuilder
{
    /// <summary>
    /// Builds the canonical kiosk-scan browser URL. Strips an <c>/api</c>
    /// suffix (case-insensitive) from the input, trims any trailing slashes,
    /// appends <c>/cloudSystem</c>, then escapes the serial via
    /// <see cref="Uri.EscapeDataString"/>.
    /// Returns null if the base is blank or the normalized tenant serial is empty.
    /// </summary>
    public static string? Build(string? apiBase, string? serial)
    {
        // A blank base cannot anchor an absolute URL, so it is rejected before the serial is
        // normalized.
        if (string.IsNullOrWhiteSpace(apiBase)) return null;
        var tenant = new TenantSerial(serial);
        if (tenant.IsEmpty) return null;

        var cloudSystemBase = BuildCloudSystemBase(apiBase);
        if (string.IsNullOrWhiteSpace(cloudSystemBase)) return null;

        // Escaping keeps a serial containing '&', '=' or spaces from breaking or extending the
        // query string.
        return $"{cloudSystemBase}/cloud_scan_kiosk.php?s={Uri.EscapeDataString(tenant.Value)}";
    }

    private static string BuildCloudSystemBase(string apiBase)
    {
        var trimmed = apiBase.TrimEnd('/');
        if (trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[..^4];
        trimmed = trimmed.TrimEnd('/');
        // An input of only "/api" or "/" reduces to nothing here, and the empty result makes Build
        // return null.
        if (string.IsNullOrWhiteSpace(trimmed)) return string.Empty;
        return trimmed + "/cloudSystem";
    }
}
