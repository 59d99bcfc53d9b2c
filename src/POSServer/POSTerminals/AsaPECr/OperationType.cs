namespace POSServer.POSTerminals.AsaPECr
{
    /// <summary>
    /// The member names are terse codes; keep them exactly as they are, since they may be sent as
    /// text.
    /// </summary>
    enum OperationType
    {
        PUR,  // Оплата
		REF,
		VOI,  // Отмена
		STL,
		JRN,  // Сопроводительный журнал
		SRV   // Сервис
	}
}
