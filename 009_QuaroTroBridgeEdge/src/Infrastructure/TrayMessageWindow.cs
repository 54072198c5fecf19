/*
 * A hidden, off-screen tool window passes two kinds of Windows messages on to subscribers. The
 * shell's TaskbarCreated broadcast is raised as TaskbarRestored, and WM_HOTKEY for three
 * Ctrl+Shift developer hotkeys is raised as DeveloperHotkeyPressed. Hotkey registration follows
 * the window handle: SetDeveloperHotkeysEnabled stores the request and acts at once only if a
 * handle exists; otherwise OnHandleCreated registers later, and OnHandleDestroyed releases the
 * hotkeys. Three flags track which hotkeys are held, so repeated calls never register twice or
 * unregister what was never registered.
 */
namespace QuaroTro.Bridge.Edge.Infrastructure;

using System.Runtime.InteropServices;

/// <summary>
/// Hidden zero-size window for receiving taskbar restart notifications
/// (TaskbarCreated) and developer-only global hotkeys. Hosted off-screen
/// at coordinates -32000/-32000 so it never renders even on misbehaving
/// shells.
/// </summary>
public sealed class TrayMessageWindow : Form
{
    private const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// The id is obtained once, when the type is initialized. A return of 0 means registration
    /// failed, and WndProc then skips the taskbar branch so that message 0 is never treated as
    /// TaskbarCreated.
    /// </summary>
    private static readonly uint WM_TASKBARCREATED = RegisterWindowMessage("TaskbarCreated");
    /// <summary>
    /// These ids are what RegisterHotKey binds and what WM_HOTKEY returns in WParam, so each must
    /// stay distinct for the switch in WndProc to tell them apart.
    /// </summary>
    private const int HOTKEY_ID_PHOTOTEST = 0x4944;
    private const int HOTKEY_ID_BULKTEST = 0x4245;
    private const int HOTKEY_ID_SCANANALYSIS = 0x5341;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint VK_T = 0x54;
    private const uint VK_B = 0x42;
    private const uint VK_D = 0x44;

    /// <summary>
    /// Holds the request even when no handle exists yet, so that OnHandleCreated can apply it
    /// later.
    /// </summary>
    private bool _developerHotkeysEnabled;
    /// <summary>
    /// True only after RegisterHotKey succeeded for that id on the current handle; a failed attempt
    /// leaves it false, so a later enable retries.
    /// </summary>
    private bool _photoTestRegistered;
    private bool _bulkTestRegistered;
    private bool _scanAnalysisRegistered;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    public event EventHandler? TaskbarRestored;
    public event EventHandler<TrayDeveloperHotkey>? DeveloperHotkeyPressed;
    public event EventHandler<TrayHotkeyRegistrationResult>? HotkeyRegistrationChanged;

    public TrayMessageWindow()
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Size = new System.Drawing.Size(1, 1);
        Opacity = 0;
        StartPosition = FormStartPosition.Manual;
        Location = new System.Drawing.Point(-32000, -32000);
    }

    /// <summary>
    /// With a handle, enabling registers only the hotkeys not yet held, and disabling releases only
    /// those held.
    /// </summary>
    public void SetDeveloperHotkeysEnabled(bool enabled)
    {
        _developerHotkeysEnabled = enabled;
        if (!IsHandleCreated)
        {
            return;
        }

        if (enabled)
        {
            TryRegisterHotkeys();
            return;
        }

        UnregisterHotkeys();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_developerHotkeysEnabled)
        {
            TryRegisterHotkeys();
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        UnregisterHotkeys();
        base.OnHandleDestroyed(e);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list as well as the taskbar.
            cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (WM_TASKBARCREATED != 0 && m.Msg == (int)WM_TASKBARCREATED)
        {
            try
            {
                TaskbarRestored?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Subscriber threw - swallow so the WndProc message loop
                // isn't poisoned (which would orphan the tray icon).
            }
        }
        else if (m.Msg == WM_HOTKEY)
        {
            // WParam carries the id given to RegisterHotKey; any unknown id maps to null and
            // raises no event.
            var hotkeyId = m.WParam.ToInt32();
            var hotkey = hotkeyId switch
            {
                HOTKEY_ID_PHOTOTEST => (TrayDeveloperHotkey?)TrayDeveloperHotkey.PhotoTest,
                HOTKEY_ID_BULKTEST => TrayDeveloperHotkey.BulkPhotoTest,
                HOTKEY_ID_SCANANALYSIS => TrayDeveloperHotkey.ScanAnalysisConsole,
                _ => null,
            };

            if (hotkey is { } pressedHotkey)
            {
                try
                {
                    DeveloperHotkeyPressed?.Invoke(this, pressedHotkey);
                }
                catch
                {
                    // Keep the Windows message loop alive if a developer
                    // utility subscriber throws.
                }
            }
        }

        // Both handled messages still reach the base WndProc for default processing.
        base.WndProc(ref m);
    }

    private void TryRegisterHotkeys()
    {
        if (!_photoTestRegistered)
        {
            // If another program already owns Ctrl+Shift+T, RegisterHotKey returns false. The
            // event then reports Success=false and the flag stays clear.
            _photoTestRegistered = RegisterHotKey(Handle, HOTKEY_ID_PHOTOTEST, MOD_CONTROL | MOD_SHIFT, VK_T);
            HotkeyRegistrationChanged?.Invoke(this, new TrayHotkeyRegistrationResult(TrayDeveloperHotkey.PhotoTest, _photoTestRegistered));
        }

        if (!_bulkTestRegistered)
        {
            _bulkTestRegistered = RegisterHotKey(Handle, HOTKEY_ID_BULKTEST, MOD_CONTROL | MOD_SHIFT, VK_B);
            HotkeyRegistrationChanged?.Invoke(this, new TrayHotkeyRegistrationResult(TrayDeveloperHotkey.BulkPhotoTest, _bulkTestRegistered));
        }

        if (!_scanAnalysisRegistered)
        {
            _scanAnalysisRegistered = RegisterHotKey(Handle, HOTKEY_ID_SCANANALYSIS, MOD_CONTROL | MOD_SHIFT, VK_D);
            HotkeyRegistrationChanged?.Invoke(this, new TrayHotkeyRegistrationResult(TrayDeveloperHotkey.ScanAnalysisConsole, _scanAnalysisRegistered));
        }
    }

    private void UnregisterHotkeys()
    {
        // With no handle there is nothing to pass to UnregisterHotKey, so the flags are simply
        // reset to match the released state.
        if (!IsHandleCreated)
        {
            _photoTestRegistered = false;
            _bulkTestRegistered = false;
            _scanAnalysisRegistered = false;
            return;
        }

        if (_photoTestRegistered)
        {
            UnregisterHotKey(Handle, HOTKEY_ID_PHOTOTEST);
            _photoTestRegistered = false;
        }

        if (_bulkTestRegistered)
        {
            UnregisterHotKey(Handle, HOTKEY_ID_BULKTEST);
            _bulkTestRegistered = false;
        }

        if (_scanAnalysisRegistered)
        {
            UnregisterHotKey(Handle, HOTKEY_ID_SCANANALYSIS);
            _scanAnalysisRegistered = false;
        }
    }
}

/// <summary>
/// Payload of HotkeyRegistrationChanged: the hotkey that was attempted and whether RegisterHotKey
/// returned true for it.
/// </summary>
public readonly record struct TrayHotkeyRegistrationResult(TrayDeveloperHotkey Hotkey, bool Success);
