using System;

namespace QuaroTro.Bridge.Edge.Core.Health;

/// <summary>
/// Event data raised when a registered <see cref="IHealthCheck"/> transitions
/// between <see cref="HealthState"/> values.
/// </summary>
public sealed class HealthTransitionEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new <see cref="HealthTransitionEventArgs"/>.
    /// </summary>
    /// <param name="checkName">Stable identifier of the transitioned check.</param>
    /// <param name="previousState">State before the transition.</param>
    /// <param name="newState">State after the transition.</param>
    /// <param name="description">Operator-facing reason supplied by the check.</param>
    /// <param name="observedAtUtc">Timestamp of the observation in UTC.</param>
    public HealthTransitionEventArgs(
        string checkName,
        HealthState previousState,
        HealthState newState,
        string description,
        DateTime observedAtUtc)
    {
        CheckName = checkName;
        PreviousState = previousState;
        NewState = newState;
        Description = description;
        ObservedAtUtc = observedAtUtc;
    }

    /// <summary>Gets the stable identifier of the check that transitioned.</summary>
    public string CheckName { get; }

    /// <summary>Gets the state held before the transition.</summary>
    public HealthState PreviousState { get; }

    /// <summary>Gets the state held after the transition.</summary>
    public HealthState NewState { get; }

    /// <summary>Gets the operator-facing reason supplied by the check.</summary>
    public string Description { get; }

    /// <summary>Gets the timestamp of the observation in UTC.</summary>
    public DateTime ObservedAtUtc { get; }

    /// <summary>
    /// Gets a value indicating whether the transition moved toward
    /// <see cref="HealthState.Healthy"/> from a non-healthy state.
    /// </summary>
    public bool IsRecovery =>
        NewState == HealthState.Healthy && PreviousState != HealthState.Healthy;

    /// <summary>
    /// Gets a value indicating whether the new state is more severe than the
    /// previous state (Healthy &lt; Degraded &lt; Unhealthy).
    /// </summary>
    public bool IsRegression => NewState > PreviousState;
}
