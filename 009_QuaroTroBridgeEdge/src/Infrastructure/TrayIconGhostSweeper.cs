using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Infrastructure;

/// <summary>
/// Clears tray icons left by processes that died without removing them: moving the mouse over the
/// notification area makes the Windows shell drop icons whose owner is gone. Elsewhere it does
/// nothing.
/// </summary>
public static class TrayIconGhostSweeper
{
    private const int WM_MOUSEMOVE = 0x0200;

    public static void Sweep()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return;
        }

        try
        {
            // Walks down the taskbar's window classes to the notification toolbar; only the last
            // handle is checked.
            var tray = FindWindow("Shell_TrayWnd", null);
            var notify = FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
            var pager = FindWindowEx(notify, IntPtr.Zero, "SysPager", null);
            var toolbar = FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null);
            if (toolbar == IntPtr.Zero || !GetClientRect(toolbar, out var rect))
            {
                return;
            }

            // A 5-pixel grid: a 200×40 client area gets 40 × 8 = 320 messages.
            for (var x = 0; x < rect.Right; x += 5)
            {
                for (var y = 0; y < rect.Bottom; y += 5)
                {
                    // lParam holds y in the high 16 bits and x in the low: x 10, y 20 gives
                    // 0x0014000A.
                    SendMessage(toolbar, WM_MOUSEMOVE, IntPtr.Zero, (IntPtr)((y << 16) | x));
                }
            }
        }
        catch (Exception ex)
        {
            // The sweep is best-effort, so a failure is logged at debug level only.
            Serilog.Log.Debug(ex, "Tray ghost sweep failed");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
