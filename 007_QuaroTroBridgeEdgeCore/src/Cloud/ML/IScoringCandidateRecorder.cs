using System;
using System.Collections.Generic;
using System.Globalization;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Core.Cloud.ML;

public interface IScoringCandidateRecorder
{
    /// <summary>
    /// Records one scan session as a scoring candidate.
    /// </summary>
    void Record(ScanSession session);
}
