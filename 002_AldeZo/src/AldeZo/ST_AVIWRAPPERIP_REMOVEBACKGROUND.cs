/*
 * Background removal settings with an integer fill color, a one-byte bColorfulFillColor flag, and
 * a Color-based alternative fill.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_REMOVEBACKGROUND
	{
		public int nEnable;
		public int nFillColor;
		public int nWeight;
		public int nRadius;
		[MarshalAs(UnmanagedType.I1)]
		public bool bColorfulFillColor;
		public ST_AVIWRAPPERIP_COLOR_INDEX stColorfulFillColor;
	}
}
