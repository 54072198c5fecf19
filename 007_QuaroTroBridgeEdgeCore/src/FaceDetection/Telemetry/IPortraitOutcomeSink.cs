using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.FaceDetection.Telemetry;

/// <summary>
/// Samples arrive one at a time; Add returns nothing to the caller.
/// </summary>
public interface IPortraitOutcomeSink
{
    void Add(PortraitOutcomeSample sample);
}
