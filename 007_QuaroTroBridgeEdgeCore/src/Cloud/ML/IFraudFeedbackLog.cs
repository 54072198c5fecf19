using System.Text.Json;
using QuaroTro.Bridge.Edge.Core.Storage;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

public interface IFraudFeedbackLog
{
    /// <summary>
    /// The pending entries as one JSON string, or null.
    /// </summary>
    string? DrainPendingJson(string lastUploadUtc);
    void Append(FraudFeedbackEntry entry);
}
