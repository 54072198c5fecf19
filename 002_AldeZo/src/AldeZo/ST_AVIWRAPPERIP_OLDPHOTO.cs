/*
 * Old-photo settings: one-byte bAutoGamma, saturation, contrast, and an inline gamma block.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_OLDPHOTO
	{
		public int nEnable;
		[MarshalAs(UnmanagedType.I1)]
		public bool bAutoGamma;
		public double dSaturation;
		public double dContrast;
		public ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;
	}
}
