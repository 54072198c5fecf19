/*
 * Multi-feed detection options as six consecutive ints; the b-prefixed fields are ints, not bools,
 * so each marshals as four bytes.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_DETECT_MULTI_FEED
	{
		public int nEnable;                /* 是否开启重张检测 */
		public int nPrintMsg;              /* (废弃)是否检查整板页面的空白页情况并打印整板检测报告 */
		public int bMultiFeedDetectAlarm;  /* 是否在识别到重双张时，启用蜂鸣 */
		public int bDetectBlankPage;       /* 是否启用空白页检测。0不检测 1检测 9除正面外的其它面都空白 */
		public int bDetectPhotoMultiFeed;	/* 是否检测照片重张：检测重叠照片。照片过小无法检测重叠的照片 */
		public int bDectectFileHole;
	}
}
