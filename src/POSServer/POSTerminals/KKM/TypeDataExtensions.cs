/*
 * Frame-type flags: only DC4 allows forced cancellation, and neither DC4 nor SYN waits for a
 * second packet.
 */
namespace POSServer.POSTerminals.KKM
{
	internal static class TypeDataExtensions
	{
		public static bool IsPossibleForcedCancellation(this TypeData typeData)
		{
            return typeData == TypeData.DC4;
		}

		public static bool IsWaitSecondPacket(this TypeData typeData)
		{
            return typeData != TypeData.DC4 &&  typeData != TypeData.SYN;
		}
	}
}
