namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Trailing numbers give each state's integer value; keep the order.
    /// </summary>
    enum PosState
    {
        /// <summary>
		/// Згоняємо Pos в початковий стан
		/// </summary>
		StInit, //0

		/// <summary>
		/// Виконуємо команду (ReqisterCommand)
		/// </summary>
		StKKMCmd, //1

		/// <summary>
		/// Таймер по даній команді
		/// </summary>
		StKKMProcess, //2

		/// <summary>
		/// Очікування карти на лекторі
		/// </summary>
		StWaitCard, //3

		/// <summary>
		/// Ввод пін-коду
		/// </summary>
		StWaitPin, //4

		/// <summary>
		/// Процесс авторизации в БС
		/// </summary>
		StAuth, //5

		/// <summary>
		/// Очікування отримання відповіді від БС
		/// </summary>
		StAuthEnd, //6

		/// <summary>
		/// Повторна спроба авторизації в БС, посилка нагоди, тобто з повідомленням про те, що треба повторювати на карті спроби ПІНу
		/// </summary>
		StRetryAuth, //7

		/// <summary>
		/// Помилка при спробі виконати команду
		/// </summary>
		StErr, //8

		/// <summary>
		/// Режим роботи сервісного меню
		/// </summary>
		StService, //9

		StReadNotBankCard //10
	}
}
