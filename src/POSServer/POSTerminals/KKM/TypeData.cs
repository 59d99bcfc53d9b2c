/*
 * Protocol control characters typed as byte, so each value casts straight to a wire byte.
 */
namespace POSServer.POSTerminals.KKM
{
    enum TypeData : byte
    {
        None = 0,
		STX = 0x02,
		EOT = 0x04,
		ACK = 0x06,
		BEL = 0x07,
		DLE = 0x0A,
		DC2 = 0x12,
		DC4 = 0x14,
		SYN = 0x16,
		ETB = 0x17,
		CAN = 0x18,
		SUB = 0x1A,
		FS = 0x1C,
		GS = 0x1D
	}
}
