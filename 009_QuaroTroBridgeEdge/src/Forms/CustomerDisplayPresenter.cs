using System.Drawing;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaroTro.Bridge.Edge.Forms;

/// <summary>
/// Owns the lifecycle of <see cref="CustomerDisplayWindow"/>, opening or
/// closing on the secondary monitor in response to configuration changes.
///
/// Attach(mainForm) wires to two events:
///   - mainForm.FormClosed — closes the secondary window when the kiosk
///     window goes away so Windows doesn't leak a top-level owned window
///     after the agent process exits.
///   - IUserSettingsStore.Changed — re-evaluates open/close + monitor
///     selection whenever an admin edits CustomerDisplayEnabled or
///     CustomerDisplayMonitorDeviceName.
///
/// All UI mutations marshal through `mainForm.BeginInvoke` because the
/// settings store's Changed event fires on whatever thread Save() ran on.
/// Marshalling to the main form keeps the work on the UI thread.
/// </summary>
public sealed class CustomerDisplayPresenter
{
    private readonly IOptions<UiOptions> _options;
    private readonly IUserSettingsStore _userSettings;
    private readonly System.Func<CustomerDisplayWindow> _factory;
    private readonly ILogger<CustomerDisplayPresenter> _logger;

    private CustomerDisplayWindow? _window;
    private System.Windows.Forms.Form? _mainForm;
    /// <summary>
    /// -1 means no window is open. It is reset together with _window.
    /// </summary>
    private int _currentMonitorIndex = -1;

    public CustomerDisplayPresenter(
        IOptions<UiOptions> options,
        IUserSettingsStore userSettings,
        System.Func<CustomerDisplayWindow> factory,
        ILogger<CustomerDisplayPresenter> logger)
    {
        _options = options ?? throw new System.ArgumentNullException(nameof(options));
        _userSettings = userSettings ?? throw new System.ArgumentNullException(nameof(userSettings));
        _factory = factory ?? throw new System.ArgumentNullException(nameof(factory));
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Attach to the main form and apply initial state. Idempotent — calling
    /// twice is a no-op for the second call.
    /// </summary>
    public void Attach(System.Windows.Forms.Form mainForm)
    {
        System.ArgumentNullException.ThrowIfNull(mainForm);
        if (_mainForm is not null)
        {
            _logger.LogDebug("Customer display already attached — ignoring second Attach call");
            return;
        }

        _mainForm = mainForm;
        mainForm.FormClosed += OnMainFormClosed;
        // Subscribed before the first apply, so a change saved during startup is not missed.
        _userSettings.Changed += OnSettingsChanged;
        ApplyCurrentState();
    }

    private void OnSettingsChanged(object? sender, UserSettings settings)
    {
        // Set to null once the main form closes; events arriving after that are ignored.
        if (_mainForm is null) return;

        if (_mainForm.InvokeRequired)
        {
            try
            {
                // Applies the settings carried by the event rather than reloading them. If
                // marshalling fails, this update is dropped until the next change.
                _mainForm.BeginInvoke(new System.Action(() => ApplyCurrentState(settings)));
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(ex, "Failed to marshal customer-display update to UI thread");
            }
            return;
        }

        ApplyCurrentState(settings);
    }

    private void ApplyCurrentState()
    {
        ApplyCurrentState(SafeLoad());
    }

    private void ApplyCurrentState(UserSettings user)
    {
        if (_mainForm is null) return;

        // Effective enable flag = user override OR config baseline. Either
        // source can turn the panel on.
        UiOptions baseline = _options.Value;
        // OR means a user value of false cannot switch off a baseline of true.
        bool enabled = user.CustomerDisplayEnabled || baseline.CustomerDisplayEnabled;
        if (!enabled)
        {
            CloseWindow();
            return;
        }

        Screen[] screens = Screen.AllScreens;
        if (screens.Length == 0)
        {
            CloseWindow();
            return;
        }

        Screen mainScreen = Screen.FromControl(_mainForm);
        int mainIndex = System.Array.IndexOf(screens, mainScreen);
        // If the main form's screen is not in the list, screen 0 is treated as the main one.
        if (mainIndex < 0) mainIndex = 0;

        // Device name (user override) wins over numeric index (config fallback).
        int? chosen;
        if (!string.IsNullOrWhiteSpace(user.CustomerDisplayMonitorDeviceName))
        {
            string[] names = new string[screens.Length];
            for (int i = 0; i < screens.Length; i++) names[i] = screens[i].DeviceName;
            // An unmatched device name auto-picks and ignores
            // baseline.CustomerDisplayMonitorIndex.
            chosen = CustomerDisplayMonitorSelector.SelectByDeviceName(names, user.CustomerDisplayMonitorDeviceName, mainIndex);
        }
        else
        {
            chosen = CustomerDisplayMonitorSelector.SelectIndex(screens.Length, baseline.CustomerDisplayMonitorIndex, mainIndex);
        }

        if (chosen is null)
        {
            _logger.LogWarning(
                "Customer display enabled but no suitable secondary monitor found (screens={ScreenCount}, requested_device={RequestedDevice}, main={MainIndex})",
                screens.Length,
                user.CustomerDisplayMonitorDeviceName ?? "<auto>",
                mainIndex);
            CloseWindow();
            return;
        }

        // Only the index is compared, so an unrelated settings save leaves the open window as it
        // is.
        if (_window is not null && _currentMonitorIndex == chosen.Value)
        {
            // Already open on the right monitor. Nothing to do — this saves
            // a useless window-recreate on every unrelated config save.
            return;
        }

        // Monitor changed (or first open). Close the stale window before
        // opening a new one so we never leak windows across screens.
        if (_window is not null) CloseWindow();

        OpenWindowOnScreen(screens[chosen.Value], chosen.Value);
    }

    private void OpenWindowOnScreen(Screen screen, int index)
    {
        try
        {
            CustomerDisplayWindow window = _factory();
            Rectangle bounds = screen.Bounds;
            window.StartPosition = FormStartPosition.Manual;
            window.Bounds = bounds;
            window.TopMost = false; // Leave the kiosk window on top even when both are full-screen.
            // Stored before Show so the catch can dispose the window if Show throws. If the
            // factory itself threw, _window is already null or closed.
            _window = window;
            _currentMonitorIndex = index;
            window.Show();
            _logger.LogInformation("Customer display opened on monitor {Index} ({Width}x{Height} @ {X},{Y})",
                index, bounds.Width, bounds.Height, bounds.X, bounds.Y);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Failed to open customer display window");
            _window?.Dispose();
            _window = null;
            _currentMonitorIndex = -1;
        }
    }

    private void CloseWindow()
    {
        if (_window is null) return;
        try
        {
            _window.Close();
            _window.Dispose();
            _logger.LogInformation("Customer display closed");
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to close customer display window cleanly");
        }
        finally
        {
            // Reset even when Close or Dispose throws, so the next apply opens a fresh window.
            _window = null;
            _currentMonitorIndex = -1;
        }
    }

    private UserSettings SafeLoad()
    {
        try
        {
            return _userSettings.Load();
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load UserSettings; falling back to defaults");
            // Defaults leave CustomerDisplayEnabled to the config baseline alone.
            return new UserSettings();
        }
    }

    private void OnMainFormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            CloseWindow();
        }
        finally
        {
            // Unhooked in finally, so a failed close still detaches the presenter from settings
            // and the form.
            _userSettings.Changed -= OnSettingsChanged;
            if (sender is System.Windows.Forms.Form form)
            {
                form.FormClosed -= OnMainFormClosed;
            }
            _mainForm = null;
        }
    }
}
