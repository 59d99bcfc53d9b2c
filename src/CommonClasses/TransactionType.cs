/*
 * Transaction kinds stored in one byte and numbered from zero in declaration order, with Undefined
 * as the default.
 */
namespace CommonClasses
{
	public enum TransactionType : byte
	{
		Undefined,
		Purchase,
		Refund,
		Void,
		Completion,
		XBalance,
		ZBalance,
		TxnNum,
		Connection,
		PrintZBalance,
		PrintBatchJournal,
		Confirm,
		ReadDiscount,
		TxnDataByInv,
		TxnDataByOrder,
		BalanceInq,
		Deposit,
		StartScenario,
		FileReceived,
		Ping,
		CashAdvance,
		AccountFunding,
		AccountConfirmation,
		PurchaseWithCashback,
		Preauthorization,
		SalePreauth,
		VoidPreauth,
		Cash,
		Balance,
		Echo,
		PartialVoid,
		Totals,
		Settlement,
		/// <summary>
		/// VoidRefund is 33, and a byte allows values up to 255.
		/// </summary>
		VoidRefund,
	}
}
