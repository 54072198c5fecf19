/*
 * Camera callback images as three raw pointers, with nested crop rectangle and resize ratios; the
 * crop bEnable bool has no MarshalAs and so marshals as a four-byte BOOL.
 */
using System;

namespace AldeZo
{
	public struct ST_CB_CAMERA_IMAGES
	{
		public IntPtr pDataG;
		public IntPtr pDataIR;
		public IntPtr pDataUV;
		public _CropRect CropRect;
		public _Resize Resize;

		public struct _CropRect
		{
			public bool bEnable;
			public int nLeft;
			public int nTop;
			public int nRight;
			public int nBottom;
		}

		public struct _Resize
		{
			public float fWRatio;
			public float fHRatio;
		}
	}
}
