namespace QuaroTro.Bridge.Edge.Core.Statistics;

/// <summary>A label / count pair.</summary>
public sealed record BreakdownRow(string Label, int Count);
