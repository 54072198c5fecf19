/*
 * Wraps the native M500 device library and keeps the latest scan results in public fields: images,
 * magnetic tracks, barcodes, CCD responses, status and the derived byte arrays in m_Data. Init
 * checks for the USB driver files, initializes the device, registers OnNewScan as the native scan
 * callback and pulls the CCD response data. Native scan-stage notifications pass through the
 * static OnNewScan to the application delegate stored by RegCB. The application then calls Open or
 * the Update* methods, which copy native buffers into the fields. White-calibration checks
 * (WcUpdateDat) and the graph drawn by UpdateFtBm turn those copies into flag words and plots. The
 * application delegate, the per-track magnetic status and the log folder are static, so every
 * instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace M500.api
{
    public partial class CM500api
    {
        /// <summary>
        /// Every DllImport below binds to this library name; the library is resolved when an entry
        /// point is first called, so a missing library shows up as an exception at that call, and
        /// Init catches it.
        /// </summary>
        private const string SZ_M500_DLL = "M500dll.dll";
        /// <summary>
        /// Pixels per CCD line: gCcdAry holds seven such lines (2700 * 7 = 18,900 bytes), and
        /// UpdateWccRgb copies only the first three (8,100 bytes).
        /// </summary>
        public const int CCD_PIXELS = 2700;
        public const int SI_ROWS = 100;
        public const int SI_COLS = 2720;
        /// <summary>
        /// First column that WcRawData and WcCorData read in row 6 of the CCD responses; the
        /// largest offset used, 28, reaches column 2698, still inside the 2700 pixels.
        /// </summary>
        public const int CCD_WC = 2670;
        public const int SI_IDX_MAX = 0;
        public const int SI_IDX_MIN = 1;
        public const int SI_IDX_OUT = 2;
        public const int SI_IDX_AVE = 3;
        public const int SI_IDX_DEV = 4;

        /// <summary>
        /// UpdateJitter fills these two fields from the low and high 16-bit halves of the native
        /// jitter test result.
        /// </summary>
        public int m_Jitter1;
        public int m_Jitter5;
        /// <summary>
        /// Static, so one application callback is shared by all instances; RegCB sets it and
        /// OnNewScan invokes it.
        /// </summary>
        public static AppDel m_AppDel;
        /// <summary>
        /// Init sets this message each time it returns -1 and leaves it untouched on success.
        /// </summary>
        public string m_strError;

        /// <summary>
        /// Signature of the application callback; the int is the scan stage passed through
        /// unchanged from the native library.
        /// </summary>
        public delegate void AppDel(int i);

        #region DllImport
        /// <summary>
        /// Every native entry point uses the cdecl calling convention; the public wrappers further
        /// down treat a zero return as success wherever they check one.
        /// </summary>
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_Test1();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_SetLogPath(string strLogPath);

        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_Init(int i);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_UseAssureID(int iOptions);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_IrEnhance(Boolean bEnable);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_UvEnhance(Boolean bEnable);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_Clear(byte byGrey);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_Close();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_Reset();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_RegNewScanCB(Delegate del);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_AutoFwUpgrade(Boolean bAuto);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_AfeRegs(ref M500_AFE afe, byte bySubCmd);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_Params(ref M500_PARAMS param, byte bySubCmd);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_2ndScan(int iScan);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_LstScan(int iScan, int iStart);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_ScanMode(int iMode);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_ReSend();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int M500_Open(string str, int* piLastScan);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_Save(string str);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int M500_SaveWcc(byte* pData);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int M500_StillImage(byte* pData);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void M500_SiAry(byte* pAry);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe void M500_SiRes(byte* pRes);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_SiDat(ref SI_RES si_res);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_SaveImages(ushort wImages);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_FormatFlash();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_EraseFPGA();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_ProgFlash(string str);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_ProgFpga(string str);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_ProgFpgaEx(string str);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_VerifyFpga(string str);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgNatFr();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgNatBk();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgIrFr();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgIrBk();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgIrbFr();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgIrbBk();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgUvFr();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgUvBk();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgSliFr();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgSliBk();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgMsIr();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgMsBl();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetImgEdge();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetCcdRawResp();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetCcdCorResp();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr M500_GetCcdWccResp();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_MergeImg(IntPtr ip);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_GefXfrErrs();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_ClrXfrErrs();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GetVersion(ref M500_VER pVer);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GetParams(ref M500_PARAMS par);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GetInfo(ref M500_INFO info);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GetMag(ref M500_MAG mag);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GetBC(ref M500_BC bc);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_WrUserData(byte[] ary, int iLen);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_RdUserData(byte[] ary, int iLen);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_WrFactData(byte[] ary, int iLen);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_RdFactData(byte[] ary, int iLen);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_RdFlashData(byte[] ary, int iSector);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_LabJack(int iCh, int iState);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_RdCcUv(byte[] ary);
        /// <summary>
        /// The native side fills the whole 6 x 1000 byte table that m_FT is allocated with.
        /// </summary>
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_UpdateFT(byte[,] ary);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern bool M500_GetFocusImg(byte bySubCmd, byte byArg);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe bool M500_GetFocImgAry(byte* pData);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_MechTest(byte bySubCmd, int iArg1, int iArg2);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_SetLEDs(byte byFirst, byte bySecond, byte byReverse);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_DebugLEDs(byte byLED, byte byOnOff);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_UserBeep(byte byBeep);

        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GuiScan();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern void M500_GuiLedAging(int iVal);
        /// <summary>
        /// The native side fills the status struct; each sensor query below calls it again, so
        /// m_Status always holds the newest reading.
        /// </summary>
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_UpdateStatus(out M500_STATUS m_Status);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_JitterTest();
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_JitterCheck(bool bCheck);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_UsbTest(int iPacket, int iLen);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern int M500_Verbose(int iSS);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_SetIllumOpt(int iOptions);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_SetBcdOpt(bool bEnb);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_SetUvOpt(int iOptions);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_SetMsImgOpt(int iOptions);
        [DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_WccUvGain(byte byGain);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern Boolean M500_UsbIsOnline();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_ScanState();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_SetBcDecMode(int iMode);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_GetBcDecMode();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_GetBcDec1Cnt();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_GetBcDec2Cnt();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_GetBcDecKCnt();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_1200F();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_1200S();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_Log(byte[] aryStr);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern Boolean M500_LogIn(bool bLogin);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_Eject();
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_UserLED(int iLED);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int M500_ReParseBC(IntPtr ipScan0, int iHt, int iWd, int iBPP);
		[DllImport(SZ_M500_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void M500_AdjWccBluRed(bool bAdj);
		#endregion
		#region readonly
		/// <summary>
		/// GetVer stamps these values onto the copy it returns, giving API version 3.0.2.
		/// </summary>
		private const byte API_MAJOR = 3;
		private const byte API_MINOR = 0;
		private const byte API_BUILD = 2;

		#region M500_BC Interpretation
		/// <summary>
		/// Copies the valid 2D barcode bytes into m_Data.aryP417, which is sized to nLen; ClearData
		/// and UpdateBcData call this after M500_GetBC has refreshed m_BC.
		/// </summary>
		private void UpdateBC()
		{
			// 2D
			// GetOneBC获取到的m_BC.d2.BcAry数组中前m_BC.d2.nLen个字节为有效数据
			m_Data.aryP417 = new byte[m_BC.d2.nLen];
			// 将BcAry中前m_Data.aryP417个值(即所有有效数据)赋值到m_Data.aryP417
			unsafe
			{
				fixed (byte* pB = &m_BC.d2.BcAry[0])
				{
					// Copies at most 999 bytes; if nLen is larger, the rest of aryP417 stays zero.
					for (int ii = 0; (ii < m_BC.d2.nLen) && (ii < 999); ++ii)
					{
						m_Data.aryP417[ii] = *(pB + ii);
					}
				}
			}
		}

		/// <summary>
		/// Builds a hex dump with 32 bytes per row: a four-digit hex offset, "XX " for each byte,
		/// then an ASCII column. For example, 40 bytes give one full row, then a row starting "0020
		/// " with 8 bytes.
		/// </summary>
		unsafe string HexDebugStr(byte* pByte, int iLen)
		{
			StringBuilder sb = new StringBuilder();
			StringBuilder sbAscii = new StringBuilder();
			int ii;
			for (ii = 0; ii < iLen; ++ii)
			{
				if ((ii % 32) == 0)
				{
					sb.Append(String.Format("{0:X4} ", ii));
				}
				byte bt = *(pByte + ii);
				sb.Append(String.Format("{0:X2} ", bt));
				// Line feeds show as a comma and other bytes outside 32..126 show as a dot, so the
				// ASCII column stays on one line.
				if (bt == 10)
				{
					sbAscii.Append(',');
				}
				else if ((bt < 32) || (bt >= 127))
				{
					sbAscii.Append('.');
				}
				else
				{
					sbAscii.Append((char)bt);
				}
				if ((ii % 32) == 31)
				{
					sb.Append(" ");
					sb.Append(sbAscii);
					sb.Append("\r\n");
					sbAscii.Length = 0;
				}
			}
			// After the loop ii equals iLen; a partial last row is padded with three spaces per
			// missing byte so its ASCII column lines up. With 40 bytes, 40 % 32 = 8, so (32 - 8) *
			// 3 + 1 = 73 spaces come before the 8 characters.
			if ((ii % 32) != 31)
			{
				int iSpc = (32 - (ii % 32)) * 3;
				sb.Append(' ', iSpc + 1);
				sb.Append(sbAscii);
			}
			return sb.ToString();
		}

		unsafe string BC_1dHexDebugStr()
		{
			// A 1D length outside 1..96 yields an empty string instead of a dump.
			if ((m_BC.d1.nLen <= 0) || (m_BC.d1.nLen > 96))
			{
				return "";
			}
			else
			{
				unsafe
				{
					fixed (byte* pByte = &m_BC.d1.BcAry[0])
					{
						return HexDebugStr(pByte, m_BC.d1.nLen);
					}
				}
            }
		}

		unsafe string BC_2dHexDebugStr()
		{
			// Same guard for 2D data, with an upper limit of 3040 bytes.
			if ((m_BC.d2.nLen <= 0) || (m_BC.d2.nLen > 3040))
			{
				return "";
			}
			else
            {
				unsafe
				{
					fixed (byte* pByte = &m_BC.d2.BcAry[0])
					{
						return HexDebugStr(pByte, m_BC.d2.nLen);
					}
				}
			}
		}


		/// <summary>
		/// Decodes the first nLen bytes of the 1D barcode buffer as ASCII; unlike the hex dump,
		/// there is no range check on nLen here.
		/// </summary>
		unsafe string BC_1dByteArrayToString()
        {
			unsafe
			{
				fixed (byte* pByte = &m_BC.d1.BcAry[0])
				{
					sbyte* pSbyte = (sbyte*)pByte;
					return new string(pSbyte, 0, m_BC.d1.nLen, System.Text.Encoding.ASCII);
				}
			}
		}

		/// <summary>
		/// 2D counterpart of the method above; it also decodes nLen bytes as ASCII without a range
		/// check.
		/// </summary>
		unsafe string BC_2dByteArrayToString()
		{
			unsafe
			{
				fixed (byte* pByte = &m_BC.d2.BcAry[0])
				{
					sbyte* pSbyte = (sbyte*)pByte;
					return new string(pSbyte, 0, m_BC.d2.nLen, System.Text.Encoding.ASCII);
				}
			}
		}

		/// <summary>
		/// Maps a symbology code to a four-character label (0x0c gives "PDF "); 0 gives an empty
		/// string and any unlisted code gives "??? ".
		/// </summary>
		string BC_SymbolString(short nSymbol)
		{
			switch (nSymbol)
			{
				case 0x00: return "";
				case 0x02: return "UPC ";
				case 0x04: return "C128";
				case 0x05: return "C39 ";
				case 0x0c: return "PDF ";
			}
			return "??? ";
		}
		#endregion

		/// <summary>
		/// Any track number other than 1 or 2, such as 0 or 7, falls through to track 3.
		/// </summary>
		MAG_TRACK GetMagTrack(int iTrack)
		{
			if (iTrack == 1)
			{
				return m_Mag.T1;
			}
			else if (iTrack == 2)
			{
				return m_Mag.T2;
			}
			return m_Mag.T3;
		}

		/// <summary>
		/// Returns 0 when tracks 1 and 2 both hold fewer than 10 ASCII characters, 1 when both read
		/// without error and track 3 is error-free or empty, and -1 otherwise. For example, T1 20
		/// chars with no error, T2 12 chars with no error and T3 empty give 1.
		/// </summary>
		public int GetMagStripeDetected()
		{
			if ((m_Mag.T1.byAscLen < 10) && (m_Mag.T2.byAscLen < 10))
			{
				return 0; // not found
			}
			// Track 3 may be empty, so an empty track 3 counts as success even if its error byte
			// is set.
			if ((m_Mag.T1.byErr == 0) &&			// no Error
				(m_Mag.T2.byErr == 0) &&
				((m_Mag.T3.byErr == 0)          // && in case only track 1 & 2 read
				||(m_Mag.T3.byAscLen == 0)))
			{
				return 1; // stripe detected
			}
			return -1; // invalid
		}

		/// <summary>
		/// A null name builds a default name in a fixed folder from the last four decimal digits of
		/// the serial number reported by M500_GetVersion.
		/// </summary>
		public void SiSave(string strFilename)
		{
			if (strFilename == null)
			{
				M500_GetVersion(ref m_Version);
				ulong ulTmp = m_Version.EsSerNum;
				// For example, serial 5001234567 gives 5001234567 % 10000 = 4567, so the file is
				// named SI_ARY-4567.dat; serial 12 gives SI_ARY-0012.dat.
				strFilename = "C:\\M500\\SI\\SI_ARY-" + ((ulTmp % 10000)).ToString("0000") + ".dat";
			}
			m_SI.Save(strFilename);
		}
        #endregion

        public WC_DAT m_WC = new WC_DAT();
		public M500_CCD m_CCD = new M500_CCD();

		public M500_INFO m_Info = new M500_INFO();
		public M500_PARAMS m_M500Par;
		/// <summary>
		/// Six rows of 1000 bytes filled by M500_UpdateFT; row 0 and row 1 are plotted by
		/// UpdateFtBm, and UpdateFtStats overwrites row 0 columns 0-2 with averages.
		/// </summary>
		public byte[,] m_FT = new byte[6, 1000];

		public M500_AFE smAfeRegs = new M500_AFE();

		/// <summary>
		/// The delegate handed to native code in Init; as an instance field it stays reachable
		/// while this object lives, so the native callback does not point at a collected delegate.
		/// </summary>
		DelM500 DelNewScan = new DelM500(OnNewScan);

		/// <summary>
		/// Shared scratch buffer for copying CCD responses out of native memory before they are
		/// spread into m_CCD.
		/// </summary>
		byte[] gCcdAry = new byte[CCD_PIXELS * 7];

		public M500_IMG m_Images = new M500_IMG();
		public M500_DATA m_Data = new M500_DATA();
		public M500_MAG m_Mag = new M500_MAG();
		public M500_BC m_BC = new M500_BC();
		public M500_VER m_Version = new M500_VER();

		public M500_STATUS m_Status = new M500_STATUS();

		public M500_SI m_SI = new M500_SI();
		/// <summary>
		/// Per-track status (1 read OK, 0 empty, -1 error) written by UpdateMsr and read by MagSta;
		/// it is static, so every instance sees the same values.
		/// </summary>
		static int[] smMagSta = new int[3];

		/// <summary>
		/// Static, so the folder set through SetLogDir on one instance is returned by GetLogDir on
		/// any instance.
		/// </summary>
		static string m_strLogDir = null;
		public CM500api()
		{
		}
        public void AutoFwUpgrade(Boolean bAuto) { M500_AutoFwUpgrade(bAuto); }
		/// <summary>
		/// Returns 0 on success and -1 with m_strError set on failure. It first checks the system
		/// folder for the USB driver files and only then touches the native library.
		/// </summary>
		public int Init(int iArg)
		{
            // 获取C:\Windows\System32
			string sz = Environment.SystemDirectory;
			// 检查系统中有没有Jungo USB 64bit的两个USB驱动文件
			bool b1040 = File.Exists(sz + "\\wdapi1040.dll"); // Jungo USB 64bit
			// Without a system folder (Mono outside Windows) there is no Jungo driver to look for.
			bool b1140 = sz.Length == 0 || File.Exists(sz + "\\wdapi1140.dll");

			// Neither driver file is present.
			if (!b1140 && !b1040)
			{
				m_strError = "wdapi1140.dll does not exist -- Install Jungo USB 64bit drivers";
				return -1;
			}
			// Only the older driver file is present, so the message asks for an upgrade rather
			// than an install.
			if (!b1140 && b1040)
			{
				m_strError = "wdapi1140.dll does not exist -- Upgrade Jungo USB 64bit drivers to ver 11.40";
				return -1;
			}
			
			// The RGB front and back bitmaps refer to the native right and left bitmaps, so later
			// updates to the native images appear through m_RgbFrBmp and m_RgbBkBmp as well.
			m_Images.m_RgbFrBmp = m_Images.m_NatRtBmp;
			m_Images.m_RgbBkBmp = m_Images.m_NatLtBmp;
			try
			{
				// The callback is registered after M500_Init, and the CCD response is read last.
				// Any exception in these steps, including a native library that cannot be loaded,
				// is reported as -1.
				M500_Init(iArg);
				M500_RegNewScanCB(DelNewScan);
				UpdateWcc();
			}
			catch (Exception)
			{
				m_strError = "Check Jungo USB insatallation";
				return -1;
			}
			return 0;
        }

        /// <summary>
        /// Sends iMB * 20 test packets of 50,000 bytes each (1,000,000 bytes per unit of iMB) and
        /// stops at the first nonzero status. It returns true only if every packet returned 0, so
        /// iMB of 0 or less returns false because iStatus stays -1.
        /// </summary>
        public bool UsbLoopback(int iMB)
        {
            int ii = 0;
            int iStatus = -1;
            for (; ii < (iMB * 20); ++ii)
            {
                iStatus = UsbTest(ii, 50000);
                if (iStatus != 0)
                {
                    break;
                }
                System.Threading.Thread.Sleep(0);
            }
            // A zero packet and zero length end the test; this call runs even after a failure.
            UsbTest(0, 0);      // close
            return (iStatus == 0);
        }

        public delegate void DelM500(int i);
		/// <summary>
		/// Native code calls this static method with the scan stage. Exceptions from the
		/// application delegate are swallowed, so they never unwind into the native caller.
		/// </summary>
		public static void OnNewScan(int iStage)
		{
			if (m_AppDel != null)
			{
				try
				{
					m_AppDel(iStage);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Refreshes everything after Open succeeds: magnetic data, barcode, RGB, IR, UV and the
		/// remaining image set. UpdateUv and Update12S each do a full CCD copy, which replaces the
		/// partial RGB copy made in UpdateRgb.
		/// </summary>
		private void UpdateImages()
		{
			UpdateMag();
			UpdateBcData();
			UpdateRgb();
			UpdateIr();
			UpdateUv();
			Update12S();
		}

		/// <summary>
		/// Classifies each track as 1 (text with no error), 0 (no text) or -1 (text with an error)
		/// into smMagSta. It then copies each track's ASCII bytes into m_Data.aryT1..T3, which are
		/// sized to byAscLen and filled with at most 99 bytes.
		/// </summary>
		unsafe private void UpdateMsr()
		{
			if ((m_Mag.T1.byAscLen > 0) && (m_Mag.T1.byErr == 0))
			{
				smMagSta[0] = 1;
			}
			else if (m_Mag.T1.byAscLen == 0)
			{
				smMagSta[0] = 0;
			}
			else
			{
				smMagSta[0] = -1;
			}

			if ((m_Mag.T2.byAscLen > 0) && (m_Mag.T2.byErr == 0))
			{
				smMagSta[1] = 1;
			}
			else if (m_Mag.T2.byAscLen == 0)
			{
				smMagSta[1] = 0;
			}
			else
			{
				smMagSta[1] = -1;
			}

			if ((m_Mag.T3.byAscLen > 0) && (m_Mag.T3.byErr == 0))
			{
				smMagSta[2] = 1;
			}
			else if (m_Mag.T3.byAscLen == 0)
			{
				smMagSta[2] = 0;
			}
			else
			{
				smMagSta[2] = -1;
			}
            
            m_Data.aryT1 = new byte[m_Mag.T1.byAscLen];
            fixed (byte* pB = &m_Mag.T1.dat[0])
            {
                for (int ii = 0; (ii < m_Mag.T1.byAscLen) && (ii < 99); ++ii)
                {
                    m_Data.aryT1[ii] = *(pB + ii);
                }
            }

            m_Data.aryT2 = new byte[m_Mag.T2.byAscLen];
            fixed (byte* pB = &m_Mag.T2.dat[0])
            {
                for (int ii = 0; (ii < m_Mag.T2.byAscLen) && (ii < 99); ++ii)
                {
                    m_Data.aryT2[ii] = *(pB + ii);
                }
            }

            m_Data.aryT3 = new byte[m_Mag.T3.byAscLen];
            fixed (byte* pB = &m_Mag.T3.dat[0])
            {
                for (int ii = 0; (ii < m_Mag.T3.byAscLen) && (ii < 99); ++ii)
                {
                    m_Data.aryT3[ii] = *(pB + ii);
                }
            }
        }

		/// <summary>
		/// These track accessors read m_Mag as it was at the last UpdateMag or ClearData and do not
		/// query the device.
		/// </summary>
		public int MagStripeAscLen(int iTrack)
		{
			return GetMagTrack(iTrack).byAscLen;
		}

		public string MagStripeStr(int iTrack) // = 1|2|3) as string target
		{
			return GetMagStripeStr(iTrack);
		}

		public int MagStripeRawLen(int iTrack)
		{
			return GetMagTrack(iTrack).nRawLen;
		}

		public Boolean MagStripeError(int iTrack)
		{
			return (GetMagTrack(iTrack).byErr != 0);
		}

		public int MagStripeDetected()
		{
			return GetMagStripeDetected();
		}

		/// <summary>
		/// Check if the swipe strip is valid
		/// </summary>
		/// <param name="iTrack">Magnetic stripe track, 1 for first stripe, 2 for second stripe, 3 for third stripe</param>
		/// <return>A int value to tell status of magnetic stripe:0 for no magnetic detected;1 for valid magnetic stripe;-1 for invalid magnetic stripe or dynamic detecting magnetic stripe;-2 for other errors</return>
		/// <remarks>
		/// </remarks>
		public int MagSta(int iTrack)
		{
			// Track numbers outside 1..3 return -2; valid tracks return the status stored by the
			// last UpdateMsr.
			if ((iTrack < 1) || (iTrack > 3))
			{
				return -2;
			}
			return smMagSta[iTrack - 1];
		}

		public string BcDecoderStr()
		{
			return BC_DecoderStr();
		}

		public string Bc1dHexDebugStr()
		{
			return BC_1dHexDebugStr();
		}

		public string Bc2dHexDebugStr()
		{
			return BC_2dHexDebugStr();
		}

		public string Bc1dSymbol()
		{
			return BC_SymbolString(m_BC.d1.nSymbol);
		}

		public string Bc2dSymbol()
		{
			return BC_SymbolString(m_BC.d2.nSymbol);
		}

		public string Bc1dString()
		{
			return BC_1dByteArrayToString();
		}

		public string Bc2dString()
		{
			return BC_2dByteArrayToString();
		}

		public int GetAfeRegs()
		{
			// Subcommand 0 reads the AFE registers into smAfeRegs and returns the native status
			// unchanged.
			return M500_AfeRegs(ref smAfeRegs, 0);
		}

		/// <summary>
		/// afe is assigned on both paths, so callers get whatever the native call left in smAfeRegs
		/// even when -1 signals failure.
		/// </summary>
		public int GetAfeRegs(out M500_AFE afe)
		{
			if (M500_AfeRegs(ref smAfeRegs, 0) != 0)
			{
				afe = smAfeRegs;
				return -1;
			}
			afe = smAfeRegs;
			return 0;
		}

		/// <summary>
		/// Subcommand 2 writes the registers; any nonzero native status becomes -1.
		/// </summary>
		public int SetAfeRegs(M500_AFE afe)
		{
			if (M500_AfeRegs(ref afe, 2) != 0)
			{
				return -1;
			}
			return 0;
		}

		public int GetM500params()
		{
			M500_Params(ref m_M500Par, 0);
			return 0;
		}

		/// <summary>
		/// Subcommand 0 reads the parameters into m_M500Par; param is filled on both paths, and
		/// false means the read returned nonzero.
		/// </summary>
		public Boolean GetM500params(out M500_PARAMS param)
		{
			if (M500_Params(ref m_M500Par, 0) != 0)
			{
				param = m_M500Par;
				return false;
			}

			param = m_M500Par;
			return true;
		}

		public Boolean SetM500params(M500_PARAMS param)
		{
			if (M500_Params(ref param, 1) != 0)
			{
				return false;
			}
			return true;
		}

		public int GetFactoryU32()
		{
			if (M500_Params(ref m_M500Par, 0) != 0)
			{
				return -1;
			}
			return (int)m_M500Par.Factory;
		}

		/// <summary>
		/// Read-modify-write: the current parameters are read first, so only Factory changes when
		/// subcommand 1 writes them back. A failed read returns false before anything is written.
		/// </summary>
		public Boolean SetFactoryU32(int dwValue)
		{
			if (M500_Params(ref m_M500Par, 0) != 0)
			{
				return false;
			}
			m_M500Par.Factory = dwValue;
			if (M500_Params(ref m_M500Par, 1) != 0)
			{
				return false;
			}
			return true;
		}

		public void FormatFlash() { M500_FormatFlash(); }
		public int ProgFlash(string strFilename) { return M500_ProgFlash(strFilename); }

		public void EraseFPGA() { M500_EraseFPGA(); }
		public int ProgFpga(string strFilename) { return M500_ProgFpga(strFilename); }
		public int ProgFpgaEx(string strFilename) { return M500_ProgFpgaEx(strFilename); }
		public int VerifyFpga(string strFilename) { return M500_VerifyFpga(strFilename); }

		public Boolean GetFocusImage(byte byArg) { return M500_GetFocusImg(0, byArg); }
		/// <summary>
		/// Bilinearly stretches the native right and left bitmaps to the full size of the 600
		/// bitmaps; it has to run after the native images are refreshed, which is why the update
		/// methods call it last.
		/// </summary>
		public void Rgb550To600()
		{
			using (Graphics gfx = Graphics.FromImage(m_Images.m_600RtBmp))
			{
				gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
				gfx.DrawImage(m_Images.m_NatRtBmp, 0, 0, m_Images.m_600RtBmp.Width, m_Images.m_600RtBmp.Height);
				gfx.Dispose();
			}
			using (Graphics gfx = Graphics.FromImage(m_Images.m_600LtBmp))
			{
				gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
				gfx.DrawImage(m_Images.m_NatLtBmp, 0, 0, m_Images.m_600LtBmp.Width, m_Images.m_600LtBmp.Height);
				gfx.Dispose();
			}
		}

		/// <summary>
		/// Reloads the main image sets from native memory after M500_Clear, rescaling RGB in
		/// between, so the bitmaps show the cleared state.
		/// </summary>
		private void ClearBitmaps()
		{
			m_Images.UpdateNatFr(M500_GetImgNatFr());
			m_Images.UpdateNatBk(M500_GetImgNatBk());
			Rgb550To600();
			m_Images.UpdateIrFr(M500_GetImgIrFr());
			m_Images.UpdateIrBk(M500_GetImgIrBk());
			m_Images.UpdateUvFr(M500_GetImgUvFr());
			m_Images.UpdateUvBk(M500_GetImgUvBk());
			m_Images.UpdateMsBl(M500_GetImgMsBl());
		}

		public int MechTest(byte bySubCmd) { return MechTest(bySubCmd, 0, 0); }
		public int MechTest(byte bySubCmd, int iArg1) { return MechTest(bySubCmd, iArg1, 0); }
		public int MechTest(byte bySubCmd, int iArg1, int iArg2)
		{
			return M500_MechTest(bySubCmd, iArg1, iArg2);
		}

		public int UsbTest(int iPacket, int iLen)
		{
			return M500_UsbTest(iPacket, iLen);
		}

		/// <summary>
		/// Copies all seven CCD lines for each of the raw, corrected and WCC responses through
		/// gCcdAry. The count copied into each m_CCD array is that array's Length, so the arrays
		/// must not be larger than gCcdAry.
		/// </summary>
		public void UpdateWcc()
		{
			Marshal.Copy(M500_GetCcdRawResp(), gCcdAry, 0, gCcdAry.Length);
			Buffer.BlockCopy(gCcdAry, 0, m_CCD.RawResp, 0, m_CCD.RawResp.Length);

			Marshal.Copy(M500_GetCcdCorResp(), gCcdAry, 0, gCcdAry.Length);
			Buffer.BlockCopy(gCcdAry, 0, m_CCD.CorResp, 0, m_CCD.CorResp.Length);

			Marshal.Copy(M500_GetCcdWccResp(), gCcdAry, 0, gCcdAry.Length);
			Buffer.BlockCopy(gCcdAry, 0, m_CCD.WccData, 0, m_CCD.WccData.Length);
		}

		/// <summary>
		/// Same as UpdateWcc but only the first CCD_PIXELS * 3 bytes; the later lines, including
		/// row 6 read by WcRawData, keep the values from the last full copy.
		/// </summary>
		public void UpdateWccRgb()
		{
			Marshal.Copy(M500_GetCcdRawResp(), gCcdAry, 0, CCD_PIXELS * 3);
			Buffer.BlockCopy(gCcdAry, 0, m_CCD.RawResp, 0, CCD_PIXELS * 3);

			Marshal.Copy(M500_GetCcdCorResp(), gCcdAry, 0, CCD_PIXELS * 3);
			Buffer.BlockCopy(gCcdAry, 0, m_CCD.CorResp, 0, CCD_PIXELS * 3);
			
			Marshal.Copy(M500_GetCcdWccResp(), gCcdAry, 0, CCD_PIXELS * 3);
			Buffer.BlockCopy(gCcdAry, 0, m_CCD.WccData, 0, CCD_PIXELS * 3);
		}

        public void ReSend()
        {
            M500_ReSend();
        }

        /// <summary>
        /// The last-scan number is stored even when opening fails; images and data are refreshed
        /// only on status 0.
        /// </summary>
        public unsafe int Open(string strFilename)
		{
			int iLastScan = 0;
			int iStatus = M500_Open(strFilename, &iLastScan);
			m_Images.m_iLastScan = iLastScan;
			if (iStatus == 0)
			{
				UpdateImages();
			}
			return iStatus;
		}

		public int SaveAs(string strFilename)
		{
			return M500_Save(strFilename);
		}

		public int SaveImage(UInt16 wImages)
		{
			return M500_SaveImages(wImages);
		}

		public void GuiScan() { M500_GuiScan(); }
		public void GuiLedAging(int iVal) { M500_GuiLedAging(iVal); }


		public void TestUsbVerbose(int iVer)
		{
			M500_Verbose(iVer);
		}

        public void SetLEDs(byte byFirst, byte bySecond, byte byReverse)
        {
            M500_SetLEDs(byFirst, bySecond, byReverse);
        }

        public void DebugLEDs(int iLED, int iOnOff)
        {
            M500_DebugLEDs((byte)iLED, (byte)iOnOff);
        }

        public int GefXfrErrs()
		{
			return M500_GefXfrErrs();
		}

		public void ClrXfrErrs()
		{
			M500_ClrXfrErrs();
		}

		/// <summary>
		/// Refreshes RGB, then lets the native side merge its image into the locked 24-bit pixel
		/// buffer of the 600 right bitmap; the bits are unlocked right after the call.
		/// </summary>
		public void UpdateTestImg()
		{
			UpdateRgb();
			Rectangle rect600 = new Rectangle(0, 0, m_Images.m_600RtBmp.Width, m_Images.m_600RtBmp.Height);
			BitmapData bmd600 = m_Images.m_600RtBmp.LockBits(rect600, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			M500_MergeImg(bmd600.Scan0);
			m_Images.m_600RtBmp.UnlockBits(bmd600);
		}

		/// <summary>
		/// Reads raw row 6 at column CCD_WC + offset; for example, offset 25 reads column 2695.
		/// </summary>
		int WcRawData(int iOffest)
		{
			return m_CCD.RawResp[6, CCD_WC + iOffest];
		}

		int WcCorData(int iOffest)
		{
			return m_CCD.CorResp[6, CCD_WC + iOffest];
		}

		/// <summary>
		/// Decodes calibration values from the tail of CCD row 6 into m_WC, then sets the RawOK and
		/// CorOK flag words. Call UpdateWcc (or an update that runs it) and UpdateStatus beforehand
		/// so the data and m_Status are current.
		/// </summary>
		public WC_DAT WcUpdateDat()
		{
			m_WC.CardType = WcRawData(25);
			m_WC.CardSubT = WcRawData(26);
			m_WC.CardFunc = WcRawData(27);
			m_WC.BcLwrRt = WcRawData(28);

			m_WC.RawPeakBl[0] = WcRawData(0);
			m_WC.RawPeakGr[0] = WcRawData(2);
			m_WC.RawPeakRd[0] = WcRawData(4);
			m_WC.RawPeakIR[0] = WcRawData(6);
			m_WC.RawPeakUV[0] = WcRawData(8);

			m_WC.RawPeakBl[1] = WcRawData(1);
			m_WC.RawPeakGr[1] = WcRawData(3);
			m_WC.RawPeakRd[1] = WcRawData(5);
			m_WC.RawPeakIR[1] = WcRawData(7);
			m_WC.RawPeakUV[1] = WcRawData(9);

			m_WC.RawRgbLo = WcRawData(20);
			m_WC.RawIrLo = WcRawData(21);
			m_WC.RawUvLo = WcRawData(22);
			m_WC.DustBlu = WcRawData(23);
			m_WC.DustRed = WcRawData(24);

			m_WC.CorAveRgb[0] = WcCorData(0);
			m_WC.CorAveRgb[1] = WcCorData(1);
			m_WC.CorAveRgb[2] = WcCorData(2);
			m_WC.CorAveIR = WcCorData(3);
			m_WC.CorAveUV = WcCorData(4);
			m_WC.CorDevRgb[0] = WcCorData(10);
			m_WC.CorDevRgb[1] = WcCorData(11);
			m_WC.CorDevRgb[2] = WcCorData(12);
			m_WC.CorDevIR = WcCorData(13);
			m_WC.CorDevUV = WcCorData(14);
			m_WC.CorLowBlu = WcCorData(23);
			m_WC.CorLowRed = WcCorData(24);
			WcRawCheck();
			WcCorFlatCheck();
			return m_WC;
		}

		/// <summary>
		/// Builds RawOK as a bit mask where 0 means all checks passed. Bits: 1 red, 2 IR, 4 UV, 8
		/// blue or colour spread, 0x10-0x40 low levels, 0x80 dust, 0x200 RGB start/end from
		/// m_Status.
		/// </summary>
		private void WcRawCheck()
		{
			int iMaxLoPkDif;
			int iLoPkDifFr;
			int iLoPkDifBk;

			m_WC.RawOK = 0;

			// Per side, sums how far blue and green peaks are from red; for example, blue 200,
			// green 210, red 180 give 20 + 30 = 50. The larger of the two sides is compared with
			// 72.
			iLoPkDifFr = Math.Abs(m_WC.RawPeakBl[0] - m_WC.RawPeakRd[0]);
			iLoPkDifFr += Math.Abs(m_WC.RawPeakGr[0] - m_WC.RawPeakRd[0]);
			iLoPkDifBk = Math.Abs(m_WC.RawPeakBl[1] - m_WC.RawPeakRd[1]);
			iLoPkDifBk += Math.Abs(m_WC.RawPeakGr[1] - m_WC.RawPeakRd[1]);
			iMaxLoPkDif = Math.Max(iLoPkDifFr, iLoPkDifBk);

			// Lower peak limits are 144 for red and IR, 128 for UV and 140 for blue; both front
			// (index 0) and back (index 1) must pass.
			if (m_WC.RawPeakRd[0] < 144 || m_WC.RawPeakRd[1] < 144)	// check low peak
			{
				m_WC.RawOK |= 1;
			}

			if (m_WC.RawPeakIR[0] < 144 || m_WC.RawPeakIR[1] < 144)
			{
				m_WC.RawOK |= 2;
			}

			if (m_WC.RawPeakUV[0] < 128 || m_WC.RawPeakUV[1] < 128)
			{
				m_WC.RawOK |= 4;
			}

			if (m_WC.RawPeakBl[0] < 140 || m_WC.RawPeakBl[1] < 140)
			{
				m_WC.RawOK |= 8;
			}

			if (iMaxLoPkDif > 72)								// check low peaks
			{
				m_WC.RawOK |= 8;
			}

			// Upper peak limit is 251 for all four channels; a channel that fails low and high
			// sets the same bit once.
			if (m_WC.RawPeakRd[0] > 251 || m_WC.RawPeakRd[1] > 251)	// check high peak
			{
				m_WC.RawOK |= 1;
			}

			if (m_WC.RawPeakIR[0] > 251 || m_WC.RawPeakIR[1] > 251)
			{
				m_WC.RawOK |= 2;
			}
			if (m_WC.RawPeakUV[0] > 251 || m_WC.RawPeakUV[1] > 251)
			{
				m_WC.RawOK |= 4;
			}
			if (m_WC.RawPeakBl[0] > 251 || m_WC.RawPeakBl[1] > 251)
			{
				m_WC.RawOK |= 8;
			}

			if (m_WC.RawRgbLo < 88)
			{
				m_WC.RawOK |= 0x0010;
			}

			if (m_WC.RawIrLo < 84)
			{
				m_WC.RawOK |= 0x0020;
			}

			if (m_WC.RawUvLo < 80)
			{
				m_WC.RawOK |= 0x0040;
			}

			if (m_WC.DustRed > 20 || m_WC.DustBlu > 20)
			{
				m_WC.RawOK |= 0x0080;
			}

			// Reads m_Status as last fetched, not the CCD data, so the result depends on a status
			// update before WcUpdateDat.
			if (m_Status.wRgbBeg > 30 || m_Status.wRgbEnd > 40)
			{
				m_WC.RawOK |= 0x0200;
			}
		}

		/// <summary>
		/// Builds CorOK where 0 means pass. Averages must lie in range (RGB 196-248 for the first
		/// channel, 196-244 for the others; IR 196-248; UV 192-250), and deviations must not exceed
		/// 24 for RGB, 32 for IR and 48 for UV.
		/// </summary>
		private void WcCorFlatCheck()
		{
			m_WC.CorOK = 0;
			if (m_WC.CorAveRgb[0] < (196) || m_WC.CorAveRgb[0] > (248) ||
				m_WC.CorAveRgb[1] < (196) || m_WC.CorAveRgb[1] > (244) ||
				m_WC.CorAveRgb[2] < (196) || m_WC.CorAveRgb[2] > (244))
			{
				m_WC.CorOK |= 0x0001;
			}

			if (m_WC.CorAveIR < (196) || m_WC.CorAveIR > (248))
			{
				m_WC.CorOK |= 0x0002;
			}

			if (m_WC.CorAveUV < (192) || m_WC.CorAveUV > (250))
			{
				m_WC.CorOK |= 0x0004;
			}

			if ((m_WC.CorDevRgb[0] > 24 || m_WC.CorDevRgb[1] > 24 || m_WC.CorDevRgb[2] > 24))
			{
				m_WC.CorOK |= 0x0010;
			}

			if (m_WC.CorDevIR > 32)
			{
				m_WC.CorOK |= 0x0020;
			}

			if (m_WC.CorDevUV > 48)
			{
				m_WC.CorOK |= 0x0040;
			}
		}

		/// <summary>
		/// Splits the jitter result: for example, 0x00030002 gives m_Jitter1 = 2 and m_Jitter5 = 3.
		/// The right shift is arithmetic, so a negative result gives a negative m_Jitter5. The RGB
		/// images are then refreshed and rescaled.
		/// </summary>
		public void UpdateJitter()
		{
			int iJitter = M500_JitterTest();
			m_Jitter1 = iJitter & 0x0ffff;
			m_Jitter5 = iJitter >> 16;
			m_Images.UpdateNatFr(M500_GetImgNatFr());
			m_Images.UpdateNatBk(M500_GetImgNatBk());
			Rgb550To600();
		}

		public void JitterCheck(Boolean bCheck)
		{
			M500_JitterCheck(bCheck);
		}

		public void IllumCor(int iCor)
		{
			M500_SetIllumOpt(iCor);
		}

		public void UvAdj(int iAdj)
		{
			M500_SetUvOpt(iAdj);
		}

		public Boolean WrFactoryData(byte[] aryData)
		{
			return M500_WrFactData(aryData, aryData.Length);
		}

		public Boolean RdFactoryData(byte[] aryData)
		{
			return M500_RdFactData(aryData, aryData.Length);
		}

		public void LabJack(int iCh, int iState)
		{
			M500_LabJack(iCh, iState);
		}
        
		/// <summary>
		/// Pins the caller's array and lets the native side write the focus line into it; the array
		/// must be large enough for that line, and an empty array throws on the &amp;byAryLine[0]
		/// access.
		/// </summary>
		public unsafe bool GetFocusImage(byte[] byAryLine)
		{
			bool bOK = false;
			fixed (byte* p0 = &byAryLine[0])
			{
				// returns line from focus field of 10 strips with rows averaged
				// 0-2=190 lines,3-4=60,5-7=120,8-9=60, so 11-198 is best/center
				bOK = M500_GetFocImgAry(p0);
			}
			return bOK;
		}
        
		/// <summary>
		/// Averages row 0 of m_FT over columns 130-139, 225-234 and 320-329 with integer division
		/// (a sum of 1234 gives 123) and stores the three results in columns 0, 1 and 2 of the same
		/// row.
		/// </summary>
		public void UpdateFtStats()
		{
			int ii;
			int[] in130;
			in130 = new int[3];

			ii = 130;
			in130[0] = 0;
			for (; ii < 140; ++ii)
			{
				in130[0] += m_FT[0, ii];
			}
			ii = 225;
			in130[1] = 0;
			for (; ii < 235; ++ii)
			{
				in130[1] += m_FT[0, ii];
			}
			ii = 320;
			in130[2] = 0;
			for (; ii < 330; ++ii)
			{
				in130[2] += m_FT[0, ii];
			}
			m_FT[0, 0] = (byte) (in130[0] / 10);
			m_FT[0, 1] = (byte) (in130[1] / 10);
			m_FT[0, 2] = (byte) (in130[2] / 10);
		}

		/// <summary>
		/// Fetches the table, computes stats, then draws a fixed grid and plots rows 0 (blue) and 1
		/// (green). The bitmap must be at least 1000 pixels wide and 511 tall, since pixels go up
		/// to x = 999 and y = 510.
		/// </summary>
		public void UpdateFtBm(Bitmap bm)
		{
			int ii;
			int rr;
			Color greyline = Color.FromArgb(176, 176, 176);
			M500_UpdateFT(m_FT);
			UpdateFtStats();
			// Left and right border dots on every second row from y = 0 to y = 510.
			for (rr = 0; rr <= 255; rr++)
			{
				bm.SetPixel(0, rr * 2, Color.Black);
				bm.SetPixel(999, rr * 2, Color.Black);
			}
			for (rr = -5; rr <= 5; rr++)
			{
				bm.SetPixel(020, (128)+rr, greyline);
				bm.SetPixel(480, (128)+rr, greyline);
				bm.SetPixel(520, (128)+rr, greyline);
				bm.SetPixel(980, (128)+rr, greyline);
			}
			// tick marks
			for (rr = -112; rr <= 16; rr++)
			{
				// Skips rows whose distance from the centre leaves a remainder of 0-2 modulo 8,
				// which dashes the vertical marks.
				if ((Math.Abs(rr) % 8) < 3) continue;
				bm.SetPixel(185, (128) + rr, Color.Blue);
				bm.SetPixel(290, (128) + rr, Color.Green);
				bm.SetPixel(710, (128) + rr, Color.Green);
				bm.SetPixel(815, (128) + rr, Color.Blue);
			}
			for (rr = -64; rr <= 64; rr++)
			{
				if ((Math.Abs(rr) % 8) < 3) continue;
				bm.SetPixel(395, (128) + rr, Color.LightGray);
				bm.SetPixel(605, (128) + rr, Color.LightGray);
			}

			for (rr = -4; rr <= 4; rr++)
			{
				bm.SetPixel(100, 256 + rr, Color.Gray);
				bm.SetPixel(200, 256 + rr, Color.Gray);
				bm.SetPixel(300, 256 + rr, Color.Gray);
				bm.SetPixel(400, 256 + rr, Color.Gray);
				bm.SetPixel(600, 256 + rr, Color.Gray);
				bm.SetPixel(700, 256 + rr, Color.Gray);
				bm.SetPixel(800, 256 + rr, Color.Gray);
				bm.SetPixel(900, 256 + rr, Color.Gray);
			}
			for (rr = -8; rr <= 8; rr++)
			{
				bm.SetPixel(500, 256 + rr, Color.Gray);
			}

			for (ii = 0; ii < 1000; ++ii)
			{
				bm.SetPixel(ii, (1*2), Color.DarkGray);
				bm.SetPixel(ii, (64*2), greyline);
				bm.SetPixel(ii, (128*2), Color.Gray);
				bm.SetPixel(ii, (192*2), greyline);
				bm.SetPixel(ii, (254*2), Color.Black);
				// A value v plots at y = 510 - 2v, so 0 lands on the bottom row and 255 on the
				// top; the first three columns of row 0 show the averages written by
				// UpdateFtStats.
				bm.SetPixel(ii, 510-(m_FT[0, ii] * 2), Color.Blue);
				bm.SetPixel(ii, 510-(m_FT[1, ii] * 2), Color.Green);
			}

			// FishTailFr is the blue average near column 240 minus that near 340; FishTailBk is
			// the average near 760 minus that near 660.
			int iAveFr = FtAveBlu(240);
			int iAveBk = FtAveBlu(340);
			m_WC.FishTailFr = iAveFr - iAveBk;

			int iAveFrt = FtAveBlu(660);
			int iAveBkt = FtAveBlu(760);
			m_WC.FishTailBk = iAveBkt - iAveFrt;
		}

		/// <summary>
		/// Averages the 20 row-0 values from iScan1000 - 10 to iScan1000 + 9 with integer division,
		/// so iScan1000 must lie between 10 and 989.
		/// </summary>
		public int FtAveBlu(int iScan1000)
		{
			int iTot = 0;
			int iCnt = 0;
			for (int ii = -10; ii < 10; ++ii)
			{
				iTot += m_FT[0, iScan1000 + ii];
				iCnt++;
			}
			return iTot / iCnt;
		}

		public int GetBcDecMode() { return M500_GetBcDecMode(); }
		public int GetBcDec1Cnt() { return M500_GetBcDec1Cnt(); }
		public int GetBcDec2Cnt() { return M500_GetBcDec2Cnt(); }
		public int GetBcDecKCnt() { return M500_GetBcDecKCnt(); }

		public void DllTest()
		{
			M500_Test1();
		}

		/// <summary>
		/// Stores the folder in the shared static field and also passes it to the native library.
		/// </summary>
		public void SetLogDir(string strDir)
		{
			m_strLogDir = strDir;
			M500_SetLogPath(m_strLogDir);
		}

		public string GetLogDir()
		{
			return m_strLogDir;
		}

		public int Init() { return Init(0); }
		public void EnableIrEnhance(Boolean bEnhance) { M500_IrEnhance(bEnhance); }
		public void EnableUvEnhance(Boolean bEnhance) { M500_UvEnhance(bEnhance); }
		/// <summary>
		/// The size check is Debug.Assert, so it runs only in debug builds; the delegate is stored
		/// in the static m_AppDel used by OnNewScan.
		/// </summary>
		public unsafe void RegCB(AppDel app_del)
		{
            // 也就是原来的内存结构体大小为256字节。
            // M500_INFO的大小是不是改变了
			System.Diagnostics.Debug.Assert(sizeof(M500_INFO) == 256);
			m_AppDel = app_del;
		}

		/// <summary>
		/// Zeroes both barcode lengths before the native clear, then reloads images, magnetic and
		/// barcode data so the fields match the cleared device; UpdateBC then produces an aryP417
		/// sized to the new length.
		/// </summary>
		public void ClearData(byte byGrey)
		{
			m_BC.d1.nLen = 0;
			m_BC.d2.nLen = 0;
			M500_Clear(byGrey);
			ClearBitmaps();
			M500_GetMag(ref m_Mag);
			M500_GetBC(ref m_BC);
			UpdateMag();
			UpdateBC();
		}

		public void Reset()
		{
			M500_Reset();
		}

		/// <summary>
		/// Exceptions from closing, such as a native library that was never loaded, are swallowed.
		/// </summary>
		public void Close()
		{
			try
			{
				M500_Close();
			}
			catch (Exception)
			{
			}
		}

		public void UpdatVer()
		{
			M500_GetVersion(ref m_Version);
		}

		/// <summary>
		/// Refreshes version, parameters, info and barcode data, then takes the serial number from
		/// the parameters; the API version is set on the returned copy.
		/// </summary>
		public void GetVer(out M500_VER ver)
		{
			M500_GetVersion(ref m_Version);
			M500_Params(ref m_M500Par, 0);
			M500_GetInfo(ref m_Info);
			M500_GetBC(ref m_BC);
			m_Version.EsSerNum = (ulong) m_M500Par.EsSerNum;
			// Serial numbers up to 9,999,999 get 5,000,000,000 added, so 1234567 becomes
			// 5001234567; larger values are left as they are.
			if (m_Version.EsSerNum <= 9999999)
			{
				m_Version.EsSerNum = m_Version.EsSerNum + (5000L * 1000 * 1000);
			}
			ver = m_Version;
			ver.ApiMajor = API_MAJOR;
			ver.ApiMinor = API_MINOR;
			ver.ApiBuild = API_BUILD;
		}

		/// <summary>
		/// Returns the whole sensor word; the methods below each test one bit of a fresh reading:
		/// 0x01 Sen1ST, 0x02 SenMid, 0x04 SenEnd, 0x08 SenDoor, 0x10 SenEject.
		/// </summary>
		public UInt16 SenSta()
		{
			M500_UpdateStatus(out m_Status);
			return m_Status.wSensors;
		}

		public Boolean Sen1ST()
		{
			M500_UpdateStatus(out m_Status);
			return ((m_Status.wSensors & 0x0001) != 0);
		}

		public Boolean SenMid()
		{
			M500_UpdateStatus(out m_Status);
			return ((m_Status.wSensors & 0x0002) != 0);
		}

		public Boolean SenEnd()
		{
			M500_UpdateStatus(out m_Status);
			return ((m_Status.wSensors & 0x0004) != 0);
		}

		public Boolean SenDoor()
		{
			M500_UpdateStatus(out m_Status);
			return ((m_Status.wSensors & 0x0008) != 0);
		}

		public Boolean SenEject()
		{
			M500_UpdateStatus(out m_Status);
			return ((m_Status.wSensors & 0x0010) != 0);
		}

		/// <summary>
		/// Tests bit 0x1000 of the scan-state word instead of the sensor word.
		/// </summary>
		public Boolean SteJam()
		{
			M500_UpdateStatus(out m_Status);
			return ((m_Status.wScnSte & 0x1000) != 0);
		}

		public Boolean LogIn(Boolean bLogin)
		{
			return M500_LogIn(bLogin);
		}

		public void EjectCard()
		{
			M500_Eject();
		}

		public void UserLED(E_LED eLED)
		{
			M500_UserLED((int) eLED);
		}

		public void UserBeep(E_BEEP eBeep)
		{
			M500_UserBeep((byte) eBeep);
		}

		public void UpdateStatus()
		{
			M500_UpdateStatus(out m_Status);
		}

		/// <summary>
		/// Refreshes the magnetic images, version, parameters and track data, then rebuilds the
		/// per-track status and byte copies through UpdateMsr.
		/// </summary>
		public void UpdateMag()
		{
			m_Images.UpdateMsIr(M500_GetImgMsIr());
			m_Images.UpdateMsBl(M500_GetImgMsBl());
			M500_GetVersion(ref m_Version);
			M500_GetParams(ref m_M500Par);
			M500_GetMag(ref m_Mag);
			UpdateMsr();
		}

		/// <summary>
		/// Fetches info and status, copies the first three CCD lines, loads the native front/back
		/// and edge images, and rescales to the 600 bitmaps last.
		/// </summary>
		public void UpdateRgb()
		{
			M500_GetInfo(ref m_Info);
			M500_UpdateStatus(out m_Status);
			UpdateWccRgb();
			m_Images.UpdateNatFr(M500_GetImgNatFr());
			m_Images.UpdateNatBk(M500_GetImgNatBk());
			m_Images.UpdateEdgTp(M500_GetImgEdge());
			Rgb550To600();
		}

		/// <summary>
		/// M500_GetBC must run before UpdateBC, which copies from the freshly filled m_BC.
		/// </summary>
		public void UpdateBcData()
		{
			M500_GetInfo(ref m_Info);
			M500_GetBC(ref m_BC);
			UpdateBC();
		}

		public void UpdateIr()
		{
			M500_GetInfo(ref m_Info);
			m_Images.UpdateIrFr(M500_GetImgIrFr());
			m_Images.UpdateIrBk(M500_GetImgIrBk());
			m_Images.UpdateIrbFr(M500_GetImgIrbFr());
			m_Images.UpdateIrbBk(M500_GetImgIrbBk());
		}

		/// <summary>
		/// Runs a full CCD copy before loading the UV images.
		/// </summary>
		public void UpdateUv()
		{
			M500_GetInfo(ref m_Info);
			UpdateWcc();
			m_Images.UpdateUvFr(M500_GetImgUvFr());
			m_Images.UpdateUvBk(M500_GetImgUvBk());
		}

		/// <summary>
		/// Also refreshes the edge image, the same as UpdateRgb, so whichever of the two runs later
		/// sets m_Images' edge data.
		/// </summary>
		public void Update12S()
		{
			M500_GetInfo(ref m_Info);
			UpdateWcc();
			m_Images.UpdateSliFr(M500_GetImgSliFr());
			m_Images.UpdateSliBk(M500_GetImgSliBk());
			m_Images.UpdateEdgTp(M500_GetImgEdge());
		}

		public void LastScan(int iScan) { LastScan(iScan, 0); }
		public void SecondScan(int iScan) { M500_2ndScan(iScan); }
		public void LastScan(int iScan, int iStart) { M500_LstScan(iScan, iStart); }
		public void ScanMode(int iMode) { M500_ScanMode(iMode); }
		public int Get1100F() { return M500_1200F(); }
		/// <summary>
		/// Returns -1 if the parameter read fails; otherwise returns User cast to int.
		/// </summary>
		public int GetUserU32()
		{
			if (M500_Params(ref m_M500Par, 0) != 0)
			{
				return -1;
			}
			return (int)m_M500Par.User;
		}
		/// <summary>
		/// Read-modify-write like SetFactoryU32, but it writes back with subcommand 2 rather than
		/// 1.
		/// </summary>
		public Boolean SetUserU32(int dwValue)
		{
			if (M500_Params(ref m_M500Par, 0) != 0)
			{
				return false;
			}
			m_M500Par.User = dwValue;
			if (M500_Params(ref m_M500Par, 2) != 0)
			{
				return false;
			}
			return true;
		}

		public void RdCcUv(byte[] aryData)
		{
			M500_RdCcUv(aryData);
		}

		public Boolean WrUserData(byte[] aryData)
		{
			return M500_WrUserData(aryData, aryData.Length);
		}

		public Boolean RdUserData(byte[] aryData)
		{
			return M500_RdUserData(aryData, aryData.Length);
		}

		public Boolean RdFactData(byte[] aryData)
		{
			return M500_RdFactData(aryData, aryData.Length);
		}

		public Boolean RdFlashData(byte[] aryData, int iOffset)
		{
			return M500_RdFlashData(aryData, iOffset);
		}
	    /// <summary>
	    /// Only 24-bit RGB (3 bytes per pixel) and 8-bit indexed (1 byte per pixel) bitmaps are
	    /// accepted; other formats return -1 without calling native code. The result is the native
	    /// return value, and m_BC is refreshed afterwards so the Bc* accessors show the re-parsed
	    /// data.
	    /// </summary>
	    public int ReParseBC( Bitmap bm)
		{
			int iBC;
			int iBPP;
			if (bm.PixelFormat == PixelFormat.Format24bppRgb)
			{
				iBPP = 3;
			}
			else if (bm.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				iBPP = 1;
			}
			else
			{
				return -1;
			}
			Rectangle rectLock = new Rectangle(0, 0, bm.Width, bm.Height);
			BitmapData bmLock = bm.LockBits(rectLock, ImageLockMode.ReadWrite, bm.PixelFormat);
			iBC = M500_ReParseBC(bmLock.Scan0, bmLock.Height, bmLock.Width, iBPP);
			bm.UnlockBits(bmLock);
			M500_GetBC(ref m_BC);
			return iBC;
		}

		/// <summary>
		/// Any exception from the native option call is swallowed, so callers get no sign of
		/// failure.
		/// </summary>
		public void MsImgOpt(int iIndex)
		{
			try
			{
				M500_SetMsImgOpt(iIndex);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Encodes as ASCII, where characters outside ASCII become '?', and appends a zero byte so
		/// the native side receives a terminated C string.
		/// </summary>
		public void Log(string str)
		{
			byte[] ar = System.Text.Encoding.ASCII.GetBytes(str);
			byte[] aryOut = new byte[ar.Length + 1];
			ar.CopyTo(aryOut, 0);
			aryOut[aryOut.Length-1] = 0;
			M500_Log(aryOut);
		}

		public Boolean UsbIsOnline()
		{
			return M500_UsbIsOnline();
		}

		public int ScanState()
		{
			return M500_ScanState();
		}

        public void AdjWccBluRed(bool bAdj)
        {
            M500_AdjWccBluRed(bAdj);
        }
	}
}
