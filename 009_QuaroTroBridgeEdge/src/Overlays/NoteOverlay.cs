using QuaroTro.Bridge.Edge.Theme;

namespace QuaroTro.Bridge.Edge.Overlays;

/// <summary>Prompt for a free-text note about a person.</summary>
public sealed class NoteOverlay : UserControl, IOverlayDismissible
{
    /// <summary>
    /// MaxLength caps typed and pasted text at 500 characters.
    /// </summary>
    private const int MaxNoteLength = 500;
    private readonly TextBox _noteBox;
    private TaskCompletionSource<string?>? _tcs;

    public NoteOverlay(IThemeProvider theme)
    {
        BackColor = theme.Colors.SurfaceElevated;
        MinimumSize = new Size(520, 360);
        Size = MinimumSize;

        var column = OverlayLayout.Column(theme);
        _noteBox = OverlayLayout.Input(theme, 460);
        _noteBox.Multiline = true;
        _noteBox.Height = 150;
        _noteBox.MaxLength = MaxNoteLength;
        _noteBox.ScrollBars = ScrollBars.Vertical;
        column.Controls.AddRange(new Control[] { OverlayLayout.Title(theme, "Add Note"), OverlayLayout.Text(theme, "The note is kept with this person's record.", secondary: true), _noteBox });

        var buttons = OverlayLayout.ButtonRow(theme);
        var save = OverlayLayout.Button(theme, "Save Note", theme.Colors.AccentPrimary);
        save.Click += (_, _) => Submit();
        var cancel = OverlayLayout.Button(theme, "Cancel", theme.Colors.Surface, theme.Colors.TextPrimary);
        cancel.Click += (_, _) => _tcs?.TrySetResult(null);
        buttons.Controls.AddRange(new Control[] { save, cancel });

        Controls.Add(column);
        Controls.Add(buttons);
    }

    internal string NoteText
    {
        get => _noteBox.Text;
        set => _noteBox.Text = value;
    }

    /// <summary>The trimmed note, or null when cancelled.</summary>
    public Task<string?> GetResultAsync()
    {
        // The earlier waiter is completed with null before being replaced, so it never hangs.
        _tcs?.TrySetResult(null);
        _tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    internal void Submit()
    {
        var note = _noteBox.Text.Trim();
        // A blank or whitespace-only note is ignored and the prompt stays open with no result.
        if (note.Length == 0) return;
        _tcs?.TrySetResult(note);
    }

    /// <summary>
    /// A backdrop click cannot close the prompt, so typed text is not lost.
    /// </summary>
    bool IOverlayDismissible.AllowBackdropDismiss => false;

    void IOverlayDismissible.CancelPendingResult() => _tcs?.TrySetResult(null);

    protected override void Dispose(bool disposing)
    {
        // Disposal completes a pending waiter with null.
        if (disposing) _tcs?.TrySetResult(null);
        base.Dispose(disposing);
    }
}
