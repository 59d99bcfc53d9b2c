using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using CommonClasses.Devices.StatusesAttribute;

namespace POSServer.ScalesServer
{
    /// <summary>
    /// Serialized by member name through System.Text.Json, so the names, not the numbers, go over
    /// the wire; renaming breaks clients.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ScaleStatuses
    {
        /// <summary>
        /// Description: Немає коду
        /// </summary>
        [DescriptionAdditional("[ua]=Відсутній код виконання операції. Зверніться в службу підтримки Checkbox.")]
        [Description("None")]
        None = 0,

        /// <summary>
        /// Only Success means the operation worked; None (zero) is the unset default and counts as
        /// a missing result code.
        /// </summary>
        [DescriptionAdditional("[ua]=Операція виконана успішно.")]
        [Description("Success")]
        Success = 1,

        /// <summary>
        /// Description: Загальна помилка вводу-виводу
        /// </summary>
        [DescriptionAdditional("[ua]=Загальна помилка вводу-виводу.")]
        [Description("Input/Output exception")]
        IOException = 1000,

        /// <summary>
        /// Numbers are grouped by range: 0 and 1 are general outcomes, 1000s are transport I/O
        /// failures, 9000s are service and device errors, and 9999 is the catch-all for exceptions.
        /// Add new codes inside the matching range.
        /// </summary>
        [DescriptionAdditional("[ua]=Помилка вводу-виводу. Перевірте, чи не втрачений зв'язок з пристроєм.")]
        [Description("Input/Output exception")]
        IOExceptionTerminal = 1001,

        /// <summary>
        /// Sits in the 1000 range beside the I/O codes, apart from NetworkUnreachable and
        /// HostNotFound in the 9000 range, so callers that test by range treat it as transport I/O.
        /// </summary>
        [DescriptionAdditional("[ua]=Виникла помилка підключення до мережевого пристрою. Перевірте його IP-адресу та доступність в мережі.")]
        [Description("Host unreachable")]
        HostUnreachable = 1002,

        /// <summary>
        /// Description: Отримано пусте значення даних
        /// </summary>
        [DescriptionAdditional("[ua]=Отримано пусте значення даних.")]
        [Description("Value is null")]
        ValueIsNullOrEmpty = 9000,

        /// <summary>
        /// Description: Драйвер не зареєстрований
        /// </summary>
        [DescriptionAdditional("[ua]=Драйвер не зареєстрований. Потрібно зареєструвати драйвер для роботи з пристроєм.")]
        [Description("Driver not registered")]
        DriverNotRegistered = 9001,

        /// <summary>
        /// Description: Вказано помилковий ідентифікатор пристрою
        /// </summary>
        [DescriptionAdditional("[ua]=Вказано помилковий ідентифікатор пристрою. Перевірте налаштування фронт-системи і вкажіть вірний ідентифікатор пристрою, який зареєстрований в ScalesLink.")]
        [Description("Device ID not found")]
        DeviceIdNotFound = 9002,

        /// <summary>
        /// Description: Відсутні налаштування підключення до пристрою
        /// </summary>
        [DescriptionAdditional("[ua]=Відсутні налаштування підключення до пристрою. Перевірте, чи вірно передається ідентифікатор пристрою.")]
        [Description("Device config not found")]
        DeviceConfigNotFound = 9003,

        /// <summary>
        /// Description: Виникла помилка при збережені налаштувань підключення до пристрою
        /// </summary>
        [DescriptionAdditional("[ua]=Виникла помилка при збережені налаштувань підключення до пристрою. Спробуйте повторити спробу.")]
        [Description("Device configuration is not saved")]
        DeviceConfigurationIsNotSaved = 9004,

        /// <summary>
        /// Description: Передано помилкове значення моделі пристрою
        /// </summary>
        [DescriptionAdditional("[ua]=Передано помилкове значення моделі пристрою. Перевірте параметри запиту.")]
        [Description("Device is not supported")]
        DeviceNotSupported = 9005,

        /// <summary>
        /// Description: Виникла спроба виклику команди, яка не підтримується
        /// </summary>
        [DescriptionAdditional("[ua]=Виникла спроба виклику команди, яка не підтримується. Перевірте назву команди, яку відправляєте на сервер.")]
        [Description("The method is not supported")]
        MethodIsNotSupported = 9006,

        /// <summary>
        /// Description: Пристрій не під'єднаний
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій не під'єднаний. Перевірте з'єднання з пристроєм.")]
        [Description("The device is not connected")]
        DeviceNotConnected = 9007,

        /// <summary>
        /// Description: Помилка виконання операції на пристрої
        /// </summary>
        [DescriptionAdditional("[ua]=Помилка виконання операції на пристрої.")]
        [Description("Command execution description")]
        CommandExecutionError = 9008,

        /// <summary>
        /// Description: Пристрій вже зайнятий виконанням команди
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій вже зайнятий виконанням команди. Потрібно зачекати декілька секунд та повторити спробу.")]
        [Description("Device is busy")]
        DeviceBusy = 9009,

        /// <summary>
        /// Description: Не вдалося ініціалізувати модуль роботи з пристроєм
        /// </summary>
        [DescriptionAdditional("[ua]=Не вдалося ініціалізувати модуль роботи з пристроєм. Зверніться в службу підтримки Checkbox.")]
        [Description("Device manager is not initialized")]
        DeviceManagerIsNotInitialized = 9010,

        /// <summary>
        /// Description: Виникла помилка під час встановлення драйвера
        /// </summary>
        [DescriptionAdditional("[ua]=Виникла помилка під час встановлення драйвера. Перевірте дозволи користувача на встановлення драйверів.")]
        [Description("Driver not installed")]
        DriverNotInstalled = 9011,

        /// <summary>
        /// Description: Пристрій не знайдено
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій не знайдено. Перевірте підключення пристрою до ПК чи локальної мережі.")]
        [Description("Device not found")]
        DeviceNotFound = 9012,

        /// <summary>
        /// Description: Пристрій відхилив з'єднання
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій відхилив з'єднання. Перевірте параметри підключення до пристрою.")]
        [Description("Connection refused")]
        ConnectionRefused = 9013,

        /// <summary>
        /// Description: Не вдалося під'єднатися до пристрою
        /// </summary>
        [DescriptionAdditional("[ua]=Не вдалося під'єднатися до пристрою. Перевірте параметри підключення до пристрою.")]
        [Description("Host not found")]
        HostNotFound = 9014,

        /// <summary>
        /// Description: Не можливо досягти мережі або хоста
        /// </summary>
        [DescriptionAdditional("[ua]=Не можливо досягти мережі або хоста. Перевірте доступність пристрою в мережі.")]
        [Description("Network unreachable")]
        NetworkUnreachable = 9015,

        /// <summary>
        /// Description: Вичерпано час очікування відповіді від пристрою
        /// </summary>
        [DescriptionAdditional("[ua]=Вичерпано час очікування відповіді від пристрою. Перевірте параметри підключення до пристрою та сам пристрій.")]
        [Description("Timed out")]
        TimedOut = 9016,

        /// <summary>
        /// Description: Виникла помилка підключення до пристрою через USB/COM з'єднання
        /// </summary>
        [DescriptionAdditional("[ua]=Виникла помилка підключення до пристрою через USB/COM з'єднання. Перевірте налаштування порту в операційній системі.")]
        [Description("Error opening COM port")]
        ErrorOpenComPort = 9017,

        /// <summary>
        /// Description: Виникла помилка при спробі відкриття COM порту
        /// </summary>
        [DescriptionAdditional("[ua]=Виникла помилка при спробі відкриття COM порту.")]
        [Description("Need to open COM port")]
        NeedOpenComPort = 9018,

        /// <summary>
        /// Description: Відсутній доступ до COM-порта
        /// </summary>
        [DescriptionAdditional("[ua]=Відсутній доступ до COM-порта. Перевірте, чи порт не зайнятий іншою програмою.")]
        [Description("Unauthorized access")]
        UnauthorizedAccess = 9019,

        /// <summary>
        /// Description: Помилка вводу-виводу при роботі з COM-портом
        /// </summary>
        [DescriptionAdditional("[ua]=Помилка вводу-виводу при роботі з COM-портом. Перевірте кабель, яким пристрій під'єднаний до ПК.")]
        [Description("Input/Output description")]
        InputOutputError = 9020,

        /// <summary>
        /// Description: Неправильно вказані параметри
        /// </summary>
        [DescriptionAdditional("[ua]=Неправильно вказані параметри.")]
        [Description("Argument description")]
        ArgumentError = 9021,

        /// <summary>
        /// Description: Пристрій не підтримує даний тип підключення
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій не підтримує даний тип підключення.")]
        [Description("The type of connect is not supported")]
        TypeOfConnectIsNotSupported = 9022,

        /// <summary>
        /// Description: Протокол не підтримується
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій не підтримує поточний тип протоколу.")]
        [Description("The protocol is not supported")]
        ProtocolIsNotSupported = 9023,

        /// <summary>
        /// Description: Невідомий код відповіді
        /// </summary>
        [DescriptionAdditional("[ua]=Пристрій повернув невідомий раніше код відповіді. Зверніться в службу підтримки Checkbox.")]
        [Description("The result code is unknown")]
        ResultCodeIsUnknown = 9024,

        /// <summary>
        /// Description: Загальна помилка
        /// </summary>
        [DescriptionAdditional("[ua]=Загальна помилка. Зверніться в службу підтримки Checkbox.")]
        [Description("Error")]
        Error = 9025,

        /// <summary>
        /// Description: Виникла помилка при перетовренні JSON тіла в об'єкт
        /// </summary>
        [DescriptionAdditional("[ua]=Було отримано невірний формат JSON повідомлення. Зверніться в службу підтримки Checkbox.")]
        [Description("Json message format description")]
        JsonFormatError = 9026,

        /// <summary>
        /// Description: Загальна помилка
        /// </summary>
        [DescriptionAdditional("[ua]=Загальна помилка. Зверніться в службу підтримки Checkbox.")]
        [Description("Exception description")]
        Exception = 9999
    }
}
