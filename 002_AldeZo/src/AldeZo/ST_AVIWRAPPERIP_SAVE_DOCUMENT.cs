/*
 * Document save request that mixes string encodings: the PDF path, image file list and language
 * marshal as pointers to UTF-16 strings, while both passwords and the extra JSON parameters
 * marshal as pointers to ANSI strings. Flags such as bSetPDFJpegQuality and nEnablePassword are
 * four-byte ints, not bools.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ST_AVIWRAPPERIP_SAVE_DOCUMENT
	{
		public int nEnable;
		public ENUM_AVIWRAPPERIP_IMG_FORMAT enImgFormat;
		public ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enRegTypeIn;
		public uint unCompress;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string szSavePdfPathIn;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string szImgFileListIn;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string szLangIn;
		public int bSetPDFJpegQuality;
		public int nPDFJpegQuality;
		public int nEnablePassword;
		[MarshalAs(UnmanagedType.LPStr)]
		public string szOwnerPassword;
		[MarshalAs(UnmanagedType.LPStr)]
		public string szUserPassword;
		[MarshalAs(UnmanagedType.LPStr)]
		public string szDocExtraParamJson;
	}
}
