/*
 * Handles a refund on the Ingenico terminal. A request with an invoice number is passed to Void,
 * and one without an RRN is rejected. Otherwise the port is opened, the refund is sent, its
 * outcome is read through ReturnValues, and the port is closed. After a successful refund a
 * Confirm may follow, and its result can change the returned code; after a failed one a Cancel is
 * sent. Failures are mapped to a TerminalStatuses code through getStatusCode, or, when that yields
 * None, to text built from the terminal's last error or response code.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using System;
using Newtonsoft.Json;
using Serilog;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information($"Start run command \"Refund\"");

            // An invoice number takes precedence, so Void handles the whole request and the RRN
            // check is skipped; a null value falls through to the RRN check, which then fails.
            if (!String.IsNullOrWhiteSpace(value?.invoicenum)) return Void(value);

            var result = new BaseResponseDTO();

            // The refund needs the RRN of the original transaction; without it nothing is sent to
            // the terminal.
            if (String.IsNullOrWhiteSpace(value?.rrn))
            {
                result.success = false;
                result.code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                result.error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang);
                result.msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang);
                return result;
            }

            if (CommOpenByType())
            {
                try
                {
                    // byte.Parse throws when merchant_id is not a number from 0 to 255, and the
                    // catch below turns that into an error result.
                    POSTerminal.Refund(value.amount, value.discount, byte.Parse(value.merchant_id), value.rrn);
                    var res = ReturnValues();

                    if (res.success)
                    {
                        result.success = true;

                        result.code = POSTerminal.LastErrorCode;
                        result.result = res.result;
                        // Confirm is sent here only when isConfirmEnabled is false; otherwise the
                        // code stays the raw LastErrorCode set above.
                        if (!isConfirmEnabled)
                        {
                            Log.Information($"Runing command \"Confirm\"");
                            POSTerminal.Confirm();
                            res = ReturnValues();
                            if (res.success)
                            {
                                result.success = true;

                                try
                                {
                                    // After Confirm, a LastErrorCode of 4 together with
                                    // ResponseCode -8, 8 or 1008 is reported as code 0. Any other
                                    // value is used only if its text parses as an integer;
                                    // otherwise the code set before Confirm is kept.
                                    if ((int)POSTerminal.LastErrorCode == 4 && (POSTerminal.ResponseCode == -8 || POSTerminal.ResponseCode == 8 || POSTerminal.ResponseCode == 1008))
                                    {
                                        result.code = 0;
                                    }
                                    else
                                    {
                                        if (Int32.TryParse(POSTerminal.LastErrorCode.ToString(), out int code)) result.code = code;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Fatal(ex.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        result.success = false;

                        // None means getStatusCode found no known status for the terminal's last
                        // state.
                        var statusCode = getStatusCode();
                        if (statusCode == TerminalStatuses.None)
                        {
                            result.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                            // With LastErrorCode 4 the ResponseCode is shown, otherwise the error
                            // code, for example "ErrorCode=2 : Unknown description" when the
                            // terminal gives no description.
                            result.error = (POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : $": Unknown description");
                            result.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                        }
                        else
                        {
                            result.code = statusCode.Code();
                            result.error = statusCode.Description(lang);
                            if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) result.error = $"{result.error}. {POSTerminal.LastErrorDescription}";
                            result.msg += statusCode.DescriptionAdditional(lang);
                        }

                        Log.Information($"Runing command \"Cancel\"");
                        // The failed refund is cancelled on the terminal before the port is closed
                        // below.
                        POSTerminal.Cancel();
                    }
                }
                catch (Exception ex)
                {
                    result.success = false;

                    var exception = ex.AdditionalData();
                    result.code = exception.ErrorCode;
                    // The request is serialized into the error text so that the failing input
                    // appears in the response.
                    result.error = exception.ErrorMessage + " => value : " + JsonConvert.SerializeObject(value);
                    result.msg = exception.ErrorDescription;
                }

                // This runs after both the normal and the exception path, because the catch does
                // not rethrow.
                POSTerminal.CommClose();
            }
            else
            {
                result.success = false;

                // The port could not be opened. The same status mapping as for a failed refund is
                // used, but no Cancel is sent.
                var statusCode = getStatusCode();
                if (statusCode == TerminalStatuses.None)
                {
                    result.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    result.error = (POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : $": Unknown description");
                    result.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    result.code = statusCode.Code();
                    result.error = statusCode.Description(lang);
                    if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) result.error = $"{result.error}. {POSTerminal.LastErrorDescription}";
                    result.msg = statusCode.DescriptionAdditional(lang);
                }
            }

            Log.Information($"Return: " + Newtonsoft.Json.JsonConvert.SerializeObject(result));

            return result;
        }
    }
}
