/*
 * Plays audible cues for decision verdicts and for captures. Every cue goes through
 * PlayOrFallback. It checks the global SoundsEnabled switch, then plays the configured WAV through
 * a per-cue cached SoundPlayer. If the file is absent or playback fails, it plays a Windows system
 * sound instead. The three player fields are filled lazily under a lock and released in Dispose.
 */
using System.IO;
using System.Media;
using System.Runtime.Versioning;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Decision;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Infrastructure;

[SupportedOSPlatform("windows")]
public sealed class SoundCueService : ISoundCueService, IDisposable
{
    private readonly IOptions<UiOptions> _options;
    private readonly ILogger<SoundCueService> _logger;
    private SoundPlayer? _alertPlayer;
    private SoundPlayer? _chimePlayer;
    private SoundPlayer? _capturePlayer;
    private readonly object _lock = new();

    public SoundCueService(IOptions<UiOptions> options, ILogger<SoundCueService> logger)
    {
        _options = options;
        _logger = logger;
    }

    public void PlayForVerdict(DecisionVerdict verdict)
    {
        // Verdicts not listed here play nothing.
        switch (verdict)
        {
            case DecisionVerdict.ISO:
                PlayChime();
                break;
            case DecisionVerdict.OverAge:
            case DecisionVerdict.ManualReview:
            case DecisionVerdict.Deny:
                PlayAlert();
                break;
        }
    }

    public void PlayAlert() => PlayOrFallback(ref _alertPlayer, _options.Value.AlertSoundPath, SystemSounds.Exclamation);

    public void PlayChime() => PlayOrFallback(ref _chimePlayer, _options.Value.ChimeSoundPath, SystemSounds.Asterisk);

    /// <summary>
    /// Capture cue. Reuses the existing <see cref="PlayOrFallback"/> machinery (cached
    /// player, with a SystemSounds fallback when the wav file is absent).
    /// <see cref="UiOptions.CaptureSoundEnabled"/> gates it separately.
    /// </summary>
    public void PlayCaptureCue()
    {
        // This switch is checked in addition to SoundsEnabled inside PlayOrFallback, so both must
        // be on for a capture cue.
        if (!_options.Value.CaptureSoundEnabled)
        {
            return;
        }
        PlayOrFallback(ref _capturePlayer, _options.Value.CaptureSoundPath, SystemSounds.Beep);
    }

    /// <summary>
    /// Plays a WAV if the file exists. Otherwise it falls back to a Windows system sound.
    /// It always fails silently and never throws into the UI thread.
    /// </summary>
    private void PlayOrFallback(ref SoundPlayer? cached, string path, SystemSound fallback)
    {
        if (!_options.Value.SoundsEnabled)
        {
            return;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // Once a cue's slot holds a player, it is reused as is; EnsurePlayer runs only
                // while the slot is empty.
                var player = cached ?? EnsurePlayer(ref cached, path);
                player.Play();
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure while loading or playing the WAV is logged, and control continues to the
            // system sound.
            _logger.LogWarning(ex, "Sound cue fell back to system sound (path={Path})", path);
        }

        // The system sound is also reached when the path is blank or the file does not exist. Its
        // own failure is logged only at Debug level.
        try { fallback.Play(); }
        catch (Exception ex) { _logger.LogDebug(ex, "System sound fallback failed — silent continue"); }
    }

    private SoundPlayer EnsurePlayer(ref SoundPlayer? slot, string path)
    {
        // The lock serializes slot replacement when cues are requested from several threads.
        lock (_lock)
        {
            if (slot is not null && slot.SoundLocation == path)
            {
                return slot;
            }
            // The previous player is disposed before the slot is overwritten so that its resources
            // are not left behind.
            slot?.Dispose();
            slot = new SoundPlayer(path);
            // Loading starts in the background and is not awaited before the player is returned.
            slot.LoadAsync();
            return slot;
        }
    }

    public void Dispose()
    {
        _alertPlayer?.Dispose();
        _chimePlayer?.Dispose();
        _capturePlayer?.Dispose();
    }
}
