using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Diagnostics;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

public interface IOperatorVerdictService
{
    /// <summary>
    /// Records the operator's verdict on one scan session.
    /// </summary>
    void Record(ScanSession session, OperatorVerdict verdict);
}
