/*
 * Wraps the receipt type enum; embedded inside the universal recognition settings.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_RECEIPTCONFIG
	{
		public ENUM_AVIWRAPPERIP_RECEIPT_TYPE enReceiptType;
	}
}
