/*
 * Checks that the payment terminal answers. Ping opens the link with CommOpenByType, sends the
 * terminal's Ping, reads the outcome through ReturnValues and closes the link again. When opening
 * or pinging fails, the status from getStatusCode is turned into a code, an error text and a
 * message in the current language. The caller gets either a plain success or a failure that
 * carries that response.
 */
using System;
using System.ComponentModel;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Response;
using Serilog;
using CommonClasses.Localization;
using CommonClasses.Devices.POSTerminal;

namespace POSServer.POSTerminals
{
    internal partial class IngenicoBPOS : POSInterfaceBase
    {
        #region Class options

        #endregion

        #region Class methods

        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");

            // With no terminal object there is nothing to open, so the method fails at once with
            // the text "Driver not registered".
            if (POSTerminal == null)
            {
                ValidationError validationError = new ValidationError();
                validationError.ErrorMessage = "Driver not registered";
                validationError.ErrorType = "POS terminal";
                return Result.Fail<DeviceDTO>("Driver not registered");
            }

            BaseResponseDTO responseResult = new BaseResponseDTO();

            if (CommOpenByType())
            {           
                POSTerminal.Ping();

                var result = ReturnValues();

                responseResult.success = result.success;
                responseResult.result = result.result;

                if(responseResult.success == false)
                {              
                    // A status of zero means the driver gave no recognised status, so the raw
                    // driver codes are reported instead.
                    TerminalStatuses code = getStatusCode();
                    if (code == 0)
                    {
                        responseResult.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                        // When LastErrorCode is 4, the terminal's ResponseCode is shown instead of
                        // the error code. For example, LastErrorCode 7 with a blank description
                        // gives "ErrorCode=7 : Unknown description".
                        responseResult.error = (POSTerminal.LastErrorCode == 4 ? String.Format("ResponseCode={0}", POSTerminal.ResponseCode) : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description");
                        responseResult.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                    }
                    else
                    {
                        responseResult.code = code.Code();
                        responseResult.error = code.Description(lang);
                        // The driver's own description, when present, follows the localised text
                        // after ". ".
                        if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                            responseResult.error = $"{responseResult.error}. {POSTerminal.LastErrorDescription}";
                        responseResult.msg = code.DescriptionAdditional(lang);
                    }
                }
                // The link is closed only on this branch, because only here was it opened.
                POSTerminal.CommClose();
            }
            else
            {
                responseResult.success = false;
                // Opening failed, so the status is read and reported the same way as for a failed
                // ping.
                TerminalStatuses code = getStatusCode();
                if (code == 0)
                {
                    responseResult.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    responseResult.error = (POSTerminal.LastErrorCode == 4 ? String.Format("ResponseCode={0}", POSTerminal.ResponseCode) : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description");
                    responseResult.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    responseResult.code = code.Code();
                    responseResult.error = code.Description(lang);
                    if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                        responseResult.error = $"{responseResult.error}. {POSTerminal.LastErrorDescription}";
                    responseResult.msg = code.DescriptionAdditional(lang);
                }
            }

            if (responseResult.success == false)
            {
                return Result.Fail<BaseResponseDTO>(responseResult);
            }
            else
            {
                // A successful ping returns Ok without the response object.
                return Result.Ok();
            }
        }

        #endregion


    }
}
