/*
 * Defines the contract each check implements and the result it returns: a state, a text
 * description and optional key/value data.
 */
namespace QuaroTro.Bridge.Edge.Core.Health;

public enum HealthState
{
    Healthy,
    Degraded,
    Unhealthy,
}

public sealed record HealthCheckResult(
    HealthState State,
    string Description,
    IReadOnlyDictionary<string, object>? Data = null)
{
    /// <summary>
    /// This factory takes no data, so the results it builds always have null Data.
    /// </summary>
    public static HealthCheckResult Healthy(string description = "OK")
    {
        return new HealthCheckResult(HealthState.Healthy, description);
    }

    public static HealthCheckResult Degraded(string description, IReadOnlyDictionary<string, object>? data = null)
    {
        return new HealthCheckResult(HealthState.Degraded, description, data);
    }

    public static HealthCheckResult Unhealthy(string description, IReadOnlyDictionary<string, object>? data = null)
    {
        return new HealthCheckResult(HealthState.Unhealthy, description, data);
    }
}

public interface IHealthCheck
{
    string Name { get; }

    HealthCheckResult Check();
}
