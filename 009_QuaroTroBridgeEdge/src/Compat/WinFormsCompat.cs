// Compat: WinForms members of .NET Core 3.0+ that .NET Framework 4.8 lacks.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>Process DPI modes of <c>Application.SetHighDpiMode</c>.</summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

public static class WinFormsCompat
{
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>
        /// A .NET Framework process without a DPI manifest already runs DPI-unaware, so that mode
        /// is in effect; the other modes cannot be switched on here and report false.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => highDpiMode == HighDpiMode.DpiUnaware;
    }

    extension(TextBox textBox)
    {
        /// <summary>Grey cue text shown while the box is empty (the Windows cue banner).</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
            set
            {
                Placeholders.Remove(textBox);
                Placeholders.Add(textBox, value ?? string.Empty);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return;
                }

                if (textBox.IsHandleCreated)
                {
                    SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, value ?? string.Empty);
                }
                else
                {
                    textBox.HandleCreated += (_, _) => SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, textBox.PlaceholderText);
                }
            }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
