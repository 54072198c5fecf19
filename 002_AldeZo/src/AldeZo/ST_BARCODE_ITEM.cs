/*
 * Page type and angle, then a count with a raw pointer to barcode contents.
 */
using System;

namespace AldeZo
{
	public struct ST_BARCODE_ITEM
	{
		public _PageTypeInfo PageTypeInfo;
		public int nCount;
		public IntPtr pstBarcodeContent;

		public struct _PageTypeInfo
		{
			public ENUM_AVIIP_PAGETYPE enPageType;
			public double dAngle;
		}
	}
}
