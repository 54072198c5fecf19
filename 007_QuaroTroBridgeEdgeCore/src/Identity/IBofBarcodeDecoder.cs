using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Returns null for payloads it cannot decode.
/// </summary>
public interface IBofBarcodeDecoder
{
    ExtractedBarcodeData? DecodeBof(string rawBarcodeData);
}
