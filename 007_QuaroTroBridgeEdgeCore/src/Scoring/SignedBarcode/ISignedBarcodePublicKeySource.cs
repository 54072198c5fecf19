using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuaroTro.Bridge.Edge.Core.Configuration;

namespace QuaroTro.Bridge.Edge.Core.Scoring.SignedBarcode;

public interface ISignedBarcodePublicKeySource
{
    /// <summary>
    /// Returns null when no key matches; keyId may be left out.
    /// </summary>
    SignedBarcodePublicKey? GetKey(string jurisdictionCode, string? keyId = null);
}
