/*
 * Round-corner settings: method enum, margin edges, border color and unsigned radius.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_ROUNDCONER
	{
		public int nEnable;
		public ENUM_AVIWRAPPERIP_ROUNDCORNER_METHOD euRCMethod;
		public ST_AVIWRAPPERIP_MARGIN_EDGE stEdge;
		public ST_AVIWRAPPERIP_COLOR_INDEX stBorderColor;
		public uint dwRadius;
	}
}
