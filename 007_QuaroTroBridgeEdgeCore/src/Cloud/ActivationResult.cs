namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>
/// Outcome of a station-account admin sign-in attempt.
/// </summary>
/// <param name="Success">True when the cloud authenticated the credentials and resolved a tenant.</param>
/// <param name="TenantId">
/// The cloud tenant the account belongs to — the EDGE-126 authority for building/tenant
/// context, replacing the operator-typed building code. Null on failure.
/// </param>
/// <param name="ApiBase">Resolved cloud API base URL, or null on failure.</param>
/// <param name="ErrorMessage">Operator-facing failure reason when <see cref="Success"/> is false.</param>
public sealed record ActivationResult(
    bool Success,
    string? TenantId,
    string? ApiBase,
    string? ErrorMessage)
{
    /// <summary>
    /// Cloud activation error code (EDGE-111): <c>invalid_credentials</c>, <c>qr_expired</c>,
    /// <c>already_used</c>, <c>bound_to_other_building</c>, <c>all_machines_deactivated</c>,
    /// <c>max_machines_reached</c>, <c>bad_request</c>, <c>not_found</c>. Null for success.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Optional cloud routing hint (EDGE-111): <c>contact_support</c>, <c>retry_saved_qr</c>,
    /// <c>scan_new_qr</c>, or null for plain invalid-credentials.
    /// </summary>
    public string? Action { get; init; }

    /// <summary>
    /// Cloud spool gate. For an ACTIVE machine this is always <c>true</c> when the
    /// authenticated sign-in succeeds (spooling itself is never gated). A reserved
    /// <c>deactivated</c> terminal denial carries <c>false</c>. Null when the cloud
    /// response is unavailable (transport failure).
    /// </summary>
    public bool? UploadAllowed { get; init; }

    /// <summary>
    /// True when no usable cloud response was received (timeout, connection refused, HTTP 5xx,
    /// or a 2xx response that did not parse). EDGE-108: this must never block spooling.
    /// </summary>
    public bool IsTransportFailure { get; init; }

    /// <summary>
    /// EDGE-63 Part 3: when true, the building admin's GPIO door relay is already paired and this
    /// machine can resume published lazy uploads immediately without scanning the door QR. Null when
    /// the cloud response omits the field (older deploy or transport failure).
    /// </summary>
    public bool? DoorPairReady { get; init; }

    /// <summary>
    /// EDGE-63 Part 3: stable opaque building key. A machine bound to a different fingerprint than
    /// this value gets an inert wrong-pair-candidate state on the kiosk.
    /// </summary>
    public string? BuildingFingerprint { get; init; }

    /// <summary>
    /// EDGE-117: <c>true</c> when the authenticated edge machine has a registered identity on the
    /// cloud portal. <c>false</c> (or the legacy <c>deactivated</c> terminal bit) means scan a new
    /// activation QR — inert wrong-pair-candidate state. Null when the cloud response omits the
    /// field (transport failure or pre-EDGE-117 deploy during rolling upgrade).
    /// </summary>
    public bool? MachineRegistered { get; init; }

    /// <summary>
    /// EDGE-117: <c>true</c> when the machine's portal row is enabled. <c>false</c> means the
    /// machine was deactivated — surface the non-dismissible "Machine Deactivated" screen. Null on
    /// transport failure or pre-EDGE-117 deploy.
    /// </summary>
    public bool? MachineActive { get; init; }

    /// <summary>
    /// EDGE-117: the machine is not registered (or its row is missing/disabled) so
    /// <c>POST /api/app/machine/activate</c> is required — in the interim cloud deploy this
    /// ⇔ <c>qr_not_used</c>.
    /// </summary>
    public bool RequiresActivationQr =>
        string.Equals(Action, "scan_activation_qr", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ErrorCode, "qr_not_used", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ErrorCode, "machine_not_registered", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// EDGE-117: the building admin cannot self-serve this machine again — contact support.
    /// ⇔ <c>contact_support</c> action, or <c>machine_deactivated</c> / <c>all_machines_deactivated</c>
    /// / <c>qr_expired</c> / <c>bound_to_other_building</c>.
    /// </summary>
    public bool RequiresContactSupport =>
        string.Equals(Action, "contact_support", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ErrorCode, "machine_deactivated", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ErrorCode, "all_machines_deactivated", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ErrorCode, "qr_expired", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ErrorCode, "bound_to_other_building", StringComparison.OrdinalIgnoreCase);
}
