namespace QuaroTro.Bridge.Edge.Core.Cloud
{
    /// <summary>
    /// Serial-specific validation result.
    /// </summary>
    public sealed record SerialValidationResult(
        bool IsValid,
        bool PinSet,
        bool BridgeOnline,
        string ErrorMessage,
        bool IsTransportFailure = false
    );
}
