using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace CommonClasses
{

    [GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ProtocolType
    {
        [EnumMember(Value = @"none")]
        [Description(@"none")]
        None = 0,

        [EnumMember(Value = @"Ingenico BPOS")]
        [Description(@"Ingenico BPOS")]
        IngenicoBPOS = 1,

        [EnumMember(Value = @"Privat JSON")]
        [Description(@"Privat JSON")]
        PrivatJSON = 2,

        [EnumMember(Value = @"SSI JSON")]
        [Description(@"SSI JSON")]
        SSIJson = 3,

        [EnumMember(Value = @"SSI ECR")]
        [Description(@"SSI ECR")]
        SSIECR = 4,

        [EnumMember(Value = @"Verifone Printec")]
        [Description(@"Verifone Printec (PosApi)")]
        VerifonePrintec = 5,

        [EnumMember(Value = @"Excellio")]
        [Description(@"Excellio")]
        Excellio = 6,

        [EnumMember(Value = @"GPE")]
        [Description(@"GPE")]
        GPE = 7,

		[EnumMember(Value = @"QRPay")]
		[Description(@"QR pay")]
		QRPay = 8,

		[EnumMember(Value = @"BPOS1 (NO CONFIRM)")]
		[Description(@"BPOS1 (NO CONFIRM)")]
		BPOS1_NO_CONFIRM = 9,

		[EnumMember(Value = @"KKM 2.0")]
		[Description(@"KKM 2.0")]
		KKM_2_0 = 10,

		[EnumMember(Value = @"KKM 3.0")]
		[Description(@"KKM 3.0")]
		KKM_3_0 = 11,

		[EnumMember(Value = @"Asap (CYSANO)")]
		[Description(@"Asap (CYSANO)")]
		Asap_PEC = 12,

		[EnumMember(Value = @"SmartOne (CYSANO)")]
		[Description(@"SmartOne (CYSANO)")]
		SmartOne_PEC = 13,
	}
}
