/*
 * wVID and wPID as unsigned 16-bit values, four bytes together.
 */
namespace AldeZo
{
	public struct ST_DEVICE_ID
	{
		public ushort wVID;
		public ushort wPID;
	}
}
