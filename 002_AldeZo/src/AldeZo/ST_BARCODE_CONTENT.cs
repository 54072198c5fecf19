/*
 * Barcode type plus a raw text pointer that must be converted manually.
 */
using System;

namespace AldeZo
{
	public struct ST_BARCODE_CONTENT
	{
		public ENUM_AVIIP_BARCODETYPE enBarcodeType;
		public IntPtr pszBarcodeText;
	}
}
