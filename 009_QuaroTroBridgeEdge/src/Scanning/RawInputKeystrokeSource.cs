using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using QuaroTro.Bridge.Edge.Core.Scanning;

namespace QuaroTro.Bridge.Edge.Scanning;

/// <summary>
/// Keystrokes for the handheld barcode wedge. On Windows the host window registers for Raw Input
/// from every keyboard (RIDEV_INPUTSINK, so keys are seen even when another window has focus) and
/// each key-down is translated with the current keyboard layout. Where there is no Raw Input the
/// characters the application receives (WM_CHAR) are observed instead.
/// </summary>
public sealed class RawInputKeystrokeSource : IKeystrokeSource, IMessageFilter
{
    private const int WmInput = 0x00FF;
    private const int WmChar = 0x0102;
    private const int WmKeyDown = 0x0100;
    private const uint RidInput = 0x10000003;
    private const uint RimTypeKeyboard = 1;
    private const uint RidevInputSink = 0x00000100;
    private const uint RidevRemove = 0x00000001;

    private readonly object _lock = new();
    private HostWindow? _window;
    private bool _filtering;

    public bool IsActive { get; private set; }

    public event EventHandler<HandheldKeystroke>? KeystrokeObserved;

    public Task StartAsync(IntPtr hwnd, CancellationToken ct)
    {
        lock (_lock)
        {
            if (IsActive)
                return Task.CompletedTask;

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && hwnd != IntPtr.Zero)
            {
                _window = new HostWindow(this);
                _window.AssignHandle(hwnd);
                if (!Register(hwnd, RidevInputSink))
                {
                    _window.ReleaseHandle();
                    _window = null;
                }
            }

            if (_window is null)
            {
                Application.AddMessageFilter(this);
                _filtering = true;
            }

            IsActive = true;
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            if (_window is not null)
            {
                Register(IntPtr.Zero, RidevRemove);
                _window.ReleaseHandle();
                _window = null;
            }

            if (_filtering)
            {
                Application.RemoveMessageFilter(this);
                _filtering = false;
            }

            IsActive = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>Observes WM_CHAR without consuming it.</summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WmChar)
            Raise((char)m.WParam.ToInt64());
        return false;
    }

    private void Raise(char c) => KeystrokeObserved?.Invoke(this, new HandheldKeystroke(c, Environment.TickCount64));

    private void OnRawInput(IntPtr hRawInput)
    {
        uint size = 0;
        var headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        GetRawInputData(hRawInput, RidInput, IntPtr.Zero, ref size, headerSize);
        if (size == 0)
            return;

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(hRawInput, RidInput, buffer, ref size, headerSize) != size)
                return;
            var header = Marshal.PtrToStructure<RawInputHeader>(buffer);
            if (header.Type != RimTypeKeyboard)
                return;
            var keyboard = Marshal.PtrToStructure<RawKeyboard>(buffer + (int)headerSize);
            if (keyboard.Message != WmKeyDown)
                return;

            var state = new byte[256];
            GetKeyboardState(state);
            var text = new StringBuilder(4);
            if (ToUnicode(keyboard.VKey, keyboard.MakeCode, state, text, text.Capacity, 0) == 1)
                Raise(text[0]);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static bool Register(IntPtr hwnd, uint flags)
    {
        var device = new[] { new RawInputDevice { UsagePage = 0x01, Usage = 0x06, Flags = flags, Target = hwnd } };
        return RegisterRawInputDevices(device, 1, (uint)Marshal.SizeOf<RawInputDevice>());
    }

    private sealed class HostWindow : NativeWindow
    {
        private readonly RawInputKeystrokeSource _owner;

        public HostWindow(RawInputKeystrokeSource owner) => _owner = owner;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmInput)
                _owner.OnRawInput(m.LParam);
            base.WndProc(ref m);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawKeyboard
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr hRawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] keyState);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicode(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder buffer, int bufferSize, uint flags);
}
