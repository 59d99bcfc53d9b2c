using System;
using System.Net.Http;

namespace CommonClasses.SystemErrors
{
    /// <summary>
    /// Numeric codes are explicit because they leave the process with errors; never renumber them.
    /// Codes 1 to 12 mirror .NET exception types, 30000 and above cover socket failures, and 99998
    /// and 99999 are catch-alls. Message and solution texts are read from the Localize attributes
    /// per language.
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// Атомарная и системная ошибки({Message})
        /// ArgumentNullException	                    Некорректный параметр, установленный в null.
        [LocalizeMessage("ua='Аргумент не може бути null'", "en='Argument cannot be null'")]
        ArgumentNullException = 1,

        /// <summary>
        /// Атомарная и системная ошибки({Message})
        /// ArgumentOutOfRangeException	                Некорректный параметр, установленный за пределами действительного диапазона значений.
        [LocalizeMessage("ua='Аргумент виходить за межі діапазону'", "en='Argument is out of range'")]
        ArgumentOutOfRangeException = 2,

        /// <summary>
        /// Атомарная и системная ошибки({Message})
        /// ArgumentException	                        Ошибка, обнаруживаемая вызывающей программой, когда один из её аргументов имеет недопустимое значение.
        [LocalizeMessage("ua='Некоректний аргумент'", "en='Invalid argument'")]
        ArgumentException = 3,

        /// <summary>
        /// Ошибка ввода-вывода
        /// ({Message})
        /// </summary>
        [LocalizeMessage("ua='Помилка вводу/виводу'", "en='Input/output error'")]
        [LocalizeSolution("ua='Перевірте доступність ресурсу'", "en='Check the resource availability'")]
        IOException = 4,

        /// <summary>
        /// JsonReaderException	                        Ошибка, которая возникает при чтении JSON.
        /// ({Message})
        /// </summary>
        [LocalizeMessage("ua='Помилка JSON при читанні'", "en='JSON reading error'")]
        JsonReaderException = 5,

        /// <summary>
        /// JsonException	                            Общий класс исключений для работы с JSON.
        /// ({Message})
        /// </summary>
        [LocalizeMessage("ua='Загальна помилка JSON'", "en='General JSON error'")]
        JsonException = 6,

        /// <summary>
        /// Атомарная и системная ошибки({Message})
        /// NotSupportedException	                    Исключение, возникающее, когда возможность не поддерживается.
        [LocalizeMessage("ua='Операція не підтримується'", "en='Operation not supported'")]
        NotSupportedException = 7,

        /// <summary>
        /// Атомарная и системная ошибки
        /// ObjectDisposedException                     Доступ к удаленному объекту.
        [LocalizeMessage("ua='Об\'єкт було видалено'", "en='Object has been disposed'")]
        ObjectDisposedException = 8,

        /// <summary>
        /// Атомарная и системная ошибки({Message})
        /// InvalidOperationException	                Вызов метода, который не подходит для объекта в его текущем состоянии.
        [LocalizeMessage("ua='Недопустима операція'", "en='Invalid operation'")]
        InvalidOperationException = 9,

        /// <summary>
        /// TimeoutException	                        Исключение, которое возникает, когда истекает интервал времени, 
        /// отведённый для выполнения операции системой.
        /// ({Message})
        /// </summary
        [LocalizeMessage("ua='Перевищено час очікування'", "en='Timeout exceeded'")]
        TimeoutException = 10,

        /// <summary>
        /// UnauthorizedAccessException                 Исключение, возникающее, когда операционная система отказывает в доступе 
        /// из-за ошибки ввода-вывода или конкретного типа ошибки безопасности.
        /// </summary>
        [LocalizeMessage("ua='Доступ заборонений'", "en='Access denied'")]
        [LocalizeSolution("ua='Перевірте права доступу'", "en='Check access permissions'")]
        UnauthorizedAccessException = 11,

        /// <summary>
        /// COMException	                            ошибка при звонке COM
        /// </summary
        [LocalizeMessage("ua='Помилка COM-виклику'", "en='COM call error'")]
        [LocalizeSolution("ua='Перевірте налаштування COM'", "en='Check COM configuration'")]
        COMException = 12,

        /// <summary>
        /// Ошибка сокетного соединения
        /// Socket actively refused
        /// </summary>
        [LocalizeMessage("ua='Помилка підключення'", "en='Connection error'")]
        [LocalizeSolution("ua='Перевірте з’єднання'", "en='Check the connection'")]
        SocketException_ConnectionRefused = 30000,

        /// <summary>
        /// Ошибка сокетного соединения
        /// HostNotFound
        /// </summary>
        [LocalizeMessage("ua='Хост не знайдено'", "en='Host not found'")]
        [LocalizeSolution("ua='Перевірте ім’я хоста'", "en='Verify the host name'")]
        SocketException_HostNotFound = 30001,

        /// <summary>
        /// Ошибка сокетного соединения
        /// HostUnreachable
        /// </summary>
        [LocalizeMessage("ua='Хост недоступний'", "en='Host unreachable'")]
        [LocalizeSolution("ua='Перевірте мережеві налаштування'", "en='Check network settings'")]
        SocketException_HostUnreachable = 30002,

        /// <summary>
        /// Ошибка сокетного соединения
        /// NetworkUnreachable
        /// </summary>
        [LocalizeMessage("ua='Мережа недоступна'", "en='Network unreachable'")]
        [LocalizeSolution("ua='Перевірте налаштування мережі'", "en='Check network configuration'")]
        SocketException_NetworkUnreachable = 30003,

        /// <summary>
        /// Ошибка сокетного соединения
        /// TimedOut
        /// </summary>
        [LocalizeMessage("ua='Час очікування вичерпано'", "en='Operation timed out'")]
        [LocalizeSolution("ua='Перевірте з’єднання'", "en='Verify connection and retry'")]
        SocketException_TimedOut = 30004,

        /// <summary>
        /// Ошибка сокетного соединения
        /// Generic
        /// </summary>
        [LocalizeMessage("ua='Загальна помилка сокету'", "en='General socket error'")]
        [LocalizeSolution("ua='Перевірте мережеві налаштування та статус сервера'", "en='Check network settings and server status'")]
        SocketException_Exception = 30005,

        /// <summary>
        /// Ошибка выполнения
        /// </summary>
        [LocalizeMessage("ua='Помилка виконання'", "en='Execution error'")]
        [LocalizeSolution("ua='Зверніться до підтримки або перевірте журнал подій'", "en='Contact support or check event logs'")]
        ExecutionError = 99998,

        /// <summary>
        /// Неизвестная ошибка
        /// </summary>
        [LocalizeMessage("ua='Невідома помилка'", "en='Unknown error'")]
        [LocalizeSolution("ua='Зверніться до підтримки або перевірте журнал подій'", "en='Contact support or check event logs'")]
        Unknown = 99999
    }
}
