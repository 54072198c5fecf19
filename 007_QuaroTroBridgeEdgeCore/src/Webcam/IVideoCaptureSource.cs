using System;
using System.Collections.Generic;
using System.Drawing;

namespace QuaroTro.Bridge.Edge.Core.Webcam;

/// <summary>
/// Minimal cross-platform interface over a video capture device, implemented with
/// Windows Media Foundation (MF) Source Reader under the hood. Replaces the AForge
/// <c>FilterInfoCollection</c> + <c>VideoCaptureDevice</c> pair so the rest of the
/// capture / preview / cloud-upload pipeline keeps working against the same shape plus
/// listed-media selection in the webcam service.
///
/// <para>
/// Single-producer / single-consumer model: the impl runs a single reader thread that
/// invokes <see cref="NewFrame"/> for each new frame. Subscribers should copy / render
/// inside the event handler — the <see cref="CapturedFrame.Data"/> buffer is owned by
/// the source and may be recycled immediately after the handler returns.
/// </para>
/// </summary>
public interface IVideoCaptureSource : IDisposable
{
    /// <summary>
    /// New-frame callback. Each invocation carries the latest camera frame as raw
    /// BGR24 bytes. Subscribers must copy data inside the handler — the source reuses
    /// its internal buffer across frames.
    /// </summary>
    event EventHandler<CapturedFrame> NewFrame;

    /// <summary>
    /// Friendly-name list of currently present devices, in the order the underlying
    /// media foundation enumeration returned them. Stable for the duration of one call.
    /// </summary>
    IReadOnlyList<string> EnumerateDevices();

    /// <summary>
    /// Opens the named device and starts pumping frames on a background thread.
    /// Returns the negotiated frame size. Throws on failure (device in use elsewhere,
    /// driver bug, etc.). Calling on a source that's already open stops the prior
    /// capture and re-opens against the new device.
    /// </summary>
    Size Open(string deviceName);

    /// <summary>
    /// Stops the worker thread and releases the device. Safe to call when already
    /// stopped or before open. Subsequent <see cref="Open"/> calls re-arm.
    /// </summary>
    void Stop();

    /// <summary>True while the worker thread is actively pumping frames.</summary>
    bool IsRunning { get; }
}
