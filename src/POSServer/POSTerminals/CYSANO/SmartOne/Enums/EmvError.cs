using System.ComponentModel;
using CommonClasses;
using CommonClasses.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace POSServer.POSTerminals.CYSANO.SmartOne.Enums
{
    /// <summary>
    /// Типи помилок, які повертаються у відповіді при неуспішній операції з чіп-карткою.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EmvError
    {
        /// <summary>
        /// Відмова в операції (наприклад, карта заблокована, ліміти перевищено, невірний PIN-код).
        /// </summary>
        [Description("The transaction was declined by the terminal or bank.")]
        [LocalizedDescription(Language.En, "Declined", "The transaction was declined by the terminal or bank.")]
        [LocalizedDescription(Language.Uk, "Відхилено", "Транзакцію відхилено терміналом або банком.")]
        DECLINED = 0,

        /// <summary>
        /// На картці відсутній сумісний з терміналом платіжний додаток.
        /// </summary>
        [Description("No compatible EMV application was found on the card.")]
        [LocalizedDescription(Language.En, "No EMV App", "No compatible EMV application (e.g. VISA, MasterCard) was found on the card.")]
        [LocalizedDescription(Language.Uk, "Немає EMV додатку", "На картці не знайдено жодного сумісного EMV-додатку (наприклад, VISA, MasterCard).")]
        NO_APP = 1,

        /// <summary>
        /// Транзакцію скасовано користувачем (натиснуто Cancel, вийнято карту).
        /// </summary>
        [Description("The user canceled the transaction.")]
        [LocalizedDescription(Language.En, "Cancelled by user", "The user canceled the transaction (clicked 'Cancel' or removed the card).")]
        [LocalizedDescription(Language.Uk, "Скасовано користувачем", "Користувач скасував транзакцію (натиснув 'Cancel' або забрав картку).")]
        CANCELLED_BY_USER = 2,

        /// <summary>
        /// Транзакцію завершено достроково через внутрішню помилку терміналу.
        /// </summary>
        [Description("The transaction was terminated prematurely.")]
        [LocalizedDescription(Language.En, "The transaction terminated", "The transaction was terminated prematurely due to an internal error or sequence violation.")]
        [LocalizedDescription(Language.Uk, "Транзакцію перервано", "Транзакцію достроково завершено через внутрішню помилку або порушення послідовності.")]
        TERMINATED = 3,

        /// <summary>
        /// Помилка зчитування даних з картки (чутливість, недостатнє заживлення тощо).
        /// </summary>
        [Description("Unable to read card data.")]
        [LocalizedDescription(Language.En, "Read card error", "Unable to read card data (contact or contactless).")]
        [LocalizedDescription(Language.Uk, "Помилка зчитування картки", "Не вдалося зчитати дані з картки (контакт або безконтакт).")]
        READ_CARD_FAILED = 4,

        /// <summary>
        /// Обмеження на використання карти (тип операції або схема карти заборонені банком).
        /// </summary>
        [Description("Operation prohibited for this card or transaction type.")]
        [LocalizedDescription(Language.En, "Not allowed", "The operation is prohibited for this card or transaction type.")]
        [LocalizedDescription(Language.Uk, "Заборонено", "Виконання операції заборонено для даної картки або типу транзакції.")]
        SERVICE_NOT_ALLOWED = 5,

        /// <summary>
        /// Сплив час очікування вставлення картки або прикладання безконтактної картки.
        /// </summary>
        [Description("Card insertion timeout expired.")]
        [LocalizedDescription(Language.En, "Timeout", "The card insertion/apply timeout has expired.")]
        [LocalizedDescription(Language.Uk, "Тайм-аут", "Вичерпано час очікування вставлення/прикладання картки.")]
        FIND_CARD_TIMEOUT = 6,

        /// <summary>
        /// Помилка ініціалізації платіжного EMV додатку чіпа.
        /// </summary>
        [Description("Failed to initialize EMV application.")]
        [LocalizedDescription(Language.En, "Init Failed", "Unable to initialize EMV application on card.")]
        [LocalizedDescription(Language.Uk, "Помилка ініціалізації", "Не вдалося ініціалізувати EMV-додаток на картці.")]
        APP_INIT_FAILED = 7,

        /// <summary>
        /// Помилка читання даних платіжного додатку з картки.
        /// </summary>
        [Description("Error reading application data.")]
        [LocalizedDescription(Language.En, "Read App error", "Error reading application data from card.")]
        [LocalizedDescription(Language.Uk, "Помилка читання", "Помилка під час читання даних додатку з картки.")]
        READ_APP_DATA = 8,

        /// <summary>
        /// Помилка автентифікації даних картки офлайн (статичні / динамічні підписи ODA).
        /// </summary>
        [Description("Offline data authentication failed.")]
        [LocalizedDescription(Language.En, "Auth failed", "Failure during offline card authentication (Offline Data Authentication).")]
        [LocalizedDescription(Language.Uk, "Помилка аутентифікації", "Збій під час офлайн-аутентифікації картки (Offline Data Authentication).")]
        OFFLINE_DATA_AUTHENTICATION = 9,

        /// <summary>
        /// Порушення обмежень обробки (Processing Restrictions) — карта не дозволяє даний тип транзакції.
        /// </summary>
        [Description("Processing restriction violation.")]
        [LocalizedDescription(Language.En, "Restricted", "Processing Restrictions Violation - the card does not allow this type of operation.")]
        [LocalizedDescription(Language.Uk, "Обмежено використання", "Порушення обмежень обробки — картка не дозволяє даний тип операції.")]
        PROCESSING_RESTRICTION = 10,

        /// <summary>
        /// Помилка верифікації власника картки (CVM методи на кшталт PIN/підпис).
        /// </summary>
        [Description("Cardholder verification error.")]
        [LocalizedDescription(Language.En, "Verification error", "Cardholder verification error (e.g. PIN, signature, CVM).")]
        [LocalizedDescription(Language.Uk, "Помилка верифікації", "Помилка верифікації власника картки (наприклад, PIN, підпис, CVM).")]
        CARDHOLDER_VERIFICATION = 11,

        /// <summary>
        /// Відхилення транзакції через внутрішні правила контролю ризиків терміналу (Terminal Risk Management).
        /// </summary>
        [Description("Rejected due to terminal risk control.")]
        [LocalizedDescription(Language.En, "Risk declined", "Rejected due to terminal risk control rules.")]
        [LocalizedDescription(Language.Uk, "Ризик виконання", "Відхилено через правила контролю ризиків термінала.")]
        TERMINAL_RISK_CONTROL = 12,

        /// <summary>
        /// Відхилення транзакції через внутрішні правила поведінкового аналізу терміналу.
        /// </summary>
        [Description("Rejected due to terminal behavioral analysis.")]
        [LocalizedDescription(Language.En, "Behavior declined", "Rejected due to terminal behavioral analysis (e.g., frequent failed attempts).")]
        [LocalizedDescription(Language.Uk, "Поведінковий ризик", "Відхилено через поведінковий аналіз термінала (наприклад, часті невдалі спроби).")]
        TERMINAL_BEHAVIOR_ANALYSIS = 13,

        /// <summary>
        /// Помилка введення офлайн-PIN (PIN є невірним).
        /// </summary>
        [Description("Incorrect offline PIN.")]
        [LocalizedDescription(Language.En, "Wrong PIN", "Incorrect offline PIN entered.")]
        [LocalizedDescription(Language.Uk, "Невірний PIN", "Введено неправильний офлайн-PIN.")]
        INVALID_OFFLINE_PIN = 14,

        /// <summary>
        /// Помилка виконання транзакції в режимі Online процесингу (наприклад, відмова мережі або процесингу).
        /// </summary>
        [Description("Online authorization failed.")]
        [LocalizedDescription(Language.En, "Online authorization failed", "Online authorization failed (no connection or processing failure).")]
        [LocalizedDescription(Language.Uk, "Помилка онлайн авторизації", "Онлайн-авторизація не вдалася (немає зв’язку або відмова процесингу).")]
        ONLINE_FAILED = 15,

        /// <summary>
        /// Відмова банку-емітента карти онлайн після перевірки.
        /// </summary>
        [Description("Card rejected after online verification.")]
        [LocalizedDescription(Language.En, "Bank declined", "The card was rejected by the bank after online verification.")]
        [LocalizedDescription(Language.Uk, "Відхилено банком", "Картку відхилено банком після онлайн-перевірки.")]
        ONLINE_CARD_DECLINED = 16,

        /// <summary>
        /// Картка є чіповою та потребує введення/вставки саме чіпу (контактною).
        /// </summary>
        [Description("Insert the chip card.")]
        [LocalizedDescription(Language.En, "Use Chip", "The card has a chip and needs to be inserted instead of a magnetic stripe.")]
        [LocalizedDescription(Language.Uk, "Вставте чип", "Картка має чип, і потрібно вставити її замість проведення магнітною смугою.")]
        USE_CHIP = 17,

        /// <summary>
        /// Необхідний чіп із сильною (SCA) або подібною автентифікацією (наприклад, 3D-Secure).
        /// </summary>
        [Description("Strong Customer Authentication chip required.")]
        [LocalizedDescription(Language.En, "Use SCA Chip", "Strong Customer Authentication chip required.")]
        [LocalizedDescription(Language.Uk, "Чип SCA", "Необхідне використання чипа з сильною автентифікацією клієнта.")]
        USE_CHIP_SCA = 18,

        /// <summary>
        /// Перенаправлення очікування дій користувача до терміналу.
        /// </summary>
        [Description("Refer to device.")]
        [LocalizedDescription(Language.En, "Retry operation", "User needs to refer to device (e.g. re-apply or re-insert card).")]
        [LocalizedDescription(Language.Uk, "Повторіть операцію на пристрої", "Користувачу потрібно звернутись до пристрою (наприклад, повторно прикласти або вставити картку).")]
        REFER_TO_DEVICE = 19,

        /// <summary>
        /// Запит на використання іншої картки (поточна карта не підтримується).
        /// </summary>
        [Description("Use another card.")]
        [LocalizedDescription(Language.En, "Use other card", "Card not supported, must use another.")]
        [LocalizedDescription(Language.Uk, "Використайте іншу картку", "Картка не підтримується, потрібно використати іншу.")]
        USE_OTHER_CARD = 20,

        /// <summary>
        /// Одночасно дві або більше карт піднесені до зчитувача бесконтактом.
        /// </summary>
        [Description("Multiple cards detected.")]
        [LocalizedDescription(Language.En, "Multiple cards", "Multiple cards detected at the same time (e.g. two contactless cards nearby).")]
        [LocalizedDescription(Language.Uk, "Виявлено декілька карт", "Виявлено кілька карт одночасно (наприклад, дві безконтактні картки поблизу).")]
        MULTI_CARD_ERROR = 21,

        /// <summary>
        /// Спроби зчитування не вдались — потрібно вставити, провести, або піднести іншу картку.
        /// </summary>
        [Description("Insert, swipe or tap another card.")]
        [LocalizedDescription(Language.En, "Try another card", "Failed to determine reading method - must insert, swipe or apply another card.")]
        [LocalizedDescription(Language.Uk, "Спробуйте іншу картку", "Не вдалося визначити спосіб зчитування — потрібно вставити, провести або прикласти іншу картку.")]
        INSERT_SWIPE_OR_OTHER = 22,

        /// <summary>
        /// Операція не підтримується обраною карткою або типом операції термінала.
        /// </summary>
        [Description("Card not supported.")]
        [LocalizedDescription(Language.En, "Unsupported card", "The card is not supported by the terminal or the type of transaction.")]
        [LocalizedDescription(Language.Uk, "Картка не підтримується", "Картка не підтримується терміналом або типом операції.")]
        UNSUPPORTED_CARD = 23,

        /// <summary>
        /// Операція не підтримується обладнанням або термінал знаходиться у відповідному режимі.
        /// </summary>
        [Description("Operation not supported.")]
        [LocalizedDescription(Language.En, "Not supported operation", "The operation is not supported by the terminal or in this mode.")]
        [LocalizedDescription(Language.Uk, "Операція не підтримується", "Операція не підтримується терміналом або в цьому режимі.")]
        UNSUPPORTED_OPERATION = 24,

        /// <summary>
        /// Необхідно ввести PIN через банк-емітент (Online PIN).
        /// </summary>
        [Description("Online PIN required.")]
        [LocalizedDescription(Language.En, "Enter PIN", "You must enter an online PIN (via your bank).")]
        [LocalizedDescription(Language.Uk, "Введіть PIN", "Необхідно ввести онлайн-PIN (через зв’язок з банком).")]
        REQUEST_ONLINE_PIN = 25,

        /// <summary>
        /// Неможливо виконати операцію через порожній звіт підсумків (batch totals) перед скасуванням або поверненням.
        /// </summary>
        [Description("Empty batch totals.")]
        [LocalizedDescription(Language.En, "Empty batch totals", "The transaction cannot be completed because the batch totals report is empty.")]
        [LocalizedDescription(Language.Uk, "Порожні підсумки", "Неможливо виконати операцію, оскільки звіт про підсумки (batch totals) порожній.")]
        EMPTY_BATCH_TOTALS = 26,

        /// <summary>
        /// Невідома помилка виконання транзакції в системі EMV.
        /// </summary>
        [Description("Other unspecified EMV processing error.")]
        [LocalizedDescription(Language.En, "Other Error", "Other unspecified EMV processing error.")]
        [LocalizedDescription(Language.Uk, "Інша помилка", "Інша невизначена помилка EMV-обробки.")]
        OTHER_ERROR = 27
    }
}
