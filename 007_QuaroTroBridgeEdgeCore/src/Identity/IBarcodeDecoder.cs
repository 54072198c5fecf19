using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Identity.Dod;

namespace QuaroTro.Bridge.Edge.Core.Identity;

/// <summary>
/// Both methods may return null; DecodeMrz returns text, not parsed fields.
/// </summary>
public interface IBarcodeDecoder
{
    ExtractedBarcodeData? Decode(string rawBarcodeData);
    string? DecodeMrz(string rawMrzData);
}
