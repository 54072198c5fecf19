/*
 * Event data holding the last successful validation time and its age when grace expired.
 */
namespace QuaroTro.Bridge.Edge.Core.Cloud;

public sealed record ActivationGraceExpiredEventArgs(
    DateTime LastSuccessfulValidationUtc,
    TimeSpan AgeAtExpiry);
