using System.Text;

namespace M500.api
{
	public partial class CM500api
	{
		/// <summary>
		/// The ASCII text of a magnetic track (1, 2 or 3), at most 99 characters.
		/// </summary>
		unsafe string GetMagStripeStr(int iTrack)
		{
			MAG_TRACK track = GetMagTrack(iTrack);
			return new string((sbyte*)track.dat, 0, System.Math.Min((int)track.byAscLen, 99), Encoding.ASCII);
		}

		/// <summary>
		/// The barcode decoder's model and version, as "model major.minor".
		/// </summary>
		unsafe string BC_DecoderStr()
		{
			fixed (byte* pModel = m_BC.cModel)
			{
				string strModel = new string((sbyte*)pModel, 0, 8, Encoding.ASCII).TrimEnd('\0', ' ');
				return strModel + " " + m_BC.iMajor + "." + m_BC.iMinor;
			}
		}
	}
}
