using System;

namespace QuaroTro.Bridge.Edge.Core.Configuration;

/// <summary>
/// Supplies the station name as the implementation resolves it.
/// </summary>
public interface IStationNameProvider
{
    string ResolvedName { get; }
}
