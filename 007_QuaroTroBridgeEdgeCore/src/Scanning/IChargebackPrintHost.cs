namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>Prints a rendered chargeback document; the UI side owns the print surface.</summary>
public interface IChargebackPrintHost
{
    /// <summary>False when the host declined or failed to print.</summary>
    Task<bool> PrintHtmlAsync(string html, CancellationToken ct);
}
