namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// Both the session id and the returned verdict may be null.
/// </summary>
public interface ICloudVerdictSource
{
    CloudVerdict? GetVerdictForSession(string? sessionId);
}
