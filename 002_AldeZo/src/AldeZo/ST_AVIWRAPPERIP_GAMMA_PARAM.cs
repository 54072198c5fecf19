namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_GAMMA_PARAM
	{
		/// <summary>
		/// Must be above 0; 0.5 brightens, 2.0 darkens.
		/// </summary>
		public double gamma10;     /* 灰度gamma值，为大于0的值。当值<1.0时，图像变亮，反之变暗。 */
		public double redGamma;    /* 彩色gamma调节值，支持3通道调节，为大于0的值。<1.0时，相应的通道变亮，反之变暗。 */
		public double blueGamma;   /* 彩色gamma调节值，支持3通道调节，为大于0的值。<1.0时，相应的通道变亮，反之变暗。 */
		public double greenGamma;  /* 彩色gamma调节值，支持3通道调节，为大于0的值。<1.0时，相应的通道变亮，反之变暗。 */
		public int nType;       /* 0--灰度模式调节，1--彩色模式调节 */
		/// <summary>
		/// 0 applies a general curve (default), 1 keeps colors and changes brightness through
		/// gamma10 only.
		/// </summary>
		public int nIsResetColorModeGamma;    /* 是否重设彩色的gamma：
													0-apply a general gamma curve(应用一般的gamma曲线); this is the default
													1-preserve the current colors and only change the brightness with the "Gamma10" setting.
													            (保留当前的颜色，只用“Gamma”设置改变亮度。)*/
	}
}
