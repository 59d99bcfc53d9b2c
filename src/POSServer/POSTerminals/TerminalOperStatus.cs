using CommonClasses;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Operation type the driver writes into txn_type when the terminal left it at NONE after a
    /// report or settlement. The values are those of the matching TransactionType, so a stored
    /// result reads back as the same kind of operation.
    /// </summary>
    internal enum TerminalOperStatus
    {
        NONE = (int)TransactionType.Undefined,
        BatchTotals = (int)TransactionType.XBalance,
        PrintBatchJournal = (int)TransactionType.PrintBatchJournal,
        Settlement = (int)TransactionType.ZBalance,
        PrintLastSettlement = (int)TransactionType.PrintZBalance
    }
}
