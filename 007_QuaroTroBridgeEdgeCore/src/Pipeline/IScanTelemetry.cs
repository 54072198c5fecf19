using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Pipeline;

public interface IScanTelemetry
{
    TimeSpan LastPipelineDuration { get; }
    /// <summary>
    /// The metadata is optional and may be null.
    /// </summary>
    void RecordUiInteraction(UiSurface surface, string action, IReadOnlyDictionary<string, string>? metadata = null);
}
