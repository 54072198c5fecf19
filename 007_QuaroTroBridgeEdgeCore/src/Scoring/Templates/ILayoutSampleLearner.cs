using System;
using System.Threading.Tasks;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

public interface ILayoutSampleLearner
{
    /// <summary>
    /// Feeds one scan session into layout learning; synchronous, returns nothing.
    /// </summary>
    void Learn(ScanSession session);
}
