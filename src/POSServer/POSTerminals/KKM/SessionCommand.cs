/*
 * Session steps numbered 0 to 6 in order, with Nothing last.
 */
namespace POSServer.POSTerminals.KKM
{
    enum SessionCommand
    {
        Open, //0

		Start, //1

		Initialize, //2

		ExecuteOperation, //3

		CancelOperastion, //4

		Close, //5

		Nothing //6
	}
}
