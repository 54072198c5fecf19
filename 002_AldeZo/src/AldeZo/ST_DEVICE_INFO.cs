/*
 * Device description whose strings use the default ANSI character set, since no StructLayout sets
 * CharSet, so each of the seven inline buffers holds 260 ANSI characters and keeps at most 259.
 * fActive is a bool without MarshalAs and therefore marshals as a four-byte BOOL.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	public struct ST_DEVICE_INFO
	{
		public bool fActive;
		public ST_DEVICE_ID stDeviceId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szModelName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szDevicePath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szIcmProfile;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szFriendlyName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szCalibrationToolPathName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szSerialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szSoltion;
	}
}
