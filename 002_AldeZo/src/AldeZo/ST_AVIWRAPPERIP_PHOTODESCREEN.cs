/*
 * Enable flag plus the selected photo descreen type enum.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_PHOTODESCREEN
	{
		public int nEnable;
		public ENUM_AVIWRAPPERIP_PHOTODESCTEEN_TYPE enPhotoDescreenType;
	}
}
