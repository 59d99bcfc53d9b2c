namespace CommonClasses.Devices.POSTerminal
{
    /// <summary>
    /// Операції терміналу ECR98. Значення збігаються з TransactionType, бо записуються в txn_type.
    /// </summary>
    public enum Operations : byte
    {
        SALE = TransactionType.Purchase,
        REFUND = TransactionType.Refund,
        VOID = TransactionType.Void,
        REPORT = TransactionType.PrintBatchJournal,
        SETTLE = TransactionType.ZBalance,
    }
}
