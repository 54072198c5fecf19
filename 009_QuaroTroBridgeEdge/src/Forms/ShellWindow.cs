using QuaroTro.Bridge.Edge.Controls;
using QuaroTro.Bridge.Edge.Core.Configuration;
using QuaroTro.Bridge.Edge.Core.Pipeline;
using QuaroTro.Bridge.Edge.Core.UserAnnotations;
using QuaroTro.Bridge.Edge.Core.WatchBan;
using QuaroTro.Bridge.Edge.Infrastructure;
using QuaroTro.Bridge.Edge.Navigation;
using QuaroTro.Bridge.Edge.Overlays;
using QuaroTro.Bridge.Edge.Theme;
using QuaroTro.Bridge.Edge.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// The kiosk's main window: title bar, the mounted view (one per <see cref="NavigationTarget"/>,
/// or the scan result), an overlay slot above it and the command bar. Completed and remote scans
/// mount a fresh <see cref="ScanResultView"/>. Closing the window hides it to the tray; the
/// process ends through <see cref="RequestExitAsync"/> or the tray.
/// </summary>
public sealed class ShellWindow : Form, IShellPresenter
{
    private readonly IViewFactory _viewFactory;
    private readonly IOptionsMonitor<UiOptions> _uiOptions;
    private readonly PipelineEvents _events;
    private readonly IServiceProvider _services;
    private readonly IThemeProvider _theme;
    private readonly ILogger<ShellWindow> _logger;
    private readonly Panel _content;
    private readonly Panel _overlayHost;
    private readonly CommandBar _commandBar;
    private readonly TitleBar _titleBar;
    private UserControl? _currentView;
    private UserControl? _currentOverlay;
    private bool _exiting;

    public ShellWindow(
        IViewFactory viewFactory,
        ShellWindowNavigator navigator,
        IThemeProvider theme,
        IOptionsMonitor<UiOptions> uiOptions,
        PipelineEvents events,
        IServiceProvider services,
        ILogger<ShellWindow> logger)
    {
        _viewFactory = viewFactory;
        _uiOptions = uiOptions;
        _events = events;
        _services = services;
        _theme = theme;
        _logger = logger;

        Text = "QuaroTro Bridge Edge";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 800);
        MinimumSize = new Size(800, 600);
        BackColor = theme.Colors.Background;
        ForeColor = theme.Colors.TextPrimary;
        Font = new Font(theme.FontFamily, theme.FontSizeNormal);
        KeyPreview = true;

        _content = new Panel { Dock = DockStyle.Fill, BackColor = theme.Colors.Background };
        _overlayHost = new Panel { Dock = DockStyle.Fill, BackColor = theme.Colors.Background, Visible = false };
        _overlayHost.Click += (_, _) => OnBackdropClicked();
        _overlayHost.Resize += (_, _) => CenterOverlay();

        _commandBar = new CommandBar(theme) { Dock = DockStyle.Bottom };
        _commandBar.NavigationRequested += (_, target) => NavigateTo(target);
        _titleBar = new TitleBar(theme) { Dock = DockStyle.Top };
        _titleBar.ExitRequested += (_, _) => _ = RequestExitAsync("title_bar");

        Controls.Add(_overlayHost);
        Controls.Add(_content);
        Controls.Add(_commandBar);
        Controls.Add(_titleBar);

        navigator.Attach(this);
        _events.SessionCompleted += OnSessionPresented;
        _events.RemoteScanPresented += OnSessionPresented;
        _events.SessionCompleted += OnSessionCompleted;
        _events.SessionUploaded += OnSessionUploaded;
    }

    public event EventHandler<UserControl>? ViewChanged;

    public bool IsVisible => !IsDisposed && Visible;

    public bool IsOverlayVisible => _currentOverlay is not null;

    /// <summary>The idle presentation the kiosk runs in (read on each call, so a config change applies).</summary>
    public IdlePresentationMode CurrentIdleMode => _uiOptions.CurrentValue.IdleMode;

    public void NavigateTo(NavigationTarget target) => OnUiThread(() => Mount(_viewFactory.Create(target)));

    public void NavigateToAdminTab(AdminTab tab) => OnUiThread(() =>
    {
        var view = _viewFactory.Create(NavigationTarget.Admin);
        Mount(view);
        (view as AdminView)?.SelectTab(tab);
    });

    /// <summary>Switches to Recent Scans; the search term is for the view to apply.</summary>
    public void NavigateToRecentScansWithFilter(string searchTerm) => NavigateTo(NavigationTarget.RecentScans);

    public void ShowPersistedScanResult(ScanSession session) => OnUiThread(() => ShowScanResult(session, isLiveScan: false));

    public void ShowOverlay(UserControl overlay) => OnUiThread(() =>
    {
        HideOverlayCore();
        _currentOverlay = overlay;
        _overlayHost.Controls.Add(overlay);
        CenterOverlay();
        _overlayHost.Visible = true;
        _overlayHost.BringToFront();
        overlay.Focus();
    });

    public void HideOverlay() => OnUiThread(HideOverlayCore);

    public Task ShowManualCheckInOverlayAsync()
    {
        var overlay = _services.GetRequiredService<ManualCheckInOverlay>();
        ShowOverlay(overlay);
        return overlay.GetResultAsync().ContinueWith(_ => HideOverlay(), TaskScheduler.Default);
    }

    /// <summary>Asks the operator to confirm, then shuts the kiosk down.</summary>
    public Task RequestExitAsync(string surface)
    {
        _logger.LogInformation("Exit requested from {Surface}", surface);
        OnUiThread(() =>
        {
            if (_services.GetService<ExitWorkflow>() is { } workflow)
            {
                workflow.Run(surface, restart: false, Visible ? this : null);
            }
            else
            {
                _exiting = true;
                Application.Exit();
            }
        });
        return Task.CompletedTask;
    }

    public void ShowMaximized() => OnUiThread(() =>
    {
        if (!Visible)
        {
            Show();
        }

        WindowState = FormWindowState.Maximized;
        Activate();
        BringToFront();
    });

    public void HideToTray() => OnUiThread(Hide);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The window is the kiosk's surface, not its lifetime: a user close hides it.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _events.SessionCompleted -= OnSessionPresented;
            _events.RemoteScanPresented -= OnSessionPresented;
            _events.SessionCompleted -= OnSessionCompleted;
            _events.SessionUploaded -= OnSessionUploaded;
        }

        base.Dispose(disposing);
    }

    private void OnSessionPresented(object? sender, ScanSession session)
        => OnUiThread(() => ShowScanResult(session, isLiveScan: true));

    // The title bar's counters: scans completed and sessions uploaded since start.
    private void OnSessionCompleted(object? sender, ScanSession session) => OnUiThread(_titleBar.IncrementScanCount);

    private void OnSessionUploaded(object? sender, ScanSession session) => OnUiThread(_titleBar.IncrementUploadCount);

    private void ShowScanResult(ScanSession session, bool isLiveScan)
    {
        var view = (ScanResultView)_viewFactory.CreateScanResultView();
        view.AddToBanRequested += (_, s) => _ = AddToListAsync(s, WatchBanListType.Ban);
        view.AddToWatchRequested += (_, s) => _ = AddToListAsync(s, WatchBanListType.Watch);
        view.AddNoteRequested += (_, s) => _ = AddNoteAsync(s);
        view.AddFlagRequested += (_, s) => _ = AddFlagAsync(s);
        view.CheckInRequested += (_, _) => _ = ShowManualCheckInOverlayAsync();
        Mount(view);
        view.ShowSession(session, isLiveScan);
    }

    // Result-screen actions on the scanned person: a watch/ban entry, a note or a flag.
    private async Task AddToListAsync(ScanSession session, WatchBanListType listType)
    {
        var id = session.BarcodeData;
        using var form = new AddToWatchBanOverlay(_theme);
        form.Show(listType, id?.IdNumber, id?.FirstName ?? string.Empty, id?.LastName ?? string.Empty);
        ShowOverlay(form);
        var result = await form.GetResultAsync().ConfigureAwait(true);
        HideOverlay();
        if (result is null)
        {
            return;
        }

        await SaveAsync("watch/ban entry", () => _services.GetRequiredService<IWatchBanEntryAddService>().AddEntryAsync(
            new WatchBanEntryAddRequest(
                ListType: result.ListType,
                IdNumber: id?.IdNumber ?? string.Empty,
                FirstName: id?.FirstName ?? string.Empty,
                LastName: id?.LastName ?? string.Empty,
                DateOfBirth: id?.DateOfBirth,
                Reason: result.Reason,
                RetentionDays: result.RetentionDays,
                IsPermanent: result.IsPermanent,
                InlineNotes: result.Notes),
            CancellationToken.None)).ConfigureAwait(true);
    }

    private async Task AddNoteAsync(ScanSession session)
    {
        using var prompt = new NoteOverlay(_theme);
        ShowOverlay(prompt);
        var text = await prompt.GetResultAsync().ConfigureAwait(true);
        HideOverlay();
        if (!string.IsNullOrWhiteSpace(text) && AnnotationKey(session) is { } key)
        {
            await SaveAsync("note", () => _services.GetRequiredService<IUserAnnotationStore>()
                .AppendNoteAsync(key, new UserNoteEntry(text!, DateTime.UtcNow, Environment.UserName), CancellationToken.None)).ConfigureAwait(true);
        }
    }

    private async Task AddFlagAsync(ScanSession session)
    {
        using var prompt = new FlagOverlay(_theme);
        ShowOverlay(prompt);
        var flag = await prompt.GetResultAsync().ConfigureAwait(true);
        HideOverlay();
        if (flag is not null && AnnotationKey(session) is { } key)
        {
            await SaveAsync("flag", () => _services.GetRequiredService<IUserAnnotationStore>()
                .AppendFlagAsync(key, new UserFlagEntry(flag.FlagType, flag.Description, DateTime.UtcNow, Environment.UserName), CancellationToken.None)).ConfigureAwait(true);
        }
    }

    private static UserAnnotationKey? AnnotationKey(ScanSession session)
        => UserAnnotationKey.FromIdentity(session.BarcodeData?.IdNumber, session.BarcodeData?.FirstName, session.BarcodeData?.LastName, session.BarcodeData?.DateOfBirth);

    private async Task SaveAsync(string what, Func<Task> save)
    {
        try
        {
            await save().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving the {What} failed", what);
            var alert = new AlertOverlay(_theme);
            alert.ShowAlert("Not saved", $"The {what} could not be saved. Try again.", AlertOverlay.AlertIcon.Error);
            alert.DismissRequested += (_, _) => HideOverlay();
            ShowOverlay(alert);
        }
    }

    private void Mount(UserControl view)
    {
        HideOverlayCore();
        var previous = _currentView;
        if (previous is IContextualActions previousActions)
        {
            previousActions.ContextualActionsChanged -= OnContextualActionsChanged;
        }

        view.Dock = DockStyle.Fill;
        _content.Controls.Add(view);
        _currentView = view;
        if (previous is not null)
        {
            _content.Controls.Remove(previous);
            previous.Dispose();
        }

        if (view is IContextualActions actions)
        {
            actions.ContextualActionsChanged += OnContextualActionsChanged;
        }

        RefreshContextualActions();
        ViewChanged?.Invoke(this, view);
    }

    // The command bar offers the mounted view's actions (e.g. the scan result's card actions).
    private void OnContextualActionsChanged(object? sender, EventArgs e) => OnUiThread(RefreshContextualActions);

    private void RefreshContextualActions()
    {
        if (_currentView is IContextualActions actions)
        {
            _commandBar.SetContextualActions(actions.GetContextualActions());
        }
        else
        {
            _commandBar.ClearContextualActions();
        }
    }

    private void HideOverlayCore()
    {
        if (_currentOverlay is null)
        {
            return;
        }

        _overlayHost.Controls.Remove(_currentOverlay);
        _currentOverlay = null;
        _overlayHost.Visible = false;
    }

    private void OnBackdropClicked()
    {
        if (_currentOverlay is IOverlayDismissible { AllowBackdropDismiss: true } dismissible)
        {
            dismissible.CancelPendingResult();
            HideOverlayCore();
        }
    }

    private void CenterOverlay()
    {
        if (_currentOverlay is { } overlay)
        {
            overlay.Location = new Point(
                Math.Max(0, (_overlayHost.ClientSize.Width - overlay.Width) / 2),
                Math.Max(0, (_overlayHost.ClientSize.Height - overlay.Height) / 2));
        }
    }

    // Callers include pipeline and tray threads; WinForms work runs on the window's thread.
    private void OnUiThread(Action action)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Shell action failed");
        }
    }
}
