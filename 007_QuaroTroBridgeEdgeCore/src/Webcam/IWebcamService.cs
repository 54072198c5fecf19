using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Persistent USB/internal webcam capture for <strong>image metadata</strong> during ID scans.
/// Hardware-enforced: cloud sign-in (<see cref="DeviceSettings.WebcamEnabled"/>) and a corrected
/// CameraFeed must succeed first (first-time setup runs that path once per install).
/// Scan webcam captured JPEG on save; reset re-enumerates first.
///
/// <para>
/// <b>Operator manual override:</b> the persisted <see cref="DeviceSettings.WebcamEnabled"/>
/// flag is set server-side by Admin Control and does not change without a sync. Operators
/// who need to test the camera in the Camera Test window can flip the in-memory override
/// (<see cref="IWebcamCaptureToggle"/>); the override defaults to off on every app start
/// and must be re-activated each session. <see cref="IsAvailable"/> takes the override
/// into account.
/// </para>
/// </summary>
public interface IWebcamService : IDisposable
{
    /// <summary>True while the video device is initialized and capturing frames.</summary>
    bool IsAvailable { get; }

    /// <summary>Friendly name from the last successful init, or empty.</summary>
    string ActiveDeviceName { get; }

    /// <summary>Device names from the last enumeration</summary>
    IReadOnlyList<string> AvailableDevices { get; }

    /// <summary>Resolution reported by the capture source after Initialize, or null.</summary>
    Size? ActiveResolution { get; }

    /// <summary>UTC time the most recent NewFrame timestamp arrived (or max if never received).</summary>
    DateTime LastFrameUtc { get; }

    /// <summary>
    /// Returns a copy of the most recent captured frame, or null when camera is unavailable.
    /// Caller owns the returned Bitmap.
    ///
    /// <para>
    /// <b>Scan path</b> — preserves the post-pipeline 640x480 convergence required by the cloud
    /// upload contract. Any larger frame grabbed at CaptureAsync time would fall back to
    /// JpegFrameConverter's 480p-tall downsample (camera is typically wider than 640x480), which
    /// the no-face rejection gate would otherwise re-reject as malformed upload bytes. Stay here.
    /// </para>
    ///
    /// <para>
    /// <b>Preview path</b> — see <see cref="GrabPreviewFrame"/>. The kiosk's CameraFeed, the Settings
    /// CameraTest, and the WebcamViewer admin tool need a higher cap so editable customers can see
    /// the actual captured document/live shot, not a 640x480 cube. Use this method for both.
    /// </para>
    /// </summary>
    Bitmap? GrabLatestFrame();

    /// <summary>
    /// Preview-tuned full-resolution snapshot for the kiosk's CameraFeed and the admin tools.
    /// Native source resolution with a generous safety cap (~3000x2250). The expensive BGR->BGRA
    /// pixel conversion is the consumer's job (the CameraFeed converts only the visible viewport
    /// crop at ~600x450, the actual Image.Source WriteableBitmap is ~600x450), so retaining the
    /// full native frame here is essentially free and gives the viewport real pixels to show.
    ///
    /// <para>
    /// Cross-platform: 3840x2160 → 3000x2250 (4:3 cap, ~6.75 MP). 1920x1440 native passes unchanged.
    /// </para>
    ///
    /// <para>
    /// <b>Preview gate</b>: guarded by <see cref="SetPreviewActive"/>. Idle kiosk pays nothing —
    /// no clone, no lock, no allocations. Caller owns the returned Bitmap.
    /// </para>
    ///
    /// <para>
    /// <b>Do NOT use for ID Profile Photo or live photo upload</b> — those paths keep the 640x480
    /// cap so cloud-side face validation and world-check consistency hold.
    /// </para>
    /// </summary>
    Bitmap? GrabPreviewFrame();

    /// <summary>
    /// Gates frame conversion cost. When false (the default for normal stations), the
    /// background thread still drives the device but skips the NewFrame BGR->32bpp
    /// conversion entirely — idle kiosk pays nothing for a 25fps device.
    /// <para>
    /// CameraFeed flips this on when it becomes the active main content (i.e.
    /// LastScannedIdentity is null), so the kiosk shows continuous live video as
    /// a cycling backdrop. CameraService.CancelSession no longer flips it; the
    /// OVER state-aware CameraFeed binding decides what's on top.
    /// </para>
    /// </summary>
    void SetPreviewActive(bool active);

    /// <summary>
    /// deviceName is expected to be one of the friendly names reported in AvailableDevices. The
    /// names come from the capture source's enumeration order, so the same camera is matched by
    /// name rather than by index.
    /// </summary>
    void SelectDevice(string deviceName);

    /// <summary>
    /// Runs asynchronously and reports text status through the optional progress sink, which may be
    /// null. The outcome comes back as a WebcamResetResult. The summary above states that reset
    /// re-enumerates the device first, and IUsbDeviceReseter provides that re-enumeration by
    /// camera-name substring. While a reset is in progress, IsAvailable, ActiveDeviceName and
    /// ActiveResolution may reflect the torn-down state, so callers should re-read them afterwards
    /// instead of caching values from before the reset. Cancellation is passed via ct.
    /// </summary>
    Task<WebcamResetResult> ResetAsync(IProgress<string>? progress, CancellationToken ct);
}
