/*
 * Turns the outcome of a terminal operation into a BaseResponseDTO for the caller. ReturnValues
 * calls WaitResponse with TimeOut, then copies POSTerminal properties into a ResponseDTO. On
 * success it copies the full field set; on failure it copies a smaller set, and only for one
 * combination of result and error codes. Any exception while reading the terminal is logged and
 * turns success to false rather than propagating. DescribeForLog renders the finished DTO as
 * masked JSON for the final log line.
 */
using CommonClasses;
using CommonClasses.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.POSTerminals;
using Serilog;
using System;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {

        private BaseResponseDTO ReturnValues()
        {
            ResponseDTO responseDTO = new ResponseDTO();
            // WaitResponse runs before any terminal property is read, so every value below is
            // whatever the terminal holds once that call returns.
            bool success = WaitResponse(TimeOut);
            Log.Information(string.Format("Start response processing. Success = {0}", success));
            // LastResult is read once here and reused in the failure branch and the final log,
            // while ResponseCode and LastErrorCode are read again at log time.
            int result = POSTerminal.LastResult;
            if (success)
            {
                try
                {
                    responseDTO.terminal_id = POSTerminal.TerminalID;
                    responseDTO.merchant_id = POSTerminal.MerchantID;
                    responseDTO.pan = POSTerminal.PAN;
                    responseDTO.rrn = POSTerminal.RRN;
                    responseDTO.currency = POSTerminal.Currency;
                    responseDTO.currency_code = POSTerminal.CurrencyCode;
                    responseDTO.auth_code = POSTerminal.AuthCode;
                    responseDTO.date_time = POSTerminal.DateTime;
                    responseDTO.invoice_num = POSTerminal.InvoiceNum;
                    responseDTO.exp_date = POSTerminal.ExpDate;
                    responseDTO.card_holder = POSTerminal.CardHolder;
                    responseDTO.issuer_name = POSTerminal.IssuerName;
                    responseDTO.payment_system = POSTerminal.IssuerName;
                    responseDTO.totals_debit_num = POSTerminal.TotalsDebitNum;
                    responseDTO.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                    responseDTO.totals_credit_num = POSTerminal.TotalsCreditNum;
                    responseDTO.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                    responseDTO.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                    responseDTO.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                    // Only a SignVerif of exactly 1 becomes true; 0, 2 or any other value gives
                    // false.
                    responseDTO.sign_verif = POSTerminal.SignVerif == 1;
                    responseDTO.txn_num = POSTerminal.TxnNum;
                    responseDTO.amount = POSTerminal.Amount;
                    responseDTO.add_amount = POSTerminal.AddAmount;
                    responseDTO.txn_type = POSTerminal.TxnType;
                    responseDTO.entry_mode = POSTerminal.EntryMode;
                    responseDTO.emv_aid = POSTerminal.emvAID;
                    responseDTO.scenario_data = POSTerminal.ScenarioData;
                    responseDTO.terminal_info = POSTerminal.TerminalInfo;
                    // scenario_data, terminal_info and receipt are filled only on this success
                    // path, never in the failure branch below.
                    responseDTO.receipt = POSTerminal.Receipt;
                }
                catch (Exception ex)
                {
                    // Fields assigned before the throwing property stay in the DTO, so the caller
                    // can receive success = false with a partly filled result.
                    success = false;
                    CommonClasses.Logger.Console.Log(ex.Message + "\n" + ex.StackTrace, LogType.Fatal);
                    Log.Information(ex.Message + "\n" + ex.StackTrace);
                }

            }
            else
            {
                try
                {
                    // The DTO is filled only when LastResult is 1, ResponseCode is not 20 and
                    // LastErrorCode is 4. For example, result 1, ResponseCode 5 and LastErrorCode
                    // 4 copies the fields, while result 1 with ResponseCode 20 leaves the DTO
                    // empty. In every case success stays false, so the caller sees a failure
                    // carrying transaction details.
                    if (result == 1)
                        if ((ulong)POSTerminal.ResponseCode != 20)
                            if (POSTerminal.LastErrorCode == 4)
                            {
                                responseDTO.terminal_id = POSTerminal.TerminalID;
                                responseDTO.merchant_id = POSTerminal.MerchantID;
                                responseDTO.pan = POSTerminal.PAN;
                                responseDTO.rrn = POSTerminal.RRN;
                                responseDTO.currency = POSTerminal.Currency;
                                responseDTO.currency_code = POSTerminal.CurrencyCode;
                                responseDTO.auth_code = POSTerminal.AuthCode;
                                responseDTO.date_time = POSTerminal.DateTime;
                                responseDTO.invoice_num = POSTerminal.InvoiceNum;
                                responseDTO.exp_date = POSTerminal.ExpDate;
                                responseDTO.card_holder = POSTerminal.CardHolder;
                                responseDTO.issuer_name = POSTerminal.IssuerName;
                                responseDTO.payment_system = POSTerminal.IssuerName;
                                responseDTO.totals_debit_num = POSTerminal.TotalsDebitNum;
                                responseDTO.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                                responseDTO.totals_credit_num = POSTerminal.TotalsCreditNum;
                                responseDTO.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                                responseDTO.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                                responseDTO.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                                responseDTO.sign_verif = POSTerminal.SignVerif == 1;
                                responseDTO.txn_num = POSTerminal.TxnNum;
                                responseDTO.amount = POSTerminal.Amount;
                                responseDTO.add_amount = POSTerminal.AddAmount;
                                responseDTO.txn_type = POSTerminal.TxnType;
                                responseDTO.entry_mode = POSTerminal.EntryMode;
                                responseDTO.emv_aid = POSTerminal.emvAID;
                            }
                }
                catch (Exception ex)
                {
                    // The flag is already false on this path; the assignment only keeps both catch
                    // blocks alike.
                    success = false;
                    CommonClasses.Logger.Console.Log(ex.Message + "\n" + ex.StackTrace, LogType.Fatal);
                    Log.Information(ex.Message + "\n" + ex.StackTrace);
                }

            }
            // The DTO goes through DescribeForLog so that card data and the receipt never reach
            // the log in clear text, while the codes are logged raw.
            Log.Information(string.Format("ReturnValues(): LastResult={0}, ResponseCode={1}, LastErrorCode={2}, responseDTO={3}", result, POSTerminal.ResponseCode, POSTerminal.LastErrorCode, DescribeForLog(responseDTO)));
            // Either branch can end here, so result is always a ResponseDTO, empty when nothing
            // was copied.
            return new BaseResponseDTO()
            {
                success = success,
                result = responseDTO
            };
        }

        /// <summary>
        /// Builds a JObject from the DTO and replaces five sensitive properties with "***". A
        /// property that is absent or null is left as it is, so the log still shows when a value
        /// was never set.
        /// </summary>
        private static string DescribeForLog(ResponseDTO dto)
        {
            JObject json = JObject.FromObject(dto);
            foreach (string name in new[] { "pan", "card_holder", "exp_date", "auth_code", "receipt" })
            {
                JToken token = json[name];
                // json[name] yields null for a property the serialized object lacks, and this
                // check skips it instead of adding a new key.
                if (token != null && token.Type != JTokenType.Null)
                    json[name] = "***";
            }
            // Formatting.None keeps the JSON on a single line so it fits in one log entry.
            return json.ToString(Formatting.None);
        }
    }
}
