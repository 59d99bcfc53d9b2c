using System.Text.Json.Serialization;

namespace POSServer.POSTerminals.SSI
{
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Text.Json;
    using System.Text.Json.Serialization;



    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    internal enum Action
    {

        [EnumMember(Value = @"Purchase")]
        [Description("Оплата/Продаж")]
        Purchase = 0,

        [EnumMember(Value = @"Void")]
        [Description("Скасування операції")]
        Void = 1,

        [EnumMember(Value = @"Refund")]
        [Description("Повне або часткове повернення")]
        Refund = 2,

        [EnumMember(Value = @"CashBack")]
        [Description("Оплата/продаж з видачею готівки")]
        CashBack = 3,

        [EnumMember(Value = @"Preauthorization")]
        [Description("Предавторизація")]
        Preauthorization = 4,

        [EnumMember(Value = @"SalePreauth")]
        [Description("Завершення предавторизації")]
        SalePreauth = 5,

        [EnumMember(Value = @"VoidPreauth")]
        [Description("Скасування предавторизації")]
        VoidPreauth = 6,

        [EnumMember(Value = @"Cash")]
        [Description("Видача готівки")]
        Cash = 7,

        [EnumMember(Value = @"Deposit")]
        [Description("Поповнення рахунку")]
        Deposit = 8,

        [EnumMember(Value = @"Balance")]
        [Description("Запит балансу")]
        Balance = 9,

        [EnumMember(Value = @"Echo")]
        [Description("Перевірка зв’язку з процесинговим центром еквайрингової інституції")]
        Echo = 10,

        [EnumMember(Value = @"ZReport")]
        [Description("Z звіт")]
        ZReport = 11,

        [EnumMember(Value = @"XReport")]
        [Description("X звіт")]
        XReport = 12,

        [EnumMember(Value = @"GetStatus")]
        [Description("Поточний статус термінала")]
        GetStatus = 13,

        [EnumMember(Value = @"Interrupt")]
        [Description("Переривання поточної операції (до вводу PIN коду або до зчитування платіжного засобу)")]
        Interrupt = 14,

        [EnumMember(Value = @"GetLastResult")]
        [Description("Отримати результат останньої транзакції")]
        GetLastResult = 15,

        [EnumMember(Value = @"GetLastReceipt")]
        [Description("Отримати чек останньої транзакції")]
        GetLastReceipt = 16,

        [EnumMember(Value = @"PingDevice")]
        [Description("Перевірка зв’язку з терміналом")]
        PingDevice = 17,

        [EnumMember(Value = @"RestartPaymentApp")]
        [Description("Перезапуск платіжного застосунку")]
        RestartPaymentApp = 18,

        [EnumMember(Value = @"GetLastReport")]
        [Description("Отримати результати підсумків останнього X-звіта чи звірки")]
        GetLastReport = 19,

        [EnumMember(Value = @"GetMerchantList")]
        [Description("Перелік всіх merchantID на терміналі")]
        GetMerchantList = 20,

        [EnumMember(Value = @"GetLastReportReceipt")]
        [Description("Копія останнього Z звіту")]
        GetLastReportReceipt = 21,

        [EnumMember(Value = @"PrintXml")]
        [Description("Друк довільного файла в xml-форматі")]
        PrintXml = 22,

        [EnumMember(Value = @"PrintPdfUrl")]
        [Description("Друк довільного змісту файла у Pdf-форматі який розташований за вказаним лінком")]
        PrintPdfUrl = 23,

        [EnumMember(Value = @"GetTerminalInfo")]
        [Description("Отримання інформації щодо термінала та по встановленому програмному забезпеченню на терміналі")]
        GetTerminalInfo = 24,

        [EnumMember(Value = @"GetResultByUid")]
        [Description("Отримати результат операції по зовнішньому ідентифікатору")]
        GetResultByUid = 25,
    }
}
