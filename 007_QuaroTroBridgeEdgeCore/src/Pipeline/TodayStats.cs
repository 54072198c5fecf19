namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>Session counts for the current business day, by verdict.</summary>
public sealed record TodayStats(int Total, int Allowed, int Denied, int Flagged);
