#pragma warning disable 1591

namespace CommonClasses
{
    using System = global::System;

    public enum Language
    {

        En = 0,

        Uk = 1,

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum OSFamily
    {

        [System.Runtime.Serialization.EnumMember(Value = @"unknown")]
        unknown = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"win-x86")]
        win_x86 = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"linux-x86_64")]
        linux_x86_64 = 2,

    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum PaymentMode
    {
        [System.Runtime.Serialization.EnumMember(Value = @"classic")]
        [System.ComponentModel.Description("Класична оплата")]
        classic = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"QR")]
        [System.ComponentModel.Description("QR-оплата")]
        QR = 1,
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum DeviceType
    {

        [System.Runtime.Serialization.EnumMember(Value = @"privatbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Приватбанк")]
        privatbank = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"oschadbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Ощадбанк")]
        oschadbank = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"monobank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Monobank")]
        monobank = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"avalbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Райффайзен Банк")]
        avalbank = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"vostokbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("АТ \"ВСТ БАНК\"")]
        vostokbank = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"ukrgasbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Укргазбанк")]
        ukrgasbank = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"ukrsibbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("УКРСИББАНК")]
        ukrsibbank = 6,

        [System.Runtime.Serialization.EnumMember(Value = @"pivdennyybank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Банк ПІВДЕННИЙ")]
        pivdennyybank = 7,

        [System.Runtime.Serialization.EnumMember(Value = @"pumb")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("ПУМБ")]
        pumb = 8,

        [System.Runtime.Serialization.EnumMember(Value = @"sensbank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Банк Сенс")]
        sensbank = 9,

        [System.Runtime.Serialization.EnumMember(Value = @"ukrposhta")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Укрпошта")]
        ukrposhta = 10,

        [System.Runtime.Serialization.EnumMember(Value = @"abank")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("А-Банк")]
        abank = 11,

        [System.Runtime.Serialization.EnumMember(Value = @"retail")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Ритейл")]
        retail = 12,

        [System.Runtime.Serialization.EnumMember(Value = @"none")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Інший банк")]
        none = 9999,

        [System.Runtime.Serialization.EnumMember(Value = @"teldelio")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Телделіо")]
        teldelio = 13
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum DeviceModel
    {

        [System.Runtime.Serialization.EnumMember(Value = @"none")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("none")]
        none = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Ingenico_All")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Ingenico (всі термінали)")]
        Ingenico_All = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Ingenico_Desk_3200")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Ingenico Desk/3200")]
        Ingenico_Desk_3200 = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"PAX_A930")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("PAX A930")]
        PAX_A930 = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"PAX_S800")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("PAX s800")]
        PAX_S800 = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"Verifone_V520")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Verifone V*520")]
        Verifone_V520 = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"Verifone_V675")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Verifone V*675")]
        Verifone_V675 = 6,

        [System.Runtime.Serialization.EnumMember(Value = @"QR")]
        [PaymentMode(PaymentMode.QR)]
        [System.ComponentModel.Description("QR")]
        QR = 7,

        [System.Runtime.Serialization.EnumMember(Value = @"Verifone_All")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Verifone (всі термінали)")]
        Verifone_All = 8,

        [System.Runtime.Serialization.EnumMember(Value = @"Castles_Saturn_1000")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Castles Saturn 1000")]
        Castles_Saturn_1000 = 9,

        [System.Runtime.Serialization.EnumMember(Value = @"Tactilion_P2000L")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("Tactilion P2000L")]
        Tactilion_P2000L = 10,

        [System.Runtime.Serialization.EnumMember(Value = @"NEWLAND_N950")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("NEWLAND N950")]
        NEWLAND_N950 = 11,

        [System.Runtime.Serialization.EnumMember(Value = @"SmartOne")]
        [PaymentMode(PaymentMode.classic)]
        [System.ComponentModel.Description("SmartOne")]
        SmartOne = 12
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum ConnectType
    {

        [System.Runtime.Serialization.EnumMember(Value = @"tcp")]
        [System.ComponentModel.Description("Wi-Fi/Internet")]
        tcp = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"rs232")]
        [System.ComponentModel.Description("USB (Windows)")]
        rs232 = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"serial")]
        [System.ComponentModel.Description("USB (Linux/Mac OS)")]
        serial = 2,

    }
}

#pragma warning restore 1591
