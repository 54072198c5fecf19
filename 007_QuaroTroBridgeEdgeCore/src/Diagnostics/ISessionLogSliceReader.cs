using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Null when no slice can be read for that session and time.
/// </summary>
public interface ISessionLogSliceReader
{
    string? TryReadSlice(string sessionId, DateTime capturedAtUtc);
}
