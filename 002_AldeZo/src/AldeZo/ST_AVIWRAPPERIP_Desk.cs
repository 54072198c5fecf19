namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_Desk
	{
		public int nEnable;		/* 是否开启 */
		/// <summary>
		/// Percentage of font height, so 50 means overlap up to half a glyph.
		/// </summary>
		public int nMaxOverlayScale;		/* 相对于字体高度的交叠最大比例 (百分比)*/
	}
}
