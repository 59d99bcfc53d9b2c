/*
 * Groups an operation kind, a receipt number and an amount held as an integer.
 */
namespace POSServer.POSTerminals.AsaPECr
{
    struct OperationParams
    {
        public OperationType OperationType;
        public string ReceiptNumber;
        public ulong TransactionAmount;
    }
}
