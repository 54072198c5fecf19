/*
 * Exposes internal hooks that let tests press the view's action buttons, feed it reference images,
 * and read back tile, caption, layout and background-task state. It also tears the view down on
 * disposal. The hooks call the same RaiseAction, ApplyReferenceImage and OnReferenceImageReady
 * paths the live view uses, so tests exercise real behaviour rather than copies of it. Dispose
 * stops both timers, cancels the three background lookups, unhooks the profile-image cache handler
 * if it was attached, and frees the images held by five tiles before handing off to the base
 * control.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Cloud;
using QuaroTro.Bridge.Edge.Core.Cloud.Occupancy;
using QuaroTro.Bridge.Edge.Core.Cloud.RemoteScanner;
using QuaroTro.Bridge.Edge.Core.FaceDetection;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Overlays;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Views;

public sealed partial class ScanResultView : UserControl, IContextualActions
{
    internal void ClickAddWatchForTesting()
    {
        RaiseAction(AddToWatchRequested, nameof(AddToWatchRequested));
    }

    internal void ClickAddFlagForTesting()
    {
        RaiseAction(AddFlagRequested, nameof(AddFlagRequested));
    }

    internal void ClickAddNoteForTesting()
    {
        RaiseAction(AddNoteRequested, nameof(AddNoteRequested));
    }

    /// <summary>
    /// Check-in skips RaiseAction. It restarts the auto-return countdown and records the action
    /// name before raising CheckInRequested, and the invoke does nothing when no handler is
    /// attached.
    /// </summary>
    internal void ClickCheckInForTesting()
    {
        RestartAutoReturn();
        RecordResultAction(nameof(CheckInRequested));
        CheckInRequested?.Invoke(this, EventArgs.Empty);
    }

    internal bool ProfileTileHasImageForTesting => _profileTile.Image is not null;

    internal bool ProfileContainerVisibleForTesting => _profileContainer.Visible;

    internal bool ProfileEmptyStateVisibleForTesting => _profileEmptyState.Visible;

    internal string ProfileEmptyStateTextForTesting => _profileEmptyState.Text;

    internal bool IdFrontTileHasImageForTesting => _idFrontTile.Image is not null;

    /// <summary>
    /// Reads the visibility of the tile's parent container rather than a dedicated field, and
    /// reports false when the front-ID tile has no parent.
    /// </summary>
    internal bool IdFrontContainerVisibleForTesting => _idFrontTile.Parent?.Visible ?? false;

    internal bool BackTileHasImageForTesting => _backTile.Image is not null;

    internal bool WebcamTileHasImageForTesting => _webcamTile.Image is not null;

    internal bool WebcamContainerVisibleForTesting => _webcamContainer.Visible;

    internal bool RemoteCardTileHasImageForTesting => _remoteCardTile.Image is not null;

    internal bool RemoteCardContainerVisibleForTesting => _remoteCardContainer.Visible;

    internal byte[]? RemoteCardBytesForTesting => _remoteCardBytes;

    internal bool LastWebcamTileHasImageForTesting => _lastWebcamTile.Image is not null;

    internal bool LastWebcamRowVisibleForTesting => _lastWebcamContainer.Visible;

    internal int LastWebcamStripHeightForTesting => _lastWebcamStrip.Height;

    internal bool LastWebcamPromotedForTesting => _lastWebcamPromoted;

    internal bool LastWebcamParentIsCardRowForTesting =>
        ReferenceEquals(_lastWebcamContainer.Parent, _cardRowRightHost);

    internal int ImageGridRowCountForTesting => _imageGrid.RowCount;

    internal Task? PreviousWebcamTaskForTesting => _previousWebcamTask;

    internal Task? RemoteRefsTaskForTesting => _remoteRefsTask;

    internal Task? PortraitGateTaskForTesting => _portraitGateTask;

    internal string ProfileCaptionForTesting => _profileCaptionLabel.Text;

    internal string WebcamCaptionForTesting => _webcamCaptionLabel.Text;

    internal string LastWebcamCaptionForTesting => _lastWebcamCaptionLabel.Text;

    internal bool ScanProfileImagePaintedForTesting => _scanProfileImagePainted;

    internal byte[]? ReferenceFaceBytesForTesting => _referenceFaceBytes;

    internal void RaiseReferenceImageReadyForTesting(ProfileImageReadyEventArgs e)
    {
        OnReferenceImageReady(this, e);
    }

    internal void ApplyLastWebcamForTesting(byte[] jpeg)
    {
        ApplyReferenceImage(ProfileImageKind.Webcam, jpeg, null);
    }

    /// <summary>
    /// Row 1 counts as collapsed only when its style is absolute and its height is zero, so a
    /// percent-sized row or any non-zero height reads as expanded.
    /// </summary>
    internal bool IdCardRowCollapsedForTesting =>
        _imageGrid.RowStyles[1].SizeType == SizeType.Absolute && _imageGrid.RowStyles[1].Height == 0f;

    internal int IdentityPanelWidthForTesting => _identityPanel.Width;

    /// <summary>
    /// Armed means a cancellation source for the previous-visit webcam lookup currently exists;
    /// CancelAndClear sets it back to null.
    /// </summary>
    internal bool PreviousVisitWebcamArmedForTesting => _previousWebcamCts is not null;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _autoReturnTimer.Stop();
            _autoReturnTimer.Dispose();
            _flashTimer.Stop();
            _flashTimer.Dispose();
            // Each lookup source is cancelled and its field nulled, so no field is left pointing
            // at a disposed source.
            CancelAndClear(ref _previousWebcamCts);
            CancelAndClear(ref _remoteRefsCts);
            CancelAndClear(ref _portraitGateCts);
            // Unsubscribes only when the handler was wired and a cache exists. A throw during
            // removal is logged at debug level and swallowed so the tile cleanup below still runs.
            if (_referenceImageHandlerWired && _profileImageCache is not null)
            {
                try
                {
                    _profileImageCache.ProfileImageReady -= OnReferenceImageReady;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ScanResultView reference-image cache unsubscribe threw");
                }
            }
            DisposeTileImage(_profileTile);
            DisposeTileImage(_webcamTile);
            DisposeTileImage(_lastWebcamTile);
            DisposeTileImage(_idFrontTile);
            DisposeTileImage(_backTile);
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Copies the field and nulls it before cancelling, so the field is cleared even if Cancel
    /// throws. A null source returns at once, which makes repeated calls harmless.
    /// </summary>
    internal static void CancelAndClear(ref CancellationTokenSource? cts)
    {
        var source = cts;
        cts = null;
        if (source is null)
        {
            return;
        }
        source.Cancel();
        source.Dispose();
    }

    /// <summary>
    /// True only when a lookup source exists and the two session ids match by ordinal comparison.
    /// Two null ids count as equal, so a live source with ids "a" and "a" gives true, while a null
    /// source gives false whatever the ids.
    /// </summary>
    private static bool LookupAlreadyDispatchedForSession(CancellationTokenSource? cts, string? boundSessionId, string? sessionId)
    {
        return cts is not null && string.Equals(boundSessionId, sessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The tile is detached from its image before the image is disposed, so the PictureBox never
    /// holds a disposed bitmap. An empty tile is skipped.
    /// </summary>
    private static void DisposeTileImage(PictureBox box)
    {
        var image = box.Image;
        box.Image = null;
        image?.Dispose();
    }

    private static readonly TimeSpan ReferenceWebcamClockSkew = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Two check names are grouped as UV-channel checks; the IR list below holds four.
    /// </summary>
    private static readonly string[] UvChannelChecks = { "UvZoneAnalyzer", "UvChannelPresence" };

    private static readonly string[] IrChannelChecks = { "IrPixelAnalyzer", "IrChannelPresence", "IrUvCrossCheck", "TamperHeuristic" };
}
