using System.Threading;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.ML;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

public interface ILayoutSampleStore
{
    /// <summary>
    /// Append only; this interface offers no way to read or remove samples.
    /// </summary>
    void Append(LayoutSample sample);
}
