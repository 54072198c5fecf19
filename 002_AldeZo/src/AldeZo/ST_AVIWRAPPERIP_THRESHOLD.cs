/*
 * Global threshold settings with an auto switch and value, plus a nested local-threshold block
 * embedded inline whose ucWeight is a single byte.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_THRESHOLD
	{
		public int nEnable;
		public int nAuto;
		public int nValue;
		public ST_AVIWRAPPERIP_THRESHOLD_LOCAL Local;

		public struct ST_AVIWRAPPERIP_THRESHOLD_LOCAL
		{
			public int nEnable;
			public int nRadius;
			public int nOffset;
			public byte ucWeight;
			public ENUM_AVIWRAPPERIP_THRESHOLD_LOCAL_METHOD euLocalThresholdMethod;
		}
	}
}
