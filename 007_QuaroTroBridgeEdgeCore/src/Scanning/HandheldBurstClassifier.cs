/*
 * Splits a stream of timestamped keystrokes into bursts and commits a burst as a barcode once it
 * ends. Step is called for each key with the previous state and returns the new state plus any
 * barcode that key finished. Flush is called on a timer to close a burst after silence. State is
 * an immutable list of pending keys, so every call returns a fresh state and nothing is shared
 * between calls.
 */
using System.Collections.Immutable;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Keystrokes collected by the burst classifier that have not yet been committed as a barcode.
/// </summary>
public sealed record HandheldClassifierState
{
    internal HandheldClassifierState(ImmutableArray<HandheldKeystroke> pending)
    {
        Pending = pending;
    }

    internal ImmutableArray<HandheldKeystroke> Pending { get; init; }

    public int PendingCount => Pending.IsDefault ? 0 : Pending.Length;
}

/// <summary>
/// CompletedBarcode is null unless this call closed a burst that passed every check in TryCommit.
/// </summary>
public readonly record struct HandheldStepResult(HandheldClassifierState NewState, string? CompletedBarcode);

/// <summary>
/// Pure logic that separates scanner bursts (keys arriving faster than a person can type)
/// from ordinary typing and turns completed bursts into barcode values.
/// </summary>
public static class HandheldBurstClassifier
{
    public static HandheldClassifierState Empty { get; } =
        new HandheldClassifierState(ImmutableArray<HandheldKeystroke>.Empty);

    public static HandheldStepResult Step(HandheldClassifierState state, HandheldKeystroke keystroke, HandheldClassifierSettings settings)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(settings);

        // A default, uninitialised array is treated as empty, so a state built without keys does
        // not throw on Length.
        var pending = state.Pending.IsDefault ? ImmutableArray<HandheldKeystroke>.Empty : state.Pending;
        bool isTerminator = keystroke.Character == '\n' || keystroke.Character == '\r';

        if (pending.Length == 0)
        {
            // A lone Enter or carriage return with nothing pending is dropped instead of opening a
            // burst.
            if (isTerminator)
            {
                return new HandheldStepResult(Empty, null);
            }
            return new HandheldStepResult(new HandheldClassifierState(ImmutableArray.Create(keystroke)), null);
        }

        var previous = pending[pending.Length - 1];
        // Example with MaxInterKeyMs 50: keys at ticks 100, 130 and 160 stay one burst. A key at
        // 300 arrives 140 ms later, so the three pending keys are offered to TryCommit and the new
        // key starts the next burst.
        if (keystroke.TickMs - previous.TickMs > settings.MaxInterKeyMs)
        {
            // The gap ends the current burst; this keystroke starts a new one.
            string? completed = TryCommit(pending, settings);
            if (isTerminator)
            {
                return new HandheldStepResult(Empty, completed);
            }
            return new HandheldStepResult(new HandheldClassifierState(ImmutableArray.Create(keystroke)), completed);
        }

        // Terminators that arrive inside a burst are appended like any other key, and TrimEnd in
        // TryCommit later strips the trailing ones.
        return new HandheldStepResult(new HandheldClassifierState(pending.Add(keystroke)), null);
    }

    public static HandheldStepResult Flush(HandheldClassifierState state, long currentTickMs, HandheldClassifierSettings settings)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(settings);

        var pending = state.Pending.IsDefault ? ImmutableArray<HandheldKeystroke>.Empty : state.Pending;
        if (pending.Length == 0)
        {
            return new HandheldStepResult(Empty, null);
        }

        var last = pending[pending.Length - 1];
        // currentTickMs must use the same clock as the keystroke ticks. Until SilenceTimeoutMs has
        // passed, the same state object comes back unchanged.
        if (currentTickMs - last.TickMs < settings.SilenceTimeoutMs)
        {
            return new HandheldStepResult(state, null);
        }

        string? completed = TryCommit(pending, settings);
        return new HandheldStepResult(Empty, completed);
    }

    private static string? TryCommit(ImmutableArray<HandheldKeystroke> pending, HandheldClassifierSettings settings)
    {
        if (pending.Length < settings.MinBarcodeLength)
        {
            return null;
        }

        for (int i = 1; i < pending.Length; i++)
        {
            if (pending[i].TickMs - pending[i - 1].TickMs > settings.MaxInterKeyMs)
            {
                return null;
            }
        }

        var chars = new char[pending.Length];
        for (int i = 0; i < pending.Length; i++)
        {
            chars[i] = pending[i].Character;
        }

        // TrimEnd removes trailing whitespace, including any Enter or carriage return, so the
        // length is checked again after trimming.
        string barcode = new string(chars).TrimEnd();
        if (barcode.Length < settings.MinBarcodeLength)
        {
            return null;
        }

        return barcode;
    }
}
