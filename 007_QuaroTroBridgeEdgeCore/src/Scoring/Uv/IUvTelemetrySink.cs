using System.Globalization;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

public interface IUvTelemetrySink
{
    /// <summary>
    /// Takes one UV telemetry sample; callers get nothing back.
    /// </summary>
    void Add(UvTelemetrySample sample);
}
