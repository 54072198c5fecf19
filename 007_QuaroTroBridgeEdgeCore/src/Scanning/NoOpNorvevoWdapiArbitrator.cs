namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Default, never-pausing arbitrator.
/// </summary>
public sealed class NoOpNorvevoWdapiArbitrator : INorvevoWdapiArbitrator
{
    /// <inheritdoc />
    public Task PauseAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task ResumeAsync(CancellationToken ct) => Task.CompletedTask;
}
