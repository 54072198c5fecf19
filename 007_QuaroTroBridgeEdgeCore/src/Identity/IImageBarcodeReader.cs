using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZXing;
using ZXing.Common;

namespace QuaroTro.Bridge.Edge.Core.Identity;

public interface IImageBarcodeReader
{
    /// <summary>
    /// Null when no PDF417 text is found; ct defaults to none, so the call cannot be cancelled
    /// unless a token is passed.
    /// </summary>
    string? TryDecodePdf417(byte[] jpegBytes, int maxRotations, int timeoutMs, CancellationToken ct = default);
}
