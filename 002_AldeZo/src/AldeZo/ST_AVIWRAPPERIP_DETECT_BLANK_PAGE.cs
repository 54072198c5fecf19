namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_DETECT_BLANK_PAGE
	{
		/// <summary>
		/// Nonzero enables the check; the fields below apply only when it is on.
		/// </summary>
		public int nDetectBlankPageEnable; /* 是否开启空白页判断 */
		public int nCode;                  /* 检测到空白页时 . 保存的编码*/
		public int nChar;					/* 检测到空白页时 . 保存的文本 */
		public int nInvalidChar;				/* 检测到空白页时 . 保存的无效文本 */
		public int nStop;                  /* 检测到空白页时 . 其它功能是否继续工作 */
	}
}
