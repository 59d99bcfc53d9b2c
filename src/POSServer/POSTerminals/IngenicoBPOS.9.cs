/*
 * Voids an earlier transaction on an Ingenico terminal and reports the outcome as a
 * BaseResponseDTO. The connection is opened with CommOpenByType, the void is sent with the invoice
 * number and the merchant id parsed as a byte, and ReturnValues then decides whether it succeeded.
 * On failure, getStatusCode picks a status whose localized texts (for lang) fill code, error and
 * msg. A failed void also sends Cancel before the connection is closed.
 */
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using Newtonsoft.Json;
using Serilog;
using System;
using CommonClasses.ClassesExtension;

using CommonClasses;

namespace POSServer.POSTerminals 
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information($"Start run command \"Void\"");
            BaseResponseDTO result = new BaseResponseDTO();
            if (value == null)
            {
                // A null request never touches the terminal; it gets the ValueIsNullOrEmpty status
                // texts.
                result.success = false;
                result.code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                result.error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang);
                result.msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang);
            }
            else
            {
                if (CommOpenByType()) 
                {
                    try
                    {
                        // byte.Parse throws for a null, non-numeric or out-of-range merchant id
                        // (for example "300" is above 255); the catch below turns that into an
                        // error response.
                        POSTerminal.Void(value.invoicenum, byte.Parse(value.merchant_id));
                        var br = ReturnValues();
                        if (br.success)
                        {
                            result.success = true;
                            // On success, code carries the terminal's LastErrorCode instead of a
                            // TerminalStatuses code.
                            result.code = POSTerminal.LastErrorCode;
                            result.result = br.result;
                        }
                        else
                        {
                            result.success = false;
                            var statusCode = getStatusCode();
                            switch (statusCode)
                            {
                                case TerminalStatuses.ResultCodeIsUnknown:
                                    result.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                                    // With LastErrorCode 4, the text starts with the terminal's
                                    // ResponseCode; otherwise it starts with the error code. For
                                    // example, error code 7 with a blank description gives
                                    // "ErrorCode=7 : Unknown description".
                                    result.error = (POSTerminal.LastErrorCode == 4 ? string.Format("ResponseCode={0}", POSTerminal.ResponseCode) : string.Format("ErrorCode={0}", POSTerminal.LastErrorCode)) + " " + (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? (": " + POSTerminal.LastErrorDescription) : ": Unknown description");
                                    result.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                                    break;
                                default:
                                    result.code = statusCode.Code();
                                    result.error = statusCode.Description(lang);
                                    // The terminal's own description, when present, is appended
                                    // after the localized status text.
                                    if (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) result.error = $"{result.error}. {POSTerminal.LastErrorDescription}";
                                    result.msg = statusCode.DescriptionAdditional(lang);
                                    break;
                            }
                            Log.Information($"Runing command \"Cancel\"");
                            // Cancel runs on the connection that is still open, before CommClose
                            // below.
                            POSTerminal.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        result.success = false;
                        ExceptionAdditionalData exdata = ex.AdditionalData();
                        result.code = exdata.ErrorCode;
                        // The whole request is serialized into the error text so the failing input
                        // appears in the response.
                        result.error = exdata.ErrorMessage + " => value : " + JsonConvert.SerializeObject(value);
                        result.msg = exdata.ErrorDescription;
                    }
                    // Runs after success, failure or a caught exception, closing the connection
                    // opened at the CommOpenByType check; it is not reached when opening failed.
                    POSTerminal.CommClose();
                }
                else
                {
                    result.success = false;
                    // The open failed, so the same status mapping is used, but neither Cancel nor
                    // CommClose is called.
                    var statusCode = getStatusCode();
                    switch (statusCode)
                    {
                        case TerminalStatuses.ResultCodeIsUnknown:
                            result.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                            result.error = (POSTerminal.LastErrorCode == 4 ? string.Format("ResponseCode={0}", POSTerminal.ResponseCode) : string.Format("ErrorCode={0}", POSTerminal.LastErrorCode)) + " " + (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? (": " + POSTerminal.LastErrorDescription) : ": Unknown description");
                            result.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                            break;
                        default:
                            result.code = statusCode.Code();
                            result.error = statusCode.Description(lang);
                            if (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) result.error = $"{result.error}. {POSTerminal.LastErrorDescription}";
                            result.msg = statusCode.DescriptionAdditional(lang);
                            break;
                    }
                }
            }
            return result;
        }
    }
}
