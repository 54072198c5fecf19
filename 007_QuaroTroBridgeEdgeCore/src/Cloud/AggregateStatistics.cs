namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Aggregate scan statistics for an edge unit.</summary>
public sealed record AggregateStatistics(
    int TotalScans,
    int AllowCount,
    int DenyCount,
    int ReviewCount,
    int ErrorCount,
    int UniqueIds,
    int UnderageCount,
    int BanHits);

/// <summary>Wrapper for statistics queries with error handling.</summary>
public sealed record StatisticsResult(
    bool Success,
    AggregateStatistics? Statistics,
    string? ErrorMessage);
