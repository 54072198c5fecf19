using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Arbitrates Norvevo WDAPI use through asynchronous pause and resume calls.
/// </summary>
public interface INorvevoWdapiArbitrator
{
    Task PauseAsync(CancellationToken ct);
    Task ResumeAsync(CancellationToken ct);
}
