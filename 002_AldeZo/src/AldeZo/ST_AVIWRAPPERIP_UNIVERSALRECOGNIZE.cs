/*
 * Universal recognition request laid out with Unicode strings: three inline 512-character buffers
 * for language and profile names, then embedded blocks for zones, ID and MRZ reading, grid marks,
 * receipts and tables. The last two strings marshal as pointers to UTF-16 strings rather than
 * inline buffers, and pGeneralConfig is a raw pointer the caller must manage.
 */
using System.Runtime.InteropServices;
using System;

namespace AldeZo
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ST_AVIWRAPPERIP_UNIVERSALRECOGNIZE
	{
		public int nEnable;
		public ENUM_AVIWRAPPERIP_RECOGNIZE_TYPE enType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szRecognizeLang;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szZoneProfile;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szGeneralProfile;
		public ST_AVIWRAPPERIP_ZONEPROFILESPECIALSETTING stZoneProfileSpecialSetting;
		public ST_AVIWRAPPERIP_IDREADER stIDReader;
		public ST_AVIWRAPPERIP_MRZReader stMRZReader;
		public ST_AVIWRAPPERIP_GRIDMARKCONFIG stGridMarkConfig;
		public ST_AVIWRAPPERIP_RECEIPTCONFIG stReceiptConfig;
		public ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enRecognizeTool;
		public ST_AVIWRAPPERIP_TABLECONFIG stTableConfig;
		public IntPtr pGeneralConfig;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string szMultiGeneralProfileNames;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pwszParameter;
	}
}
