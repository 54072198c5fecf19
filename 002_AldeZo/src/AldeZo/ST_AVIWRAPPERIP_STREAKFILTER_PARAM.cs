/*
 * Streak length with its unit enum, plus sensitivity and check percentage as doubles.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_STREAKFILTER_PARAM
	{
		public double dLength;
		public ENUM_AVIWRAPPERIP_UNIT enLengthUnit;
		public double dSensitivity;
		public double dCheckPercent;
	}
}
