/*
 * Holds source and destination paths, a searchable flag, a recognition tool and a language, with
 * each string marshalled as an inline 512-character UTF-16 buffer, so at most 511 characters
 * survive.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ST_AVIWRAPPERIP_OFD2TEXT
	{
		public int nEnable;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szSrcOFDPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szDstTextPath;
		public int nSearchable;
		public ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enRecognizeTool;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szRecognizeLanguage;
	}
}
