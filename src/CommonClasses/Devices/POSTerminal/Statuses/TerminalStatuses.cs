using System.ComponentModel;
using CommonClasses.Localization;

namespace CommonClasses.Devices.POSTerminal.Statuses;

/// <summary>
/// POS терминал статус код
/// </summary>
/// <remarks>
/// Реализован на основе enum, c аннотацией LocalizedDescription каждого атрибута,
/// чтобы была возможность локализации на нужном языке. Строки ставим на английском,
/// так как это условный код, который используется в системе. Считать каждый атрибут 
/// отдельным кодом, который привязан к определенному тексту ошибки в определенной 
/// локализации
/// </remarks>
public enum TerminalStatuses
{
    #region Общее

    /// <summary>
    /// No status code
    /// </summary>
    [Description("None")]
    [LocalizedDescription(Language.Uk, "None", "Відсутній код виконання операції. Зверніться в службу підтримки Tallyra.")]
    None = 0,

    /// <summary>
    /// Success
    /// </summary>
    [Description("Success")]
    [LocalizedDescription(Language.Uk, "Success", "Операція виконана успішно.")]
    Success = 1,

    /// <summary>
    /// Устройство не найдено
    /// </summary>
    [Description("Device ID not found")]
    [LocalizedDescription(Language.Uk, "Device ID not found", "Вказано помилковий ідентифікатор терміналу. " +
        "Перевірте налаштування фронт-системи і вкажіть вірний ідентифікатор терміналу, який зареєстрований в PayLink.")]
    DeviceIdNotFound = 100,

    /// <summary>
    /// Операция поиска прервана пользователем
    /// </summary>
    [Description("The terminal search operation was canceled by the user")]
    [LocalizedDescription(Language.Uk, "Canceled search terminal", "Операцію пошуку терміналу скасовано користувачем.")]
    CanceledSearchTerminal = 101,

    /// <summary>
    /// Протокол устройства успешно найден
    /// </summary>
    [Description("Device protocol successfully found")]
    [LocalizedDescription(Language.Uk, "Device protocol successfully found", "Протокол пристрою успішно знайдено.")]
    DeviceProtocolFound = 102,

    /// <summary>
    /// Протокол не найден
    /// </summary>
    [Description("Device protocol not found")]
    [LocalizedDescription(Language.Uk, "Device protocol not found", "Протокол пристрою не знайдено.")]
    DeviceProtocolNotFound = 103,
    #endregion

    #region AccessControl

    /// <summary>
    /// Пустой логин/пароль кассира
    /// </summary>
    [Description("Empty cashier login/password")]
    [LocalizedDescription(Language.Uk, "Empty cashier login/password", "Не вказаний логін/пароль касира. Перевірте ім'я та " 
                                                                       + "пароль касира в налаштуваннях підключення до терміналу.")]
    EmptyLogin = 200,

    /// <summary>
    /// Нет авторизации
    /// </summary>
    [Description("Non authorized")]
    [LocalizedDescription(Language.Uk, "Non authorized", "Відсутня авторизація.")]
    NonAuthorized = 201,

    /// <summary>
    /// Неверная авторизация
    /// </summary> 
    [Description("Invalid authorization")]
    [LocalizedDescription(Language.Uk, "Invalid authorization", "Помилка авторизації. Перевірте ім'я та пароль касира в " 
        + "налаштуваннях підключення до терміналу.")]
    InvalidAuthorization = 202,

    /// <summary>
    /// Пустое значение кассира
    /// </summary>
    [Description("Empty paydesk")]
    [LocalizedDescription(Language.Uk, "Empty paydesk", "Не вказана каса. Перевірте касу в " +
                                                        "налаштуваннях підключення до терміналу.")]
    EmptyPaydesk = 203,

    /// <summary>
    /// Неверная касса
    /// </summary>
    [Description("Invalid paydesk")]
    [LocalizedDescription(Language.Uk, "Invalid paydesk", "Недійсна каса. Перевірте касу в налаштуваннях підключення до терміналу.")]
    InvalidPaydesk = 204,

    /// <summary>
    /// Режим superkasa не активный
    /// </summary>
    [Description("Superkasa mode off")]
    [LocalizedDescription(Language.Uk, "Superkasa mode off",
        "По касі заблокований функціонал роботи з платіжним терміналом. Потрібно оплатити доступ.")]
    SuperkasaDisabled = 205,
    #endregion

    #region I/O interaction
    /// <summary>
    /// Исключение ввода вывода
    /// </summary>
    [Description("Input/Output exception")]
    [LocalizedDescription(Language.Uk, "Input/Output exception", "Загальна помилка вводу-виводу.")]
    IOException = 1000,

    /// <summary>
    /// Исключение ввода вывода
    /// </summary>
    [Description("Input/Output exception")]
    [LocalizedDescription(Language.Uk, "Input/Output exception", "Помилка вводу-виводу. Перевірте, чи не втрачений зв'язок з пристроєм.")]
    IOExceptionTerminal = 1001,

    /// <summary>
    /// Host недоступен
    /// </summary>
    [Description("Host unreachable")]
    [LocalizedDescription(Language.Uk, "Host unreachable", "Виникла помилка підключення до мережевого терміналу. Перевірте його IP-адресу та доступність в мережі.")]
    HostUnreachable = 1002,

    /// <summary>
    /// Ошибка записи в лог-файл
    /// </summary>
    [Description("Error writing to log file")]
    [LocalizedDescription(Language.Uk, "Error writing to log file", "Помилка запису у файл журналу.")]
    ErrorWrittingToLogFile = 1003,

    /// <summary>
    /// Запрос не найден
    /// </summary>
    [Description("Request not found")]
    [LocalizedDescription(Language.Uk, "Request not found", "Запит не знайдено.")]
    RequestNotFound = 2000,

    /// <summary>
    /// Ответ не найден
    /// </summary>
    [Description("Response not found")]
    [LocalizedDescription(Language.Uk, "Response not found", "Відповідь не знайдено.")]
    ResponseNotFound = 2001,

    /// <summary>
    /// Режим подписи платежа
    /// </summary>
    [Description("Payment sign mode")]
    [LocalizedDescription(Language.Uk, "Payment sign mode", "Очікується підтвердження оплати зі сторони каси.")]
    PaymentSignMode = 3000,
    #endregion

    #region Exceptions
    /// <summary>
    /// Значение параметра пустое или равно нулю
    /// </summary> 
    [Description("Value is null")]
    [LocalizedDescription(Language.Uk, "Value is null", "Отримано пусте значення даних.")]
    ValueIsNullOrEmpty = 9000,

    /// <summary>
    /// Драйвер не зарегистрирован
    /// </summary>
    [Description("Driver not registered")]
    [LocalizedDescription(Language.Uk, "Driver not registered", "Драйвер не зареєстрований. Потрібно зареєструвати драйвер для роботи з терміналом.")]
    DriverNotRegistered = 9001,

    /// <summary>
    /// Конфиг устройства не найден
    /// </summary>
    [Description("Device config not found")]
    [LocalizedDescription(Language.Uk, "Device config not found", "Відсутні налаштування підключення до терміналу. " +
        "Перевірте, чи вірно передається ідентифікатор терміналу.")]
    DeviceConfigNotFound = 9002,

    /// <summary>
    /// Конфигурация устройства не сохранена
    /// </summary>
    [Description("Device configuration is not saved")]
    [LocalizedDescription(Language.Uk, "Device configuration is not saved",
        "Виникла помилка при збережені налаштувань підключення до терміналу. Спробуйте повторити спробу.")]
    DeviceConfigurationIsNotSaved = 9003,

    /// <summary>
    /// Банк не найден / не поддерживается
    /// </summary>
    [Description("The bank is not supported")]
    [LocalizedDescription(Language.Uk, "The bank is not supported", "Передано помилкове значення банку. Перевірте параметри запиту.")]
    BankIsNotSupported = 9004,

    /// <summary>
    /// POS-terminal модель не поддерживается
    /// </summary>
    [Description("POS terminal is not supported")]
    [LocalizedDescription(Language.Uk, "POS terminal is not supported",
        "Передано помилкове значення моделі терміналу. Перевірте параметри запиту.")]
    POSTerminalIsNotSupported = 9005,

    /// <summary>
    /// Метод не поддерживается
    /// </summary>
    [Description("The method is not supported")]
    [LocalizedDescription(Language.Uk, "POS terminal is not supported",
        "Виникла спроба виклику команди, яка не підтримується. Перевірте назву команди, яку відправляєте на сервер.")]
    MethodIsNotSupported = 9006,

    /// <summary>
    /// POS-terminal не подключен
    /// </summary>
    [Description("The POS terminal is not connected")]
    [LocalizedDescription(Language.Uk, "The POS terminal is not connected", "Платіжний термінал не під'єднаний. Перевірте з'єднання з терміналом.")]
    POSTerminalNotConnected = 9007,

    /// <summary>
    /// Описание выполнения команды
    /// </summary>
    [Description("Command execution description")]
    [LocalizedDescription(Language.Uk, "Command execution description", "Помилка виконання операції на терміналі.")]
    CommandExecutionError = 9008,

    /// <summary>
    /// Устройство занято
    /// </summary>
    [Description("Device is busy")]
    [LocalizedDescription(Language.Uk, "Device is busy", "Пристрій вже зайнятий виконанням команди. Потрібно зачекати декілька секунд та повторити спробу.")]
    DeviceBusy = 9009,

    /// <summary>
    /// Device manager не инициализирован
    /// </summary>
    [Description("Device manager is not initialized")]
    [LocalizedDescription(Language.Uk, "Device manager is not initialized", "Не вдалося ініціалізувати модуль роботи з терміналом. " + 
                                                                             "Зверніться в службу підтримки Tallyra.")]
    DeviceManagerIsNotInitialized = 9010,

    /// <summary>
    /// Драйвер не установлен
    /// </summary>
    [Description("Driver not installed")]
    [LocalizedDescription(Language.Uk, "Driver not installed", "Виникла помилка під час встановлення драйвера. " +
        "Перевірте дозволи користувача на встановлення драйверів.")]
    DriverNotInstalled = 9011,

    /// <summary>
    /// Устройство не найдено
    /// </summary>
    [Description("Device not found")]
    [LocalizedDescription(Language.Uk, "Device not found", "Пристрій не знайдено. Перевірте підключення пристрою до ПК чи локальної мережі.")]
    DeviceNotFound = 9012,

    /// <summary>
    /// Соединение отвергнуто. Проверены последний разрешенный IP address / port number
    /// </summary> 
    [Description("Connection refused")]
    [LocalizedDescription(Language.Uk, "Connection refused", "Пристрій відхилив з'єднання. Перевірте параметри підключення до терміналу. " +
        "В разі потреби зверніться до служби підтримки банку для перевірки налаштувань терміналу в режимі роботи з касою.")]
    ConnectionRefused = 9013,

    /// <summary>
    /// Хост не найден, проверьте IP address / port number
    /// </summary>
    [Description("Host not found")]
    [LocalizedDescription(Language.Uk, "Host not found", "Не вдалося під'єднатися до терміналу. Перевірте параметри підключення до терміналу.")]
    HostNotFound = 9014,

    /// <summary>
    /// Сеть недоступна. Проверьте Host имя и Port
    /// </summary>
    [Description("Network unreachable")]
    [LocalizedDescription(Language.Uk, "Network unreachable", "Не можливо досягти мережі або хоста. Перевірте доступність терміналу в мережі.")]
    NetworkUnreachable = 9015,

    /// <summary>
    /// Истекло время ожидания ответа от устройства
    /// </summary> 
    [Description("Timed out")]
    [LocalizedDescription(Language.Uk, "Timed out", "Вичерпано час очікування відповіді від терміналу. " +
        "Перевірте параметри підключення до терміналу та сам термінал.")]
    TimedOut = 9016,

    /// <summary>
    /// Ошибка при отрытии COM порта
    /// </summary>
    [Description("Error opening COM port")]
    [LocalizedDescription(Language.Uk, "Error opening COM port", "Виникла помилка підключення до терміналу через USB/COM з'єднання. " +
        "Перевірте налаштування порту в операційній системі.")]
    ErrorOpenComPort = 9017,

    /// <summary>
    /// Нужно открыть COM порт
    /// </summary>
    [Description("Need to open COM port")]
    [LocalizedDescription(Language.Uk, "Need to open COM port", "Виникла помилка при спробі відкриття COM порту.")]
    NeedOpenComPort = 9018,

    /// <summary>
    /// Нет доступа
    /// </summary>
    [Description("Unauthorized access")]
    [LocalizedDescription(Language.Uk, "Unauthorized access", "Відсутній доступ до COM-порта. Перевірте, чи порт не зайнятий іншою програмою.")]
    UnauthorizedAccess = 9019,

    /// <summary>
    /// Описание Input/Output
    /// </summary>
    [Description("Input/Output description")]
    [LocalizedDescription(Language.Uk, "Input/Output description", "Помилка вводу-виводу при роботі з COM-портом. Перевірте кабель, яким термінал під'єднаний до ПК.")]
    InputOutputError = 9020,

    /// <summary>
    /// Описание аргументов
    /// </summary> 
    [Description("Argument description")]
    [LocalizedDescription(Language.Uk, "Argument description", "Неправильно вказані параметри.")]
    ArgumentError = 9021,

    /// <summary>
    /// Протокол не поддерживается
    /// </summary> 
    [Description("The protocol is not supported")]
    [LocalizedDescription(Language.Uk, "The protocol is not supported", "Термінал не підтримує поточний тип протоколу. Потрібно звернутися в банк.")]
    ProtocolIsNotSupported = 9022,

    /// <summary>
    /// Код результатов неизвестен
    /// </summary> 
    [Description("The result code is unknown")]
    [LocalizedDescription(Language.Uk, "The result code is unknown", "Термінал повернув невідомий раніше код відповіді. " + 
                                                                     "Зверніться в службу підтримки Tallyra.")]
    ResultCodeIsUnknown = 9023,

    /// <summary>
    /// Ошибки
    /// </summary> 
    [Description("Error")]
    [LocalizedDescription(Language.Uk, "Error", "Загальна помилка. Зверніться в службу підтримки Tallyra.")]
    Error = 9024,

    /// <summary>
    /// Прервано
    /// </summary> 
    [Description("Break")]
    [LocalizedDescription(Language.Uk, "Break", "Операція була перервана платіжним терміналом. Потрібно звернутися до підтримки банку.")]
    Break = 9025,

    /// <summary>
    /// Отказ
    /// </summary> 
    [Description("Decline")]
    [LocalizedDescription(Language.Uk, "Decline", "Операція була відхилена платіжним терміналом або процесинговим центром." +
        " Потрібно звернутися до підтримки банку.")]
    Decline = 9026,

    /// <summary>
    /// Сообщение
    /// </summary> 
    [Description("Message")]
    [LocalizedDescription(Language.Uk, "Message", "Відображено статусне повідомлення на терміналі.")]
    Message = 9027,

    /// <summary>
    /// Терминал продолжает выполнять запрос
    /// </summary> 
    [Description("Keep alive")]
    [LocalizedDescription(Language.Uk, "Keep alive", "Платіжний термінал продовжує виконувати запит каси. Потрібно зачекати завершення попередньої операції.")]
    KeepAlive = 9028,

    /// <summary>  
    /// Неверный MAC
    /// </summary> 
    [Description("Wrong MAC")]
    [LocalizedDescription(Language.Uk, "Wrong MAC", "На термінал було передано невірне поле MAC. Зверніться до служби підтримки Tallyra.")]
    WrongMAC = 9029,

    /// <summary>
    /// Код статуса недоступен
    /// </summary> 
    [Description("TerminalStatuses code is not available")]
    [LocalizedDescription(Language.Uk, "TerminalStatuses code is not available", "Недоступний код статусу. Зверніться до служби підтримки Tallyra.")]
    StatusCodeIsNotAvailable = 9030,

    /// <summary>
    /// Карта была прочитана
    /// </summary> 
    [Description("Card was read")]
    [LocalizedDescription(Language.Uk, "Card was read", "Картка була прочитана.")]
    CardWasRead = 9031,

    /// <summary>
    /// Чиповая карта была вставлена
    /// </summary> 
    [Description("Used a chip card")]
    [LocalizedDescription(Language.Uk, "Used a chip card", "Використано чіп-картку.")]
    UsedChipCard = 9032,

    /// <summary>
    /// Идет авторизация
    /// </summary> 
    [Description("Authorization in progress")]
    [LocalizedDescription(Language.Uk, "Authorization in progress", "Триває авторизація.")]
    AuthorizationInProgress = 9033,

    /// <summary>
    /// Терминал ждет действий кассира
    /// </summary> 
    [Description("Waiting for cashier action")]
    [LocalizedDescription(Language.Uk, "Waiting for cashier action", "Термінал очікує дії касира.")]
    WaitingForCashierAction = 9034,

    /// <summary>
    /// Печать чека
    /// </summary> 
    [Description("Printing receipt")]
    [LocalizedDescription(Language.Uk, "Printing receipt", "Виконується друк квитанції.")]
    PrintingReceipt = 9035,

    /// <summary>
    /// Требуется ввести PIN - CODE
    /// </summary> 
    [Description("Pin entry is needed")]
    [LocalizedDescription(Language.Uk, "Pin entry is needed", "Необхідно ввести ПІН-код.")]
    PinEntryIsNeeded = 9036,

    /// <summary>
    /// Карта была выведена из считывателя
    /// </summary> 
    [Description("Card was removed")]
    [LocalizedDescription(Language.Uk, "Card was removed", "Картку видалено з терміналу.")]
    CardWasRemoved = 9037,

    /// <summary>
    /// EMV multi aid’s
    /// </summary> 
    [Description("EMV multi aid’s")]
    [LocalizedDescription(Language.Uk, "EMV multi aid’s", "Мультидопомога EMV.")]
    EMVMultiAids = 9038,

    /// <summary>
    /// Терминал ожидает карту
    /// </summary> 
    [Description("Waiting for card")]
    [LocalizedDescription(Language.Uk, "Waiting for card", "Термінал очікує картку.")]
    WaitingForCard = 9039,

    /// <summary>
    /// Идет процесс
    /// </summary> 
    [Description("In progress")]
    [LocalizedDescription(Language.Uk, "In progress", "На терміналі запущений процес.")]
    InProgress = 9040,

    /// <summary>
    /// Транзакция выполнена
    /// </summary> 
    [Description("Correct transaction")]
    [LocalizedDescription(Language.Uk, "Correct transaction", "Операція на терміналі виконана успішно.")]
    CorrectTransaction = 9041,

    /// <summary>
    /// Клавиша захвата ввода PIN - CODE
    /// </summary> 
    [Description("Pin input wait key")]
    [LocalizedDescription(Language.Uk, "Pin input wait key", "Клавіша очікування введення ПІН-коду.")]
    PinInputWaitKey = 9042,

    /// <summary>  
    /// Пользователь нажал backspace
    /// </summary> 
    [Description("Pin input backspace pressed")]
    [LocalizedDescription(Language.Uk, "Pin input backspace pressed", "Натиснуто введення Backspace.")]
    PinInputBackspacePressed = 9043,

    /// <summary>
    /// Пользователь нажал любую клавишу
    /// </summary> 
    [Description("Pin input key pressed")]
    [LocalizedDescription(Language.Uk, "Pin input key pressed", "Натиснута клавіша введення Pin.")]
    PinInputKeyPressed = 9044,

    /// <summary>
    /// Терминал в режиме ожидания
    /// </summary> 
    [Description("The terminal is in standby mode")]
    [LocalizedDescription(Language.Uk, "The terminal is in standby mode", "Термінал знаходиться в режимі очікування.")]
    StandbyMode = 9045,

    /// <summary>
    /// Общение с банком
    /// </summary> 
    [Description("Communication with the bank")]
    [LocalizedDescription(Language.Uk, "Communication with the bank", "Виконується зв’язок з банком.")]
    CommunicationWithBank = 9046,

    /// <summary>
    /// Терминал требует вытащить карту из считывателя 
    /// </summary> 
    [Description("The terminal requires you to pull out the card from the card slot")]
    [LocalizedDescription(Language.Uk, "The terminal requires you to pull out the card from the card slot", "Термінал вимагає витягнути картку з картоприймача.")]
    RequiresOutCardFromCardSlot = 9047,

    /// <summary>
    /// Операция прервана
    /// </summary> 
    [Description("The operation was interrupted.")]
    [LocalizedDescription(Language.Uk, "Операцію перервано.","Виконання операції на пристрої було перервано.")]
    OperationInterrupted = 9048,

    /// <summary>
    /// Драйвер не используется для протокола
    /// </summary> 
    [Description("Driver not used for protocol")]
    [LocalizedDescription(Language.Uk, "Driver not used for protocol.", "Драйвер не використовується для протоколу.")]
    DriverNotUsedForProtocol = 9049,

    /// <summary>
    /// Выполняется подключение к терминалу
    /// </summary> 
    [Description("Connection in progress")]
    [LocalizedDescription(Language.Uk, "Connection in progress", "Виконується підключення до терміналу. Повторіть операцію трохи пізніше.")]
    ConnectionInProgress = 9050,

    /// <summary>
    /// Соединение с терминалом еще не установлено
    /// </summary> 
    [Description("Connection not established yet")]
    [LocalizedDescription(Language.Uk, "Connection not established yet", "З'єднання з терміналом ще не встановлено. Перевірте параметри підключення до терміналу.")]
    ConnectionNotEstablishedYet = 9051,

    /// <summary>
    /// Нет связи с POS терминалом
    /// </summary> 
    [Description("No connection with POS terminal")]
    [LocalizedDescription(Language.Uk, "No connection with POS terminal", "Відсутній зв'язок з платіжним терміналом. Перевірте підключення терміналу до ПК.")]
    NoConnectionWithPOSTerminal = 9052,
    #endregion

    #region POS responses
    /// <summary>
    /// Транзакция отменена пользователем
    /// </summary> 
    [Description("Transaction canceled by user")]
    [LocalizedDescription(Language.Uk, "Transaction canceled by user", "Операція була перервана користувачем.")]
    TransactionCanceledByUser = 9201,

    /// <summary>
    /// EMV Decline
    /// </summary> 
    [Description("EMV Decline")]
    [LocalizedDescription(Language.Uk, "EMV Decline", "EMV Decline.")]
    EMVDecline = 9202,

    /// <summary>
    /// Журнал транзакций полон. Произведите закрытие смены.
    /// </summary> 
    [Description("Transaction log is full. Need close batch")]
    [LocalizedDescription(Language.Uk, "Transaction log is full. Need close batch", "Переповнений журнал операцій на терміналі. Потрібно закрити банківську зміну на терміналі.")]
    TransactionLogIsFull = 9203,

    /// <summary>
    /// Нет соединения с банком
    /// </summary> 
    [Description("No connection with host")]
    [LocalizedDescription(Language.Uk, "No connection with host", "Відсутній зв'язок з платіжним терміналом." +
        " Перевірте доступність терміналу в локальній мережі та відповідного банківського ПЗ на ньому.")]
    NoConnectionWithHost = 9204,

    /// <summary>
    /// В принтере отсутствует лента
    /// </summary> 
    [Description("No paper in printer")]
    [LocalizedDescription(Language.Uk, "No paper in printer", "Відсутній папір в терміналі. Зверніться до служби підтримки банку.")]
    NoPaperInPrinter = 9205,

    /// <summary>
    /// Ошибка с ключами шифрования
    /// </summary> 
    [Description("Error Crypto keys")]
    [LocalizedDescription(Language.Uk, "Error Crypto keys", "Помилка ключів шифрування. Зверніться до служби підтримки банку.")]
    ErrorCryptoKeys = 9206,

    /// <summary>
    /// Не подключен считыватель карт
    /// </summary> 
    [Description("Card reader is not connected")]
    [LocalizedDescription(Language.Uk, "Card reader is not connected", "Не під'єднаний зчитувач карт. Перевірте, чи під'єднаний зчитувач карт до терміналу." +
        " В разі потреби зверніться в службу підтримки банку.")]
    CardReaderIsNotConnected = 9207,

    /// <summary>
    /// Транзакция была выполнены
    /// </summary> 
    [Description("Transaction is already complete")]
    [LocalizedDescription(Language.Uk, "Transaction is already complete", "Операція на терміналі вже була раніше виконана.")]
    TransactionIsAlreadyComplete = 9208,

    /// <summary>
    /// Ошибка CRC
    /// </summary> 
    [Description("Checksum description")]
    [LocalizedDescription(Language.Uk, "Checksum description", "Виникла помилка контрольної суми. Зверніться в службу підтримки Tallyra.")]
    ChecksumError = 9300,

    /// <summary>
    /// Неверный json формат сообщения
    /// </summary> 
    [Description("Json message format description")]
    [LocalizedDescription(Language.Uk, "Json message format description", "Було отримано невірний формат JSON повідомлення. Зверніться в службу підтримки Tallyra.")]
    JsonFormatError = 9301,

    /// <summary>
    /// Отсутствующие обязательные поля
    /// </summary> 
    [Description("Required fields are missing")]
    [LocalizedDescription(Language.Uk, "Required fields are missing", "Відсутні обов’язкові поля в запиті до терміналу. Зверніться в службу підтримки Tallyra.")]
    RequiredFieldsAreMissing = 9302,

    /// <summary>
    /// Неверный MerchantID
    /// </summary> 
    [Description("Merchant Id is not found")]
    [LocalizedDescription(Language.Uk, "Merchant Id is not found", "Не знайдено торговця з вказаним Merchant ID. " +
        "Перевірте в параметрах підключення до терміналу значення Merchant ID. В разі потреби зверніться до служби підтримки банку.")]
    InvalidMerchant = 9303,

    /// <summary>
    /// Запрещено прерывать любую транзакцию, выполняемую в данный момент
    /// </summary> 
    [Description("Interrupt prohibited")]
    [LocalizedDescription(Language.Uk, "Interrupt prohibited", "Переривання операції заборонене. Очікуйте її завершення.")]
    InterruptProhibited = 9304,

    /// <summary>
    /// Ошибка проверки (PIN, signature)
    /// </summary> 
    [Description("Verification description")]
    [LocalizedDescription(Language.Uk, "Verification description", "Виникла помилка верифікації (ПІН-код, підпису). " +
        "Перевірте ПІН-код. В разі потреби зверніться в службу підтримки банку.")]
    VerificationErrorPIN = 9305,

    /// <summary>
    /// Не установлены ключи
    /// </summary> 
    [Description("Key description")]
    [LocalizedDescription(Language.Uk, "Key description", "На терміналі відсутні ключі. Зверніться до служби підтримки банку.")]
    KeyError = 9306,

    /// <summary>
    /// Была сделана успешная транзакция, но Z-отчет устарел
    /// </summary> 
    [Description("Need Z report")]
    [LocalizedDescription(Language.Uk, "Need Z report", "Потрібно виконати звірку з процесинговим центром банку. Виконайте закриття банківської зміни.")]
    NeedZReport = 9307,

    /// <summary> 
    /// Ошибка чтения карты
    /// </summary> 
    [Description("Card description")]
    [LocalizedDescription(Language.Uk, "Card description", "Виникла помилка зчитування карти. Перевірте картку на ушкодження " +
        "та спробуйте повторити операцію.")]
    CardError = 9308,
    #endregion

    #region PaymentCodes.RC
    /// <summary>
    /// Свяжитесь с банком-эмитентом
    /// </summary> 
    [Description("Contact the issuing bank")]
    [LocalizedDescription(Language.Uk, "Contact the issuing bank", "Потрібно звернутися до банку-емітента.")]
    ContactIssuingBank = 9400,

    /// <summary>
    /// Требуется телефонная авторизация
    /// </summary> 
    [Description("Needs telephone authorisation")]
    [LocalizedDescription(Language.Uk, "Needs telephone authorisation", "Потрібно виконати авторизацію по телефону.")]
    NeedsTelephoneAuthorisation = 9401,

    /// <summary>
    /// Ошибка форматирования
    /// </summary> 
    [Description("Format error")]
    [LocalizedDescription(Language.Uk, "Format error", "Виникла помилка формату.")]
    FormatError = 9402,

    /// <summary>
    /// Изъять карту
    /// </summary> 
    [Description("Retain card")]
    [LocalizedDescription(Language.Uk, "Retain card", "Потрібно утримати карту. Зверніться до служби підтримки банку без інформування покупця.")]
    RetainCard = 9403,

    /// <summary>
    /// Авторизация отклонена
    /// </summary> 
    [Description("Authorisation declined")]
    [LocalizedDescription(Language.Uk, "Authorisation declined", "Авторизація відхилена. Повторіть спробу. В разі потреби зверніться в службу підтримки банку.")]
    AuthorisationDeclined = 9404,

    /// <summary>
    /// Обслуживания с идентификацией
    /// </summary> 
    [Description("Service with identification")]
    [LocalizedDescription(Language.Uk, "Service with identification", "Виконується ослуговувамння з ідентифікацією.")]
    ServiceWithIdentification = 9405,

    /// <summary>
    /// Неверная операция
    /// </summary> 
    [Description("Invalid transaction")]
    [LocalizedDescription(Language.Uk, "Invalid transaction", "Недійсна транзакція.")]
    InvalidTransaction = 9406,

    /// <summary>
    /// Сумма введена неверно
    /// </summary> 
    [Description("The amount was entered incorrectly")]
    [LocalizedDescription(Language.Uk, "The amount was entered incorrectly", "Було неправильно введено суму. Потрібно повторити спробу з вказанням вірної суми.")]
    EnteredIncorrectlyAmount = 9407,

    /// <summary>
    /// Неверная карта
    /// </summary> 
    [Description("Invalid Card")]
    [LocalizedDescription(Language.Uk, "Invalid Card", "Використана недійсна картка.")]
    InvalidCard = 9408,

    /// <summary>
    /// Нет такого эмитента
    /// </summary> 
    [Description("There is no such issuer")]
    [LocalizedDescription(Language.Uk, "There is no such issuer", "Немає такого емітента.")]
    NoSuchIssuer = 9409,

    /// <summary>
    /// Отказ клиента
    /// </summary> 
    [Description("Refusal of the client")]
    [LocalizedDescription(Language.Uk, "Refusal of the client", "Відмова клієнта.")]
    RefusalOfClient = 9410,

    /// <summary>
    /// Ошибка верификации
    /// </summary> 
    [Description("Verification fault")]
    [LocalizedDescription(Language.Uk, "Verification fault", "Виникла помилка перевірки.")]
    VerificationFault = 9411,

    /// <summary>
    /// Нет действий (нет соответствующих данных)
    /// </summary> 
    [Description("No action (data does not match)")]
    [LocalizedDescription(Language.Uk, "No action (data does not match)", "Відсутність дій (не збігаються дані).")]
    NoAction = 9412,

    /// <summary>
    /// Неверный формат
    /// </summary> 
    [Description("Incorrect format")]
    [LocalizedDescription(Language.Uk, "Incorrect format", "Невірний формат.")]
    IncorrectFormat = 9413,

    /// <summary>
    /// Операция выполнена частично
    /// </summary> 
    [Description("Partially completed")]
    [LocalizedDescription(Language.Uk, "Partially completed", "Операцію частково завершено.")]
    PartiallyCompleted = 9414,

    /// <summary>
    /// Срок действия платежного средства истек
    /// </summary> 
    [Description("Card expired")]
    [LocalizedDescription(Language.Uk, "Card expired", "Закінчився строк дії платіжного засобу.")]
    CardExpired = 9415,

    /// <summary>
    /// Позвоните в банк-эмитент
    /// </summary> 
    [Description("Call the issuing bank")]
    [LocalizedDescription(Language.Uk, "Call the issuing bank", "Потрібно зателефонувати до банку-емітента.")]
    CallIssuingBank = 9416,

    /// <summary>
    /// Не осталось попыток ввода PIN-кода
    /// </summary> 
    [Description("There are no more attempts to enter the PIN code")]
    [LocalizedDescription(Language.Uk, "There are no more attempts to enter the PIN code", "Не залишилося спроб введення ПІН-коду.")]
    NoMoreAttemptsEnterPINCode = 9417,

    /// <summary>
    /// Изъять платежное средство (потеря)
    /// </summary> 
    [Description("Remove payment method (lost)")]
    [LocalizedDescription(Language.Uk, "Remove payment method (lost)", "Загублена карта. Потрібно вилучити платіжний засіб.")]
    LostCard = 9418,

    /// <summary>
    /// Украденная карта, изъять
    /// </summary>
    [Description("Stolen Card, pick up")]
    [LocalizedDescription(Language.Uk, "Stolen Card, pick up", "Викрадена карта. Потрібно вилучити платіжний засіб.")]
    StolenCard = 9419,

    /// <summary>
    /// На счету нет средств
    /// </summary>
    [Description("There are insufficient funds on the account")]
    [LocalizedDescription(Language.Uk, "There are insufficient funds on the account", "Недостатньо коштів на рахунку.")]
    InsufficientFundsOnAccount = 9420,

    /// <summary>
    /// Непроверяемый счет
    /// </summary>
    [Description("Non-verifying account")]
    [LocalizedDescription(Language.Uk, "Non-verifying account", "Використовується рахунок, що не перевіряється.")]
    NonVerifyingAccount = 9421,

    /// <summary>
    /// Неправильный PIN-код
    /// </summary>
    [Description("Incorrect PIN code")]
    [LocalizedDescription(Language.Uk, "Incorrect PIN code", "Введено невірний ПІН-код.")]
    IncorrectPINCode = 9422,

    /// <summary>
    /// Транзакция по платежному средству не допускается
    /// </summary>
    [Description("Transaction by means of payment is not allowed")]
    [LocalizedDescription(Language.Uk, "Transaction by means of payment is not allowed", "Транзакцію за платіжним засобом не дозволено.")]
    TransactionMeansOfPaymentIsNotAllowed = 9423,

    /// <summary>
    /// Превышен лимит снятия наличных
    /// </summary>
    [Description("The withdrawal limit has been exceeded")]
    [LocalizedDescription(Language.Uk, "The withdrawal limit has been exceeded", "Перевищено ліміт зняття коштів.")]
    WithdrawalLimitHasBeenExceeded = 9424,

    /// <summary>
    /// Запрещённый платежное средство
    /// </summary>
    [Description("Prohibited means of payment")]
    [LocalizedDescription(Language.Uk, "Prohibited means of payment", "Заборонений платіжний засіб.")]
    ProhibitedMeansOfPayment = 9425,

    /// <summary>
    /// Превышен лимит операций по счету
    /// </summary>
    [Description("The account transaction limit has been exceeded")]
    [LocalizedDescription(Language.Uk, "The account transaction limit has been exceeded", "Перевищено ліміт операцій за рахунком.")]
    AccountTransactionLimitHasBeenExceeded = 9426,

    /// <summary>
    /// Свяжитесь с банком-эквайером
    /// </summary>
    [Description("Contact the acquiring bank")]
    [LocalizedDescription(Language.Uk, "Contact the acquiring bank", "Потрібно зв'язатися з банком-еквайрером.")]
    ContactAcquiringBank = 9427,

    /// <summary>
    /// Платежное средство изъято в банкомате
    /// </summary>
    [Description("The means of payment was withdrawn from the ATM")]
    [LocalizedDescription(Language.Uk, "The means of payment was withdrawn from the ATM", "Платіжний засіб вилучено в банкоматі.")]
    MeansOfPaymentWasWithdrawnFromATM = 9428,

    /// <summary>
    /// Ответ получен слишком поздно
    /// </summary>
    [Description("Answer received too late")]
    [LocalizedDescription(Language.Uk, "Answer received too late", "Занадто пізно одержано відповідь.")]
    AnswerReceivedTooLate = 9429,

    /// <summary>
    /// Исходное сообщение не найдено
    /// </summary>
    [Description("Previous message not found")]
    [LocalizedDescription(Language.Uk, "Previous message not found", "Попереднє повідомлення не знайдено.")]
    PreviousMessageNotFound = 9430,

    /// <summary>
    /// Данные не совпадают с исходными
    /// </summary>
    [Description("The data does not match the original")]
    [LocalizedDescription(Language.Uk, "The data does not match the original", "Дані не збігаються з оригіналом.")]
    DataDoesNotMatchOriginal = 9431,

    /// <summary>
    /// Ошибка в шифре PIN-кода
    /// </summary>
    [Description("Error in PIN code cipher")]
    [LocalizedDescription(Language.Uk, "Error in PIN code cipher", "Помилка в шифрі ПІН-коду.")]
    ErrorInPINCodeCipher = 9432,

    /// <summary>
    /// Неверный CVV
    /// </summary>
    [Description("Invalid CVV")]
    [LocalizedDescription(Language.Uk, "Invalid CVV", "Введено неправильний CVV.")]
    InvalidCVV = 9433,

    /// <summary>
    /// Нет причин для отказа
    /// </summary>
    [Description("No reason to refuse")]
    [LocalizedDescription(Language.Uk, "No reason to refuse", "Немає причини для відмови.")]
    NoReasonToRefuse = 9434,

    /// <summary>
    /// Нет связи с банком-эмитентом
    /// </summary>
    [Description("There is no connection with the issuing bank")]
    [LocalizedDescription(Language.Uk, "There is no connection with the issuing bank", "Немає зв'язку з банком-емітентом.")]
    NoConnectionWithIssuingBank = 9435,

    /// <summary>
    /// Неудачный запрос
    /// </summary>
    [Description("Request failed")]
    [LocalizedDescription(Language.Uk, "Request failed", "Невдалий запит.")]
    RequestFailed = 9436,

    /// <summary>
    /// Дублирование передачи
    /// </summary>
    [Description("Transmission duplication")]
    [LocalizedDescription(Language.Uk, "Transmission duplication", "Дублювання передачі.")]
    TransmissionDuplication = 9437,

    /// <summary>
    /// Ошибка системы
    /// </summary>
    [Description("System description")]
    [LocalizedDescription(Language.Uk, "System description", "Помилка системи.")]
    SystemError = 9499,
    #endregion

    #region PaymentCodes.Nayax
    /// <summary>
    /// Ошибка пакета данных
    /// </summary>
    [Description("Data packet error")]
    [LocalizedDescription(Language.Uk, "Data packet error", "Отримано некоректний пакет даних.")]
    DataPacketError = 9500,

    /// <summary>
    /// Свяжитесь с эмитентом карточки
    /// </summary>
    [Description("Contact card issuer")]
    [LocalizedDescription(Language.Uk, "Contact card issuer", "Зверніться до емітента картки.")]
    ContactCardIssuer = 9501,

    /// <summary>
    /// Выберите счет
    /// </summary>
    [Description("Select account")]
    [LocalizedDescription(Language.Uk, "Select account", "Виберіть обліковий запис.")]
    SelectAccount = 9502,

    /// <summary>
    /// Внешний отказ
    /// </summary>
    [Description("External decline")]
    [LocalizedDescription(Language.Uk, "External decline", "Зовнішня відмова.")]
    ExternalDecline = 9503,

    /// <summary>
    /// Внешний отказ (особый)
    /// </summary>
    [Description("External decline special")]
    [LocalizedDescription(Language.Uk, "External decline special", "Зовнішня відмова (особливо).")]
    ExternalDeclineSpecial = 9504,

    /// <summary>
    /// Частичное одобрение
    /// </summary>
    [Description("Partial approval")]
    [LocalizedDescription(Language.Uk, "Partial approval", "Часткове затвердження.")]
    PartialApproval = 9505,

    /// <summary>
    /// Превышен лимит продавца
    /// </summary>
    [Description("Merchant limit exceeded")]
    [LocalizedDescription(Language.Uk, "Merchant limit exceeded", "Ліміт продавця перевищено. Звернуться до служби підтримки банку.")]
    MerchantLimitExceeded = 9506,

    /// <summary>
    /// Неверный трек 2
    /// </summary>
    [Description("Invalid track 2")]
    [LocalizedDescription(Language.Uk, "Invalid track 2", "Недійсний трек 2.")]
    InvalidTrack2 = 9507,

    /// <summary>
    /// Закрытый счет
    /// </summary>
    [Description("Closed account")]
    [LocalizedDescription(Language.Uk, "Closed account", "Закритий рахунок. Звернуться до служби підтримки банку.")]
    ClosedAccount = 9508,

    /// <summary>
    /// Заблокировано, используется в первый раз или временно заблокировано
    /// </summary>
    [Description("Blocked, first used or temporarily blocked")]
    [LocalizedDescription(Language.Uk, "Blocked, first used or temporarily blocked", "Заблоковано, використано вперше або тимчасово заблоковано.")]
    BlockedFirstUsedTemporarilyBlocked = 9509,

    /// <summary>
    /// Выберите счет
    /// </summary>
    [Description("Select bill")]
    [LocalizedDescription(Language.Uk, "Select bill", "Виберіть рахунок.")]
    SelectBill = 9510,

    /// <summary>
    /// Требуется PIN
    /// </summary>
    [Description("PIN required")]
    [LocalizedDescription(Language.Uk, "PIN required", "Потрібен PIN-код.")]
    PinRequired = 9511,

    /// <summary>
    /// Требуется дополнительная проверка подлинности клиента / эквайер должен запросить SCA
    /// </summary>
    [Description("Additional customer authentication required / acquirer is required to request SCA")]
    [LocalizedDescription(Language.Uk, "Additional customer authentication required / acquirer is required to request SCA", "Потрібна додаткова автентифікація клієнта/еквайєра.")]
    AdditionalAuthenticationRequired = 9512,

    /// <summary>
    /// Слабый PIN
    /// </summary>
    [Description("Weak PIN")]
    [LocalizedDescription(Language.Uk, "Weak PIN", "Слабкий PIN-код.")]
    WeakPin = 9513,

    /// <summary>
    /// Неверный PIN, разрешен повторный ввод
    /// </summary>
    [Description("Invalid PIN, re-enters allowed")]
    [LocalizedDescription(Language.Uk, "Invalid PIN, re-enters allowed", "Недійсний PIN-код, повторне введення дозволено.")]
    InvalidPinReentersAllowed = 9514,

    /// <summary>
    /// Неподходящая транзакция / счет
    /// </summary>
    [Description("Ineligible transaction/account")]
    [LocalizedDescription(Language.Uk, "Ineligible transaction/account", "Невідповідна транзакція/рахунок.")]
    IneligibleTransactionAccount = 9515,

    /// <summary>
    /// Транзакция не поддерживается
    /// </summary>
    [Description("Transaction not supported")]
    [LocalizedDescription(Language.Uk, "Transaction not supported", "Транзакція не підтримується.")]
    TransactionNotSupported = 9516,

    /// <summary>
    /// Неверный код обработки
    /// </summary>
    [Description("Invalid processing code")]
    [LocalizedDescription(Language.Uk, "Invalid processing code", "Недійсний код обробки.")]
    InvalidProcessingCode = 9517,

    /// <summary>
    /// Превышен предел использования
    /// </summary>
    [Description("Uses limit exceeded")]
    [LocalizedDescription(Language.Uk, "Uses limit exceeded", "Ліміт використання перевищено.")]
    UsesLimitExceeded = 9518,

    /// <summary>
    /// Исходный запрос не найден
    /// </summary>
    [Description("Original request not found")]
    [LocalizedDescription(Language.Uk, "Original request not found", "Оригінальний запит не знайдено.")]
    OriginalRequestNotFound = 9519,

    /// <summary>
    /// Плохой CVV2
    /// </summary>
    [Description("Bad CVV2")]
    [LocalizedDescription(Language.Uk, "Bad CVV2", "Поганий CVV2.")]
    BadCVV2 = 9520,

    /// <summary>
    /// Неверный формат информационного поля клиента
    /// </summary>
    [Description("Wrong format of customer information field")]
    [LocalizedDescription(Language.Uk, "Wrong format of customer information field", "Неправильний формат поля інформації про клієнта.")]
    WrongCustomerInformationFormat = 9521,

    /// <summary>
    /// Код предоплаты не найден
    /// </summary>
    [Description("Prepaid Code not found")]
    [LocalizedDescription(Language.Uk, "Prepaid Code not found", "Код передоплати не знайдено.")]
    PrepaidCodeNotFound = 9522,

    /// <summary>
    /// Запрос подтверждения клиента
    /// </summary>
    [Description("Customer confirmation requested")]
    [LocalizedDescription(Language.Uk, "Customer confirmation requested", "Потрібне підтвердження клієнта.")]
    CustomerConfirmationRequested = 9523,

    /// <summary>
    /// Неверный идентификатор терминала
    /// </summary>
    [Description("Invalid terminal id")]
    [LocalizedDescription(Language.Uk, "Invalid terminal id", "Недійсний ідентифікатор терміналу.")]
    InvalidTerminalId = 9524,

    /// <summary>
    /// Назначение недоступно
    /// </summary>
    [Description("Destination not available")]
    [LocalizedDescription(Language.Uk, "Destination not available", "Пункт призначення недоступний.")]
    DestinationNotAvailable = 9525,

    /// <summary>
    /// Ошибка маршрутизации
    /// </summary>
    [Description("Routing Error")]
    [LocalizedDescription(Language.Uk, "Routing Error", "Помилка маршрутизації.")]
    RoutingError = 9526,

    /// <summary>
    /// Ошибка согласования, должна начаться пакетная выгрузка
    /// </summary>
    [Description("Reconcile error, should start Batch Upload")]
    [LocalizedDescription(Language.Uk, "Reconcile error, should start Batch Upload", "Помилка узгодження, має початися пакетне завантаження.")]
    ReconcileError = 9527,

    /// <summary>
    /// Одобрено картой
    /// </summary>
    [Description("Approved by card offline")]
    [LocalizedDescription(Language.Uk, "Approved by card offline", "Схвалено карткою офлайн.")]
    ApprovedOfflineByCard = 9528,

    /// <summary>
    /// Одобрено карта оффлайн по голосовому направлению
    /// </summary>
    [Description("Approved by card offline by VOICE REFERRAL")]
    [LocalizedDescription(Language.Uk, "Approved by card offline by VOICE REFERRAL", "Схвалено картою офлайн при VOICE REFFERAL.")]
    ApprovedOfflineByCardVoiceReferral = 9529,

    /// <summary>
    /// Одобрена картой оффлайн (нет соединения с процессингом)
    /// </summary>
    [Description("Approved by card offline (no connection with processing)")]
    [LocalizedDescription(Language.Uk, "Approved by card offline (no connection with processing)", "Схвалено карткою офлайн (немає зв'язку з процесингом).")]
    ApprovedOfflineNoConnection = 9530,

    /// <summary>
    /// Ошибка до генерации первой криптограммы
    /// </summary>
    [Description("An error before the generation of the first cryptogram")]
    [LocalizedDescription(Language.Uk, "An error before the generation of the first cryptogram", "Помилка до генерації першої криптограми.")]
    ErrorBeforeFirstCryptogramGeneration = 9531,

    /// <summary>
    /// Ошибка при генерации первой криптограммы по VOICE REFFERAL
    /// </summary>
    [Description("Error during generation of the first cryptogram at VOICE REFERRAL")]
    [LocalizedDescription(Language.Uk, "Error during generation of the first cryptogram at VOICE REFERRAL", "Помилка при генерації першої криптограми при VOICE REFFERAL.")]
    ErrorDuringFirstCryptogramGeneration = 9532,

    /// <summary>
    /// Ошибка обслуживания (нет соединения с процессингом)
    /// </summary>
    [Description("Service error (no connection with processing)")]
    [LocalizedDescription(Language.Uk, "Service error (no connection with processing)", "Помилка обслуговування (немає зв'язку з процесингом).")]
    ServiceErrorNoConnection = 9533,

    /// <summary>
    /// Ошибка —невозможно получить номер цикла
    /// </summary>
    [Description("Error - unable to get cycle number")]
    [LocalizedDescription(Language.Uk, "Error - unable to get cycle number", "Помилка - неможливо отримати номер циклу.")]
    ErrorCannotGetCycleNumber = 9534,

    /// <summary>
    /// Карта отказала в первой криптограмме оффлайн
    /// </summary>
    [Description("Card declined first cryptogram offline")]
    [LocalizedDescription(Language.Uk, "Card declined first cryptogram offline", "Відмовлено карткою офлайн перша криптограма.")]
    DeclinedOfflineFirstCryptogram = 9535,

    /// <summary>
    /// Карта отказала в ходе VOICE REFFERAL
    /// </summary>
    [Description("Card declined during VOICE REFERRAL")]
    [LocalizedDescription(Language.Uk, "Card declined during VOICE REFERRAL", "Відмовлено картою під час VOICE REFFERAL.")]
    DeclinedDuringVoiceReferral = 9536,

    /// <summary>
    /// Карта отказала в второй криптограмме оффлайн
    /// </summary>
    [Description("Card refused offline second cryptogram")]
    [LocalizedDescription(Language.Uk, "Card refused offline second cryptogram", "Відмовлено картою офлайн друга криптограма.")]
    DeclinedOfflineSecondCryptogram = 9537,
    #endregion

    #region PaymentCodes
    /// <summary>
    /// Не хонорить
    /// </summary>
    [Description("Do not honour")]
    [LocalizedDescription(Language.Uk, "Do not honour", "Не сплаченко(\"зазвичай проблема повязана з обмеженнями картки покупця\").")]
    DoNotHonour = 9600,

    /// <summary>
    /// Уважительно с Опознанием
    /// </summary>
    [Description("Honour with identification")]
    [LocalizedDescription(Language.Uk, "Honour with identification", "Потрібно провести ідентифікацію.")]
    HonourWithIdentification = 9601,

    /// <summary>
    /// Одобрено для частичной суммы
    /// </summary>
    [Description("Approved for partial amount")]
    [LocalizedDescription(Language.Uk, "Approved for partial amount", "Погоджено для часткової суми.")]
    ApprovedPartialAmount = 9602,

    /// <summary>
    /// Одобреный (ВИП)
    /// </summary>
    [Description("Approved (VIP)")]
    [LocalizedDescription(Language.Uk, "Approved (VIP)", "Погоджено (VIP).")]
    ApprovedVIP = 9603,

    /// <summary>
    /// Неверный номер карты
    /// </summary>
    [Description("Invalid card number")]
    [LocalizedDescription(Language.Uk, "Invalid card number", "Невірний номер карти.")]
    InvalidCardNumber = 9604,

    /// <summary>
    /// Одобрение обновление Трэк 3
    /// </summary>
    [Description("Approved, update track 3")]
    [LocalizedDescription(Language.Uk, "Approved, update track 3", "Погоджено, оновіть track 3.")]
    ApprovedUpdateTrack3 = 9605,

    /// <summary>
    /// Описание исключения
    /// </summary>
    [Description("Exception description")]
    [LocalizedDescription(Language.Uk, "Exception description", "Загальна помилка. Зверніться в службу підтримки Tallyra.")]
    Exception = 9999
    #endregion
}
