/*
 * Wraps a managed System.Drawing.Color used by fill and border settings elsewhere.
 */
using System.Drawing;


namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_COLOR_INDEX
	{
		public Color color;
	}
}
