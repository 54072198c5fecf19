namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_DETECT_BLANK_PAGE_C
	{
		/// <summary>
		/// Bit flags: bit4 skips the image, bit3 skips the text file, low bits 0b110 treat a
		/// two-sided page as blank.
		/// </summary>
		public int nEnable; /* bit4=1 ：识别空白页后不保存图片；bit3=1 识别空白页后：不保存文本文件；bit0 bit1 bit2 0b110时：任意一页符合空白页逻辑则认为空白页，不保存文档；bit0=1；识别空白页后：不保存图片；0b110: 正反2面同时满足空白页逻辑则认定为空白一页*/
		public int nCode;                  /* 检测到空白页时 . 保存的编码*/
		public int nChar;					/* 检测到空白页时 . 保存的文本 */
		public int nInvalidChar;				/* 检测到空白页时 . 保存的无效文本 */
	}
}
