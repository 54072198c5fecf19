using System.Collections.Concurrent;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Cloud;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IFleetFeedbackConsumer
{
    /// <summary>
    /// Takes in one downloaded batch of fleet feedback.
    /// </summary>
    void Apply(FeedbackDownloadResult result);
}
