using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using QuaroTro.Bridge.Edge.Core.Cloud;

namespace QuaroTro.Bridge.Edge.Core.Scoring.Uv;

public interface IUvBaselineProfiles
{
    /// <summary>
    /// Null when no profile has been learned for the jurisdiction yet.
    /// </summary>
    UvBaselineTracker.LearnedProfile? GetLearnedProfile(string jurisdiction);
}
