namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_FEEDCORRECT
	{
		public int nEnable;      /* 是否开启纠偏 */
		/// <summary>
		/// 1 contour, 2 point, 3 dark line; nAngleLimit applies only to 1.
		/// </summary>
		public int nMethod;      /* 纠偏方式。1轮廓定位、2点定位、 3暗线定位 */
		public int nAngleLimit;	 /* 轮廓定位方式时， 旋转角度超过nAngleLimit时不进行纠偏*/
	}
}
