/*
 * Two-int settings block for contrast adjustment, laid out sequentially for interop.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_CONTRAST
	{
		public int nEnable;      /* 是否开启亮度对比度 */
		public int nContrast;    /* 对比度值 [-50, 50]; 0表示无调节  */
	}
}
