using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Cloud;

public interface IUploadAllowance
{
    string? PauseReason { get; }
    event Action? Resumed;
    void Pause(string reason);
    void Resume();
}
