using System;
using System.Collections.Generic;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// The clock is passed in as utcNow, not read inside; localToday, when given, is a separate local
/// date.
/// </summary>
public interface IDecisionPolicy
{
    DecisionOutcome Evaluate(EvidenceProfile evidence, DateOnly? resolvedDob, DateOnly? resolvedExpiration, bool isBanListMatch, bool isWatchListMatch, bool isDuplicateScan, DateTime utcNow, AgeVerificationOptions ageOptions, FraudThresholdOptions fraudOptions, int? effectiveMinAge = null, DuplicateDetectionOptions? duplicateOptions = null, DecisionVerdict? priorVerdictWithinWindow = null, DateOnly? localToday = null);
}
