/*
 * Checks whether a file's Authenticode signature verifies by calling WinVerifyTrust from
 * wintrust.dll with the generic verify action and no UI. IsTrusted marshals a file-info struct and
 * a trust-data struct that points at it into unmanaged memory. It then runs a verify call, and
 * follows it with a close call on the same buffer to release the state the verify call left. Both
 * buffers are freed at the end.
 */
using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Infrastructure;

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// These values fill WINTRUST_DATA: no UI, no revocation checking, a file subject for the
    /// union, and the verify/close pair of state actions that bracket each check.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_SAFER_FLAG = 0x00000100;

    private static readonly Guid
        WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// IsTrusted treats a zero return as trusted and every other value as untrusted.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    public static bool IsTrusted(string filePath)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // Both buffers are released in the finally block whether verification succeeds or throws.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());

        try
        {
            // fDeleteOld is false because the freshly allocated buffer holds no earlier structure
            // to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var verifyData = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG,
            };

            Marshal.StructureToPtr(verifyData, dataPtr, false);

            var actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);

            // The verify call stores its state handle in hWVTStateData inside the buffer, so the
            // struct is copied back out, switched to the close action and written back before the
            // second call.
            verifyData = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
            verifyData.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(verifyData, dataPtr, true);
            WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);

            // Only the verify call's result decides; the close call's return value is ignored.
            return result == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(dataPtr);
        }
    }

    // These structs use Marshal.SizeOf to determine their actual size;
    // the cbStruct fields are set from those calculations.
#pragma warning disable S4273
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Set from Marshal.SizeOf when the struct is built, so it matches the marshalled layout.
        /// </summary>
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;

        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Sequential layout means field order must match the native structure that wintrust.dll reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
#pragma warning restore S4273
}
