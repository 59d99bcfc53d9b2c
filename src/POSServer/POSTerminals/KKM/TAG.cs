using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using CommonClasses;
using CommonClasses.Devices.POSTerminal.Statuses;

namespace POSServer.POSTerminals.KKM
{
	internal class TagData
	{
		public readonly string Name;
		public readonly TAG Tag;

		public TagData(string name, TAG tag)
		{
			Name = name;
			Tag = tag;
		}
	}

	internal static class TAGExtensions
	{
		/// <summary>
		/// Throws on a null or empty code. An unknown code returns null, and callers must check for
		/// it.
		/// </summary>
		public static TagData GetTagData(this string tagCode)
		{
			if (string.IsNullOrEmpty(tagCode))
				throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, tagCode);
			// Matches exactly and case-sensitively against the protocol codes, for example "05"
			// gives AMOUNT.
			return Map.Find(x => x.Name.Equals(tagCode));
		}

        public static TagData GetTagData(this TAG tag)
        {
            // Returns the first entry for the tag, or null if the tag has no protocol code.
            return Map.Find(x => x.Tag == tag);
        }

        /// <summary>
        /// BaseResponseMap holds several names for some tags. Find returns the first, so PAN
        /// resolves to "pan" and never to "PAN".
        /// </summary>
        public static TagData GetTagBaseResponseData(this TAG tag)
        {
            return BaseResponseMap.Find(x => x.Tag == tag);
        }


		/// <summary>
		/// Writes a raw terminal value into the ResponseDTO property named in BaseResponseMap,
		/// looked up by exact, case-sensitive name. Returns false when there is no DTO, no mapping,
		/// no writable property, or the value cannot be converted.
		/// </summary>
		public static bool CopyValue(this TAG tag, ResponseDTO responseDTO, string value)
		{
		    bool result = false;
			if (responseDTO != null)
			{
				TagData tagData = GetTagBaseResponseData(tag);
				if (tagData != null)
				{
				    PropertyInfo prop = responseDTO.GetType().GetProperty(tagData.Name);
					if (prop != null && prop.CanWrite)
					{
					    try
					    {
					        // Converts the string to the property's type, for example "1000" into
					        // an int property. Cast and format failures are swallowed and leave
					        // the property unchanged.
					        var destinationType = Convert.ChangeType(value, prop.PropertyType);
					        prop.SetValue(responseDTO, destinationType);
		                    result = true;
					    }
					    catch (InvalidCastException) { }
					    catch (FormatException) { }
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Unknown codes map to TAG.None instead of throwing, but a null or empty code still throws
		/// from GetTagData.
		/// </summary>
		public static TAG GetTag(this string tagCode)
		{
			TagData tagData = tagCode.GetTagData();
			if (tagData != null)
				return tagData.Tag;
			return TAG.None;
		}

		/// <summary>
		/// A tag without a protocol code yields an empty string. AddTagToBuffer would then write
		/// only "=" and the value.
		/// </summary>
		public static string GetCode(this TAG tag)
		{
			TagData tagData = tag.GetTagData();
			if (tagData != null)
				return tagData.Name;
			return string.Empty;
		}

		/// <summary>
		/// The frame type is one byte, the TypeData enum value.
		/// </summary>
		public static void AddTypeDataToBuffer(this MemoryStream stream, TypeData typeData)
		{
			stream.WriteByte((byte)typeData);
		}

		/// <summary>
		/// Writes one "code=value" field encoded in the given code page. For example, AMOUNT with
		/// "1000" becomes the bytes of "05=1000".
		/// </summary>
		public static void AddTagToBuffer(this MemoryStream stream, TAG tag, string value, int codePage = 1251)
		{
			string TAG_code = tag.GetCode();
			stream.Write(Encoding.GetEncoding(codePage).GetBytes(TAG_code), 0, TAG_code.Length);
			stream.WriteByte((byte)0x3D); // '='
			stream.Write(Encoding.GetEncoding(codePage).GetBytes(value), 0, value.Length);
		}

        /// <summary>
        /// Returns the code without looking at value. Receipt, BINDATA and PRNDATA return a literal
        /// "{Len}" placeholder, which differs from the plain codes in Map.
        /// </summary>
        public static string GetOperation(this TAG tag, object value)
        {
            switch (tag)
            {
				case TAG.SessionNo : return "00";//00|TAG_SESSION|Номер транзакции	Н	6	Сквозная нумерация транзакции - последовательный номер транзакции, передаются все символы.
				case TAG.PAN : return "01";//01|TAG_PAN1|Номер карты	Н	16	Маскированный номер карты (если карта неопознана, то не возвращается)
				case TAG.CardHolder : return "02";//02 |TAG_HOLDER|Владелец карты|H|26|Транслитерация имени с карты
				case TAG.OPER : return "03";//03 |TAG_OPER|Описание операции на чеке|H|30|Назначение транзакции, отображаемое на кассе, аналогично печатается на чеке
				case TAG.CARD_NAME : return "04";//04 |TAG_CARD_NAME|Наименование карточки | H |25|Описание карты по маске, не более 25 символов
				case TAG.AMOUNT : return "05";//05 |TAG_AMOUNT|Сумма в копейках | H | 12|Сумма транзакции в копейках в контексте транзакции
				case TAG.RCODE : return "06";//06 |TAG_RESPCODE|Код ответа | H | 3|код ответа процессинга
				case TAG.ACODE : return "07";//07 |TAG_ACODE|Код авторизации | H | 6|Код авторизации
				case TAG.FLAG : return "10";//10 |TAG_FLAG|Тег флагов, содержит битовую маску со следующими флагами. Интерпретируется КСО. |H|16|
				case TAG.FlagAdd : return "11";//11 |TAG_FlagAdd|Тег дополнительных флагов, содержит битовую маску со следующими флагами. Интерпретируется КСО.|H|16|
				case TAG.NEW_AMOUNT : return "15";//15 |TAG_NEWAMT|Сумма конечная в копейках |H |12|Сумма транзакции в копейках в контексте операции
				case TAG.CHEQUE_NO : return "17";//17 |TAG_NCHQ|Номер чека |H |8 |Сквозной номер чека. Может использоваться для поиска документа для отмены. Совпадает с полем в чеке об оплате
				case TAG.SessionNo_Orig : return "18";//18 |TAG_SESSION_ORIG|Исходный номер транзакции |H |6|Тот, к которому привязана следующая операция.
				case TAG.RRN : return "43";//43 |TAG_RRN_ORIG|RRN транзакции |H|12|RRN транзакции, которую нужно отменить.
				case TAG.ACCNO : return "44";//44 |TAG_ACCNO|Маскированный номер карты |H|16|аналогично Полю 1
				case TAG.KKM_TermName : return "49";//49 |TAG_KKM_TERMID|Имя кассового терминала |H|16|В формате RET999/SAT999
				case TAG.Term_Id : return "50";//50 |TAG_TERMID|TerminalID | H |8 |Значение не менее полученного в ответе на операцию GetTerminalID и не более указанного в MID шлюза
				case TAG.Merch_Id : return "51";//51 |TAG_MERCHANTID|MerchantID | H |15|
				case TAG.Currency : return "52";//52 |TAG_CURRENCYCODE |Валюта | H |3|ISO 4217- цифровой
				case TAG.Currency_Name : return "53";//53 |TAG_CURRENCYNAME|Наименование валюты | H |3| ISO 4217- мнемоническое
				case TAG.Sursh_Amt : return "54";//54 |TAG_Sursh_Amt|Сумма надбавки в копейках |H|12|Если данные нет, надбавка не была применена.
				case TAG.CountDown_AMT : return "55";//55 |TAG_CountDown_AMT|Сумма скидки в копейках|H|12|Если данных нет, скидка не была применена
				case TAG.Bonus_AMT : return "56";//56 |TAG_Bonus_AMT|Сумма к выплате по бонусу |H|12|Если данные нет, бонус не был применен
				case TAG.AUTH_AMT : return "57";//57 |TAG_AUTH_AMT|Сумма авторизации |H|12|Реальная сумма авторизации в микроединицах. Иногда сумма операции в п5 не используется.
				case TAG.RRN_2 : return "58";//58 |TAG_RRN|RRN транзакции |H|12| Данный реквизит напечатается на OP_GetStatus.
				case TAG.DATE_TIME_TRANS : return "59";//59 |TAG_DATE_TIME_TRANS|Дата/Время транзакции |H|14| YYYYmmddhhmmss
				case TAG.EXP_DATE : return "60";//60 |TAG_EXP_DATE|Дата окончания срока действия карты |H|4|Предыдущие 4 цифры
				case TAG.CHEQUE_CNT : return "61";//61 |TAG_CHEQUE_CNT|Количество распечатанных чеков за сеанс |H|3|
				case TAG.KKM_VER : return "62";//62 |TAG_KKM_VER|Версия драйвера ККМ |H|4|
				case TAG.ККМ_INFO : return "63";//63 |TAG_KKM_INFO|Информация о ККМ терминале |H|32|Модель_ККМ_терминала + “|” + Имя_ККМ_терминала
				case TAG.TIME_WAIT_RESULT_OPER : return "64";//64 |TAG_RESULT_WAIT_TIMEOUT|Таймаут ожидания результата получения результата по инициированной операции HOST в падах |H|6| В секундах
				case TAG.TERM_SERIAL_NO : return "65";//65 |TAG_TERM_SERIAL_NO|серийный номер POS терминала |H|6|
				case TAG.TID_LIST : return "66";//66 |TAG_TID_LIST|Список поддерживаемых TID в POS терминале |H|8| Через запятую, кроме отключенных
				case TAG.PMS_SERIAL_NO : return "67";//67 |TAG_PMS_SERIAL_NO|серийный номер платежного модуля(ПМ) |H|6|
				case TAG.B2CODE : return "B2CODE";//Код завершения после первого запуска приложения в бинарном представлении
				case TAG.PIN_ENTRY : return "BLV01";//BLV01|TAG_PIN_ENTRY|Тег аппаратного PIN блока|H|7|
				case TAG.USED_CARD : return "BLV02";//BLV02|TAG_USED_CARD|Тег используемой карты (для бесконтактных карт)|H|13|
				case TAG.SIG_CHECK : return "BLV03";//BLV03|TAG_SIG_CHECK|Тег проверки подписи|H|6|
				case TAG.TERM_TOTALS : return "BLV04";//BLV04|TAG_TERM_TOTALS_SALE|Тег суммы операции|H|20|
				case TAG.APP_ID : return "BLV05";//BLV05|TAG_APP_ID|Тег AID карты|H||14 – 32
				case TAG.APP_LABEL : return "BLV06";//BLV06|TAG_APP_LABEL|Тег Application Label|H||
				case TAG.APP_CRYPTOGRAM : return "BLV07";//BLV07|TAG_APP_CRYPTOGRAM|Тег Application Cryptogram|||
				case TAG.PRN1 : return "PRN1";//PRN1..5|TAG_PRN|Тег для формирования фискального чека. Стоит использовать номер базового чека при формировании декорированых.|H|40|
				case TAG.PRN2 : return "PRN2";
				case TAG.PRN3 : return "PRN3";
				case TAG.PRN4 : return "PRN4";
				case TAG.PRN5 : return "PRN5";
				case TAG.SRVS : return "SRVS";//SRVS|TAG_SRV_TLV_REQ|Тег TLV-запроса к терминалу (блок A8)|H||
				case TAG.SRVSRSP : return "SRVSRSP";//SRVSRSP|TAG_SRV_TLV_RES|Тег TLV ответа терминала (блок Aa)|H||
				case TAG.Receipt : return "RCPT:{Len}";//RCPTn | TAG_RECEIPT | Тег для формирования нефискального чека. |H |64 |
				case TAG.MS3 : return "MS3";//MS3|TAG_MS3|Тег дополнительных данных карты|H||
				case TAG.CHID : return "CHID";//CHID|TAG_CHID|Тег уникального идентификатора в G-сети|H||
				case TAG.CHPC : return "CHPC";//CHPC|TAG_CHPC|Тег чека покупателя G-сети|H||
				case TAG.AMM_APP : return "AMM_APP";//AMM_APP|TAG_AMM_APP|Тег эмити приложения|H||
				case TAG.TERM_TOTALS_OW : return "EXT04";//EXT04|TAG_TERM_TOTALS_OW|Тег суммы перевода на карту|H||
				case TAG.DGS : return "DGS";//DGS|TAG_DGS_ISSUER|Тег идентификатора банка-эмитента|H||
				case TAG.BINDATA : return "BINDATA:{Len}";//BINDATA|TAG_BINDATA|Тег расширенной бинарной информации|H||
				case TAG.IDAUTHRES : return "IDAUTHRES";//IDAUTHRES|TAG_IDAUTH_RESULT|Тег результатов проверки документа, удостоверяющего личность|H||
				case TAG.AUTHDATA : return "AUTHDATA";//AUTHDATA|TAG_AUTH_DATA|H||
                case TAG.PosState : return "PosState";// For error saving
                case TAG.PosStateMsg : return "PosStateMsg";// For error saving
                case TAG.ipayDocId : return "ipayDocId";// For ipay parse
                case TAG.ipayStatus : return "ipayStatus";// For ipay parse
                case TAG.ipayResAuthCode : return "ipayResAuthCode";// For ipay parse
                case TAG.ipayAmount : return "ipayAmount";// For ipay parse
                case TAG.ipayInvoice : return "ipayInvoice";// For ipay parse
                case TAG.ipayPmtId : return "ipayPmtId";// For ipay parse
                //NonBankCardPinCheck
                case TAG.NBChPINreq: return "NBChPINreq";
                case TAG.NBChPINrsp: return "NBChPINrsp";
                case TAG.PRNDATA:
                    return "PRNDATA:{Len}";
                case TAG.PRNLAST:
                    return "PRNLAST";
                default: return string.Empty;
            }
        }
		/// <summary>
		/// Maps protocol codes to tags. Each code and tag should appear once, because lookups take
		/// the first match in both directions.
		/// </summary>
		private static List<TagData> Map = new List<TagData>

		{
			new TagData("00", TAG.SessionNo),//00|TAG_SESSION|Номер транзакции	Н	6	Сквозная нумерация транзакции - последовательный номер транзакции, передаются все символы.
			new TagData("01", TAG.PAN),//01|TAG_PAN1|Номер карты	Н	16	Маскированный номер карты (если карта неопознана, то не возвращается)
			new TagData("02", TAG.CardHolder),//02 |TAG_HOLDER|Владелец карты|H|26|Транслитерация имени с карты
			new TagData("03", TAG.OPER),//03 |TAG_OPER|Описание операции на чеке|H|30|Назначение транзакции, отображаемое на кассе, аналогично печатается на чеке
			new TagData("04", TAG.CARD_NAME),//04 |TAG_CARD_NAME|Наименование карточки | H |25|Описание карты по маске, не более 25 символов
			new TagData("05", TAG.AMOUNT),//05 |TAG_AMOUNT|Сумма в копейках | H | 12|Сумма транзакции в копейках в контексте транзакции
			new TagData("06", TAG.RCODE),//06 |TAG_RESPCODE|Код ответа | H | 3|код ответа процессинга
			new TagData("07", TAG.ACODE),//07 |TAG_ACODE|Код авторизации | H | 6|Код авторизации
			new TagData("10", TAG.FLAG),//10 |TAG_FLAG|Тег флагов, содержит битовую маску со следующими флагами. Интерпретируется КСО. |H|16|
			new TagData("11", TAG.FlagAdd),//11 |TAG_FlagAdd|Тег дополнительных флагов, содержит битовую маску со следующими флагами. Интерпретируется КСО.|H|16|
			new TagData("15", TAG.NEW_AMOUNT),//15 |TAG_NEWAMT|Сумма конечная в копейках |H |12|Сумма транзакции в копейках в контексте операции
			new TagData("17", TAG.CHEQUE_NO),//17 |TAG_NCHQ|Номер чека |H |8 |Сквозной номер чека. Может использоваться для поиска документа для отмены. Совпадает с полем в чеке об оплате
			new TagData("18", TAG.SessionNo_Orig),//18 |TAG_SESSION_ORIG|Исходный номер транзакции |H |6|Тот, к которому привязана следующая операция.
			new TagData("43", TAG.RRN),//43 |TAG_RRN_ORIG|RRN транзакции |H|12|RRN транзакции, которую нужно отменить.
			new TagData("44", TAG.ACCNO),//44 |TAG_ACCNO|Маскированный номер карты |H|16|аналогично Полю 1
			new TagData("49", TAG.KKM_TermName),//49 |TAG_KKM_TERMID|Имя кассового терминала |H|16|В формате RET999/SAT999
			new TagData("50", TAG.Term_Id),//50 |TAG_TERMID|TerminalID | H |8 |Значение не менее полученного в ответе на операцию GetTerminalID и не более указанного в MID шлюза
			new TagData("51", TAG.Merch_Id),//51 |TAG_MERCHANTID|MerchantID | H |15|
			new TagData("52", TAG.Currency),//52 |TAG_CURRENCYCODE |Валюта | H |3|ISO 4217- цифровой
			new TagData("53", TAG.Currency_Name),//53 |TAG_CURRENCYNAME|Наименование валюты | H |3| ISO 4217- мнемоническое
			new TagData("54", TAG.Sursh_Amt),//54 |TAG_Sursh_Amt|Сумма надбавки в копейках |H|12|Если данные нет, надбавка не была применена.
			new TagData("55", TAG.CountDown_AMT),//55 |TAG_CountDown_AMT|Сумма скидки в копейках|H|12|Если данных нет, скидка не была применена
			new TagData("56", TAG.Bonus_AMT),//56 |TAG_Bonus_AMT|Сумма к выплате по бонусу |H|12|Если данные нет, бонус не был применен
			new TagData("57", TAG.AUTH_AMT),//57 |TAG_AUTH_AMT|Сумма авторизации |H|12|Реальная сумма авторизации в микроединицах. Иногда сумма операции в п5 не используется.
			new TagData("58", TAG.RRN_2),//58 |TAG_RRN|RRN транзакции |H|12| Данный реквизит напечатается на OP_GetStatus.
			new TagData("59", TAG.DATE_TIME_TRANS),//59 |TAG_DATE_TIME_TRANS|Дата/Время транзакции |H|14| YYYYmmddhhmmss
			new TagData("60", TAG.EXP_DATE),//60 |TAG_EXP_DATE|Дата окончания срока действия карты |H|4|Предыдущие 4 цифры
			new TagData("61", TAG.CHEQUE_CNT),//61 |TAG_CHEQUE_CNT|Количество распечатанных чеков за сеанс |H|3|
			new TagData("62", TAG.KKM_VER),//62 |TAG_KKM_VER|Версия драйвера ККМ |H|4|
			new TagData("63", TAG.ККМ_INFO),//63 |TAG_KKM_INFO|Информация о ККМ терминале |H|32|Модель_ККМ_терминала + “|” + Имя_ККМ_терминала
			new TagData("64", TAG.TIME_WAIT_RESULT_OPER),//64 |TAG_RESULT_WAIT_TIMEOUT|Таймаут ожидания результата получения результата по инициированной операции HOST в падах |H|6| В секундах
			new TagData("65", TAG.TERM_SERIAL_NO),//65 |TAG_TERM_SERIAL_NO|серийный номер POS терминала |H|6|
			new TagData("66", TAG.TID_LIST),//66 |TAG_TID_LIST|Список поддерживаемых TID в POS терминале |H|8| Через запятую, кроме отключенных
			new TagData("67", TAG.PMS_SERIAL_NO),//67 |TAG_PMS_SERIAL_NO|серийный номер платежного модуля(ПМ) |H|6|
			new TagData("B2CODE", TAG.B2CODE),//Код завершения после первого запуска приложения в бинарном представлении
			new TagData("BLV01", TAG.PIN_ENTRY),//BLV01|TAG_PIN_ENTRY|Тег аппаратного PIN блока|H|7|
			new TagData("BLV02", TAG.USED_CARD),//BLV02|TAG_USED_CARD|Тег используемой карты (для бесконтактных карт)|H|13|
			new TagData("BLV03", TAG.SIG_CHECK),//BLV03|TAG_SIG_CHECK|Тег проверки подписи|H|6|
			new TagData("BLV04", TAG.TERM_TOTALS),//BLV04|TAG_TERM_TOTALS_SALE|Тег суммы операции|H|20|
			new TagData("BLV05", TAG.APP_ID),//BLV05|TAG_APP_ID|Тег AID карты|H|	14 – 32
			new TagData("BLV06", TAG.APP_LABEL),//BLV06|TAG_APP_LABEL|Тег Application Label|H||
			new TagData("BLV07", TAG.APP_CRYPTOGRAM),//BLV07|TAG_APP_CRYPTOGRAM|Тег Application Cryptogram|||
			new TagData("PRN1", TAG.PRN1),//PRN1..5|TAG_PRN|Тег для формирования фискального чека. Стоит использовать номер базового чека при формировании декорированых.|H|40|
			new TagData("PRN2", TAG.PRN2),
			new TagData("PRN3", TAG.PRN3),
			new TagData("PRN4", TAG.PRN4),
			new TagData("PRN5", TAG.PRN5),
			new TagData("SRVS", TAG.SRVS),//SRVS|TAG_SRV_TLV_REQ|Тег TLV-запроса к терминалу (блок A8)|H||
			new TagData("SRVSRSP", TAG.SRVSRSP),//SRVSRSP|TAG_SRV_TLV_RES|Тег TLV ответа терминала (блок Aa)|H||
			new TagData("RCPT", TAG.Receipt),//RCPTn | TAG_RECEIPT | Тег для формирования нефискального чека. |H |64 |
			new TagData("MS3", TAG.MS3),//MS3|TAG_MS3|Тег дополнительных данных карты|H||
			new TagData("CHID", TAG.CHID),//CHID|TAG_CHID|Тег уникального идентификатора в G-сети|H||
			new TagData("CHPC", TAG.CHPC),//CHPC|TAG_CHPC|Тег чека покупателя G-сети|H||
			new TagData("AMM_APP", TAG.AMM_APP),//AMM_APP|TAG_AMM_APP|Тег эмити приложения|H||
			new TagData("EXT04", TAG.TERM_TOTALS_OW),//EXT04|TAG_TERM_TOTALS_OW|Тег суммы перевода на карту|H||
			new TagData("DGS", TAG.DGS),//DGS|TAG_DGS_ISSUER|Тег идентификатора банка-эмитента|H||
			new TagData("BINDATA", TAG.BINDATA),//BINDATA|TAG_BINDATA|Тег расширенной бинарной информации|H||
			new TagData("IDAUTHRES", TAG.IDAUTHRES),//IDAUTHRES|TAG_IDAUTH_RESULT|Тег результатов проверки документа, удостоверяющего личность|H||
			new TagData("AUTHDATA", TAG.AUTHDATA),//AUTHDATA|TAG_AUTH_DATA|H||
            new TagData("PosState", TAG.PosState),// For error saving
            new TagData("PosStateMsg", TAG.PosStateMsg),// For error saving
            new TagData("ipayDocId", TAG.ipayDocId),// For ipay parse
            new TagData("ipayStatus", TAG.ipayStatus),// For ipay parse
            new TagData("ipayResAuthCode", TAG.ipayResAuthCode),// For ipay parse
            new TagData("ipayAmount", TAG.ipayAmount),// For ipay parse
            new TagData("ipayInvoice", TAG.ipayInvoice),// For ipay parse
            new TagData("ipayPmtId", TAG.ipayPmtId),// For ipay parse
                                                    //NonBankCardPinCheck
            new TagData("NBChPINreq", TAG.NBChPINreq),
            new TagData("NBChPINrsp", TAG.NBChPINrsp),
            new TagData("PRNDATA", TAG.PRNDATA),
            new TagData("PRNLAST", TAG.PRNLAST)
        };

     

        /// <summary>
        /// Maps tags to ResponseDTO property names for CopyValue. Only the first entry per tag is
        /// used, so the later upper-case names for tags already listed are never reached.
        /// </summary>
        private static List<TagData> BaseResponseMap = new List<TagData>
        {
            new TagData("pan", TAG.PAN),
            new TagData("owner_name", TAG.CardHolder),
            new TagData("payment_system", TAG.CARD_NAME),
            new TagData("value", TAG.AMOUNT),
            new TagData("auth_code", TAG.ACODE),
            new TagData("receipt_no", TAG.CHEQUE_NO),
            new TagData("rrn", TAG.RRN),
            new TagData("card_mask", TAG.ACCNO),
            new TagData("terminal", TAG.Term_Id),
            new TagData("merchant_id", TAG.Merch_Id), 
            new TagData("currency", TAG.Currency_Name),
            new TagData("date_time", TAG.DATE_TIME_TRANS),
            new TagData("exp_date", TAG.EXP_DATE),
            new TagData("signature_required", TAG.SIG_CHECK),
            new TagData("receipt", TAG.Receipt),
        
            new TagData("SessionNo", TAG.SessionNo),
            new TagData("PAN", TAG.PAN),
            new TagData("OPER", TAG.OPER),
            new TagData("CARD_NAME", TAG.CARD_NAME),
            new TagData("AMOUNT", TAG.AMOUNT),
            new TagData("RCODE", TAG.RCODE),
            new TagData("ACODE", TAG.ACODE),
            new TagData("CHEQUE_NO", TAG.CHEQUE_NO),
            new TagData("Term_Id", TAG.Term_Id),
            new TagData("Merch_Id", TAG.Merch_Id),
            new TagData("Currency", TAG.Currency),
            new TagData("Currency_Name", TAG.Currency_Name),
            new TagData("RRN_2", TAG.RRN),
            new TagData("DATE_TIME_TRANS", TAG.DATE_TIME_TRANS),
            new TagData("EXP_DATE", TAG.EXP_DATE),
            new TagData("SIG_CHECK", TAG.SIG_CHECK),
             new TagData("Receipt", TAG.Receipt)
              
        };

    


    }
}
