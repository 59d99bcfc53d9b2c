/*
 * Failure causes; NO_ERROR is 3, and UnknownError follows as 5.
 */
namespace POSServer.POSTerminals.AsaPECr
{
    enum ErrorReason
    {
        CANCELLED_BY_USER_OR_USER_TIMEOUT = 0,
		REFUSED_BY_HOST = 1,
		REFUSED_BY_TERMINAL = 2,
		NO_ERROR = 3,
		OTHER_ERROR = 4,
		UnknownError
	}
}
