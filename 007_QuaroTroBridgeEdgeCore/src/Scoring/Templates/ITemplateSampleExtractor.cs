using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

public interface ITemplateSampleExtractor
{
    /// <summary>
    /// Returns null when no sample is extracted; nowUtc may be omitted.
    /// </summary>
    LayoutSample? Extract(byte[] jpegBytes, string jurisdiction, DateTime? nowUtc = null);
}
