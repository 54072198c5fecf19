namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// The single thread the Norvevo (MMM) reader SDK is driven from: its callbacks arrive there and
/// every SDK call is marshalled onto it.
/// </summary>
public interface INorvevoSdkThread
{
    bool IsRunning { get; }

    /// <summary>True when the caller is not on the SDK thread.</summary>
    bool InvokeRequired { get; }

    /// <summary>Runs <paramref name="action"/> on the SDK thread and waits for it.</summary>
    void Invoke(Action action);

    void Start();

    Task StopAsync(CancellationToken ct);
}
