using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IUploadAllowance
{
    bool IsAllowed { get; }
    string? PauseReason { get; }
    /// <summary>
    /// Raised when uploads are allowed again after a pause.
    /// </summary>
    event Action? Resumed;
    void Pause(string reason);
    void Resume();
}
