using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace M500.api
{
	/// <summary>
	/// LED and beep codes of the device; CM500api hands them on as numbers.
	/// </summary>
	public enum E_LED { }

	public enum E_BEEP { }

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct M500_VER
	{
		public ulong EsSerNum;
		public byte ApiMajor;
		public byte ApiMinor;
		public byte ApiBuild;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct M500_PARAMS
	{
		public uint EsSerNum;
		public int Factory;
		public int User;
	}

	/// <summary>
	/// The device information block, 256 bytes as the driver fills it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct M500_INFO
	{
		public fixed byte Info[256];
	}

	/// <summary>
	/// The analog front end's registers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct M500_AFE
	{
		public fixed byte Regs[64];
	}

	public struct SI_RES
	{
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct MAG_TRACK
	{
		public byte byAscLen;
		public byte byErr;
		public short nRawLen;
		public fixed byte dat[100];
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct M500_MAG
	{
		public MAG_TRACK T1;
		public MAG_TRACK T2;
		public MAG_TRACK T3;
	}

	// The barcode block as the driver fills it; the same packed layout as the core library's
	// M500_BC_Struct, BC_1D and BC_2D.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct BC_1D
	{
		public short nLen;
		public short nSymbol;
		public short nQuality;
		public short nProgCB;
		public short nDecMS;
		public fixed byte cResv[6];
		public fixed byte BcAry[96];
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct BC_2D
	{
		public short nLen;
		public short nSymbol;
		public short nQuality;
		public short nProgCB;
		public short nDecMS;
		public byte Rows;
		public byte Cols;
		public byte EccLev;
		public byte WrongCW;
		public byte MisedCW;
		public byte Reserved;
		public fixed byte BcAry[3032];
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public unsafe struct M500_BC
	{
		public BC_1D d1;
		public BC_2D d2;
		public int iMajor;
		public int iMinor;
		public int iOrient;
		public int iTry;
		public fixed byte cModel[8];
	}

	/// <summary>
	/// The device status, the same layout as the core library's M500_STATUS.
	/// </summary>
	public struct M500_STATUS
	{
		public ushort wRunState;
		public ushort wScnSte;
		public ushort wResetEn;
		public ushort wSensors;
		public ushort wScnTmo;
		public short n1stSensor;
		public ushort wBegMagScn;
		public ushort wEndMagScn;
		public ushort wBegRgbScn;
		public ushort wEndRgbScn;
		public ushort wBegIrScan;
		public ushort wEndIrScan;
		public ushort wBegUvScan;
		public ushort wEndUvScan;
		public ushort wRgbWd;
		public ushort wRgbHtFr;
		public ushort wRgbHtBk;
		public float fScanWdRgb;
		public float fScanWdIr;
		public float fScanWdUv;
		public uint wMsrLine;
		public uint wRgbLine;
		public uint wIrLine;
		public uint wUvLine;
		public uint dwUpCount;
		public uint dwUndefDH;
		public uint dwScanCount;
		public ushort wRgbBeg;
		public ushort wRgbEnd;
	}

	/// <summary>
	/// White-calibration values read from the CCD responses, and the results of their checks.
	/// </summary>
	public class WC_DAT
	{
		public int CardType, CardSubT, CardFunc, BcLwrRt;
		public int[] RawPeakBl = new int[2], RawPeakGr = new int[2], RawPeakRd = new int[2], RawPeakIR = new int[2], RawPeakUV = new int[2];
		public int RawRgbLo, RawIrLo, RawUvLo, DustBlu, DustRed;
		public int[] CorAveRgb = new int[3], CorDevRgb = new int[3];
		public int CorAveIR, CorAveUV, CorDevIR, CorDevUV, CorLowBlu, CorLowRed;
		public int RawOK, CorOK;
		public int FishTailFr, FishTailBk;
	}

	/// <summary>
	/// Seven CCD response rows of CCD_PIXELS each: raw, corrected and white-calibration.
	/// </summary>
	public class M500_CCD
	{
		public byte[,] RawResp = new byte[7, CM500api.CCD_PIXELS];
		public byte[,] CorResp = new byte[7, CM500api.CCD_PIXELS];
		public byte[,] WccData = new byte[7, CM500api.CCD_PIXELS];
	}

	/// <summary>
	/// The decoded data of the last card: PDF417 bytes and the three magnetic tracks.
	/// </summary>
	public class M500_DATA
	{
		public byte[] aryP417 = new byte[0];
		public byte[] aryT1 = new byte[0];
		public byte[] aryT2 = new byte[0];
		public byte[] aryT3 = new byte[0];
	}

	/// <summary>
	/// The SI array (SI_ROWS x SI_COLS bytes) and its file.
	/// </summary>
	public class M500_SI
	{
		public byte[] Ary = new byte[CM500api.SI_ROWS * CM500api.SI_COLS];

		public void Save(string strFilename)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strFilename)));
			File.WriteAllBytes(strFilename, Ary);
		}
	}

	/// <summary>
	/// The images of the last card, copied from the driver's buffers. Each buffer holds rows
	/// top-down with no padding: colour as 24-bit BGR, the other channels 8-bit grey. Colour is
	/// taken at 1880 x 1180 and scaled to 2048 x 1286 (the 600 bitmaps); IR, IR-b, slice,
	/// stripe and edge images are 2048 x 1286; UV is 1024 x 643.
	/// </summary>
	public class M500_IMG
	{
		public const int NAT_WD = 1880, NAT_HT = 1180, WD_600 = 2048, HT_600 = 1286, UV_WD = 1024, UV_HT = 643;

		public Bitmap m_NatRtBmp = new Bitmap(NAT_WD, NAT_HT, PixelFormat.Format24bppRgb);
		public Bitmap m_NatLtBmp = new Bitmap(NAT_WD, NAT_HT, PixelFormat.Format24bppRgb);
		public Bitmap m_600RtBmp = new Bitmap(WD_600, HT_600, PixelFormat.Format24bppRgb);
		public Bitmap m_600LtBmp = new Bitmap(WD_600, HT_600, PixelFormat.Format24bppRgb);
		public Bitmap m_RgbFrBmp, m_RgbBkBmp;
		public Bitmap m_IrFrBmp = Grey(WD_600, HT_600), m_IrBkBmp = Grey(WD_600, HT_600);
		public Bitmap m_IrbFrBmp = Grey(WD_600, HT_600), m_IrbBkBmp = Grey(WD_600, HT_600);
		public Bitmap m_UvFrBmp = Grey(UV_WD, UV_HT), m_UvBkBmp = Grey(UV_WD, UV_HT);
		public Bitmap m_SliFrBmp = Grey(WD_600, HT_600), m_SliBkBmp = Grey(WD_600, HT_600);
		public Bitmap m_MsIrBmp = Grey(WD_600, HT_600), m_MsBlBmp = Grey(WD_600, HT_600);
		public Bitmap m_EdgTpBmp = Grey(WD_600, HT_600);
		public int m_iLastScan;

		public void UpdateNatFr(IntPtr ip) { Copy(ip, m_NatRtBmp); }
		public void UpdateNatBk(IntPtr ip) { Copy(ip, m_NatLtBmp); }
		public void UpdateIrFr(IntPtr ip) { Copy(ip, m_IrFrBmp); }
		public void UpdateIrBk(IntPtr ip) { Copy(ip, m_IrBkBmp); }
		public void UpdateIrbFr(IntPtr ip) { Copy(ip, m_IrbFrBmp); }
		public void UpdateIrbBk(IntPtr ip) { Copy(ip, m_IrbBkBmp); }
		public void UpdateUvFr(IntPtr ip) { Copy(ip, m_UvFrBmp); }
		public void UpdateUvBk(IntPtr ip) { Copy(ip, m_UvBkBmp); }
		public void UpdateSliFr(IntPtr ip) { Copy(ip, m_SliFrBmp); }
		public void UpdateSliBk(IntPtr ip) { Copy(ip, m_SliBkBmp); }
		public void UpdateMsIr(IntPtr ip) { Copy(ip, m_MsIrBmp); }
		public void UpdateMsBl(IntPtr ip) { Copy(ip, m_MsBlBmp); }
		public void UpdateEdgTp(IntPtr ip) { Copy(ip, m_EdgTpBmp); }

		static Bitmap Grey(int iWd, int iHt)
		{
			Bitmap bm = new Bitmap(iWd, iHt, PixelFormat.Format8bppIndexed);
			ColorPalette pal = bm.Palette;
			for (int ii = 0; ii < 256; ++ii)
			{
				pal.Entries[ii] = Color.FromArgb(ii, ii, ii);
			}
			bm.Palette = pal;
			return bm;
		}

		/// <summary>
		/// Copies the driver's buffer row by row into the bitmap; a null buffer leaves it as it is.
		/// </summary>
		static void Copy(IntPtr ip, Bitmap bm)
		{
			if (ip == IntPtr.Zero)
			{
				return;
			}
			BitmapData bmd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.WriteOnly, bm.PixelFormat);
			int iRow = bm.Width * Image.GetPixelFormatSize(bm.PixelFormat) / 8;
			byte[] row = new byte[iRow];
			for (int y = 0; y < bm.Height; ++y)
			{
				Marshal.Copy(ip + y * iRow, row, 0, iRow);
				Marshal.Copy(row, 0, bmd.Scan0 + y * bmd.Stride, iRow);
			}
			bm.UnlockBits(bmd);
		}
	}
}
