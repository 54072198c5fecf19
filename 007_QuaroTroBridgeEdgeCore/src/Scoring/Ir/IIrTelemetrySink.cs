using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Ir;

public interface IIrTelemetrySink
{
    /// <summary>
    /// Takes one IR telemetry sample at a time and returns nothing.
    /// </summary>
    void Add(IrTelemetrySample sample);
}
