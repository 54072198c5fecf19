using System;
using System.Collections.Generic;
using QuaroTro.Bridge.Edge.Core.Pipeline;

namespace QuaroTro.Bridge.Edge.Core.Cloud
{
    /// <summary>
    /// Typed carrier for the POST /api/bridge/ingest-capture
    /// response. Kept on the client surface so <c>IRuleEngine</c> can describe
    /// results to <c>EdgeService</c> without taking a hard dependency on the
    /// HTTP client's private DTO shapes. The client maps
    /// <c>ProfilePhotosResult → IngestResult</c> at the boundary.
    /// </summary>
    public sealed record IngestResult(bool Success, string? ErrorMessage)
    {
        /// <summary>
        /// Backend error code when the terminal ingest failure is explainable.
        /// Known codes: machine_not_registered, machine_deactivated, all_machines_deactivated,
        /// qr_not_used. These drive edge-side self-heal and retry behavior.
        /// </summary>
        public string? ErrorCode { get; init; }

        /// <summary>
        /// Suggested edge action from the backend payload, e.g. retry_after_registration
        /// or reactivate_from_dashboard.
        /// </summary>
        public string? Action { get; init; }
        /// <summary>
        /// Tri-state gate reported by the backend. Only an explicit false makes
        /// IsUploadGatingFailure true when no error code is present. Null (field absent) and true
        /// never count as gating on their own, so a gated result can still come back with
        /// UploadAllowed null when one of the listed error codes is set instead.
        /// </summary>
        public bool? UploadAllowed { get; init; }

        /// <summary>
        /// Classifies whether a terminal ingest result describes upload gating,
        /// not a profile/media quality failure.
        /// </summary>
        public bool IsUploadGatingFailure =>
            UploadAllowed == false ||
            string.Equals(ErrorCode, "machine_not_registered", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ErrorCode, "machine_deactivated", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ErrorCode, "all_machines_deactivated", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ErrorCode, "qr_not_used", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 2026-06-11 (Option A): server-generated UUID echoed back when the
        /// capture multipart carried a <c>badge_job_id</c> field. Default EdgeService
        /// flow ignores it. Only populated when Mode=BackLed AND the cloud has
        /// persisted the per-capture badge render. NULL on every other path:
        /// Face mode, a back-cam crop whose source frame did not fully cover the dossier,
        /// older edge binary, or a pre-Option-A cloud.
        /// Mirrors <c>ProfilePhotosResponse.BadgeJobId</c> but emitted on the unwrapped
        /// edge-side carrier so <c>IRuleEngine</c> callers pass it to
        /// <c>IZebraBackLedPrintQueue.TryEnqueue</c> without an extra hop.
        /// </summary>
        public string? BadgeJobId { get; init; }

        /// <summary>
        /// 2026-06-21 (Phase C): cross-bridge alert info set only when the
        /// ingest succeeded AND the matched employee has cross_bridge_alert_enabled
        /// AND a registration is announcing this QR at another building. NULL on
        /// every other path. The bridge display-only overlay consumes this.
        /// </summary>
        public CrossBridgeAlert? CrossBridgeAlert { get; init; }
        /// <summary>
        /// Null when the response carried no profile id. Callers must not read null as id zero or
        /// as a failed lookup.
        /// </summary>
        public long? ProfileId { get; init; }
        /// <summary>
        /// Null means the verification state was not reported, which is distinct from an explicit
        /// false. Treat it as unknown rather than as unverified.
        /// </summary>
        public bool? ProfileVerified { get; init; }
    }

    /// <summary>
    /// Edge-side carrier for a session upload. Mirrors CloudApiClient.ProfilePhotosUploadPayload
    /// but is fully self-contained: TableSessionManager constructs it without referencing
    /// the HTTP client's types. The client maps Payload -> ProfilePhotosUploadPayload at the boundary.
    /// </summary>
    public sealed record SessionUploadPayload(
        string SessionId,
        string MetaJson,
        Dictionary<string, byte[]> ImageParts,
        bool ForceUnknown)
    {
        /// <summary>Group A: declared upload shape. Left at its default when the caller (old code paths) hasn't
        /// adopted the new partial-bundle shape — the client falls back to <see cref="ForceUnknown"/>.</summary>
        public UploadShape Shape { get; init; }

        /// <summary>Partial part: JPEG bytes of the locally-cropped ID band, which the cloud persists
        /// and uses as the preview profile photo (it has no OCR face-crop). Present only when
        /// <see cref="Shape"/>.ProfilePresent is true.</summary>
        public byte[]? Profile { get; init; }

        /// <summary>Partial part: JPEG bytes of the physical-ID/webcam frame.</summary>
        public byte[]? Webcam { get; init; }

        /// <summary>Partial part: JPEG bytes of the back-cheeks importer JPEG. Present on
        /// BackCheeks uploads, including Both/Profile shapes.</summary>
        public byte[]? Back { get; init; }
    }

    /// <summary>Carrier for POST /api/bridge/auto-login. NEVER contains TeamViewer pw.</summary>
    public sealed record AutoLoginResult(bool Success, string? LoginUrl, string? ErrorMessage);
    /// <summary>
    /// Activation status that decides whether scanning may run. IsDoorPairAllowed looks only at
    /// FullyActivated and DoorPairReady. It does not check Success, MachineRegistered or
    /// HasFingerprint. For example, FullyActivated=false with DoorPairReady=true still allows
    /// scanning, and both false blocks it. IsTransportFailure defaults to false, so results built
    /// with the positional arguments alone are never marked as transport failures. When Success is
    /// false, check IsTransportFailure to tell an unreachable service apart from a backend answer.
    /// BuildingFingerprint is nullable and can be null even when HasFingerprint is set, since
    /// nothing here ties the two together.
    /// </summary>
    public sealed record CheckActivationResult(
        bool Success,
        bool FullyActivated,
        bool DoorPairReady,
        bool MachineRegistered,
        bool HasFingerprint,
        string? BuildingFingerprint,
        string? ErrorMessage,
        bool IsTransportFailure = false)
    {
        /// <summary>Phase FP: scan/login should run when the building is fully active OR the two-door
        /// pair still exists under Employee -&gt; Display.</summary>
        public bool IsDoorPairAllowed => FullyActivated || DoorPairReady;
    }
}
