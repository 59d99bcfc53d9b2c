namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Numbering follows declaration order, so insert nothing in the middle.
    /// </summary>
    enum OperationType
    {
		Info,
		CashWithdrawal,
		/// <summary>
		/// Баланс
		/// </summary>
		Balance,
		CardCheck,
		Ping,
		AccountReplenish,
		ChangePin,
		SetPin,
		/// <summary>
		/// Продаж
		/// </summary>
		Payment,
		/// <summary>
		/// Скасування часове
		/// </summary>
		DayCancel,
		PostDayCancel,
		Refund,
		DayCorrection,
		/// <summary>
		/// Авторизація
		/// </summary>
		PreAuthorization,
		PreAuthCompleteDay,
		PreAuthCompletePostDay,
		/// <summary>
		/// Закриття зміни
		/// </summary>
		DayClose,
		/// <summary>
		/// Копія чеку
		/// </summary>
		ReceiptCopy,
		/// <summary>
		/// Копія звіту
		/// </summary>
		ReportCopy,
		LoadKeys,
		LoadParams,
		ServiceOperation,
		/// <summary>
		/// Коротий звіт
		/// </summary>
		ShortReport,
		LastOperationCancel,
		GetTerminalID,
		LogIn,
		LogOut,
		ClientIdentify,
		/// <summary>
		/// ШЕБ
		/// </summary>
		IDCardRead,
		TransferToEcomCard,
		NonBankCardPinCheck,
		/// <summary>
		/// Друк даних
		/// </summary>
		PrintData,
		ExecuteApp,
		CloseApp,
		Nothing
	}
}
