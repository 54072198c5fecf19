namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>Session counts of one business day, by verdict.</summary>
public sealed record DailySessionStats(DateOnly Day, int Allowed, int Denied, int ManualReview, int Other);
