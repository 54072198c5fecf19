namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_FILTERNOISE
	{
		public int nEnable;      /* 过滤单点噪声 */
		/// <summary>
		/// 0 gives low quality, 1 gives high quality.
		/// </summary>
		public int nSize;        /* 单点噪声过滤的画质 [0--低画质, 1--高画质] */
	}
}
