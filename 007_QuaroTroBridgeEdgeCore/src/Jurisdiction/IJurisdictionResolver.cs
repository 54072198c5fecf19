using System;
using System.Linq;

namespace QuaroTro.Bridge.Edge.Core.Jurisdiction;

/// <summary>
/// Reduces several jurisdiction signals to a single result.
/// </summary>
public interface IJurisdictionResolver
{
    JurisdictionResult Resolve(JurisdictionSignal[] signals);
}
