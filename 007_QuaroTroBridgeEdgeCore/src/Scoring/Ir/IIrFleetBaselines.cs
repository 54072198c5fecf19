using System.Collections.Concurrent;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Ir;

public interface IIrFleetBaselines
{
    /// <summary>
    /// Looks up a profile by jurisdiction and by scanner family name.
    /// </summary>
    IrFleetProfile GetProfile(string jurisdiction, string scannerFamily);
}
