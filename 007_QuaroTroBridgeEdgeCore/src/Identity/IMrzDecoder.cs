using System.Globalization;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Parse may return null; ParseTolerant's signature always yields a result object.
/// </summary>
public interface IMrzDecoder
{
    ExtractedBarcodeData? Parse(string? rawMrzData);
    MrzDecodeResult ParseTolerant(string? rawMrzData);
}
