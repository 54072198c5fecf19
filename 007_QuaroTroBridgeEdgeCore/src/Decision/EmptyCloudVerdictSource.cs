namespace QuaroTro.Bridge.Edge.Core.Decision
{
    /// <summary>
    /// Cloud verdict source that never supplies a <see cref="CloudVerdict"/> for a session.
    /// </summary>
    public sealed class EmptyCloudVerdictSource : ICloudVerdictSource
    {
        /// <summary>
        /// Always returns null, whatever the session id, including null.
        /// </summary>
        public CloudVerdict? GetVerdictForSession(string? sessionId) => null;
    }
}
