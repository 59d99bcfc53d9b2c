namespace POSServer.POSTerminals.CYSANO.SmartOne.Enums
{
    /// <summary>
    /// Коди txn_type операцій SmartOne (ті ж, що TransactionType: 1 оплата, 2 повернення,
    /// 3 скасування).
    /// </summary>
    internal enum TxnTypes : byte
    {
        Purchase = 1,
        Refund = 2,
        RefundRequest = 3
    }
}
