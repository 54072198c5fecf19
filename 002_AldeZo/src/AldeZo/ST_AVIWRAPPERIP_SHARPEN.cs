/*
 * Enable flag, integer weight and a use-case enum for sharpening.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_SHARPEN
	{
		public int nEnable;
		public int nWeight;
		public ENUM_AVIWRAPPERIP_SHARPEN_USE_CASE enUseCase;
	}
}
