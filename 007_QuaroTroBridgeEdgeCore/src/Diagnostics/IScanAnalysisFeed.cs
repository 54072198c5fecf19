using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Diagnostics;

/// <summary>
/// Current holds the latest snapshot; replacements are announced through SnapshotReplaced.
/// </summary>
public interface IScanAnalysisFeed
{
    ScanAnalysisSnapshot Current { get; }
    event EventHandler<ScanAnalysisSnapshot>? SnapshotReplaced;
}
