/*
 * Queries an Ingenico terminal for its info and turns the driver's outcome into a Result.
 * GetTerminalInfo opens the connection, runs the info command, reads the driver's return values
 * and closes the connection. Any failure is mapped through getStatusCode to a localized
 * ErrorResponse. A None status falls back to ResultCodeIsUnknown, carrying the driver's raw codes
 * and text. GetAcquirers does no terminal work and returns a new Merchants object.
 */
using System;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal;
using CommonClasses.Devices.POSTerminal.Commands;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using Serilog;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS: POSInterfaceBase
    {
        /// <summary>
        /// Get terminal info
        /// </summary>
        public override Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");

            // Without a driver object no command can run, so this fails with DriverNotRegistered
            // before touching the connection.
            if (POSTerminal == null)
            {
                return Result.Fail(new ErrorResponse { success = false, code = TerminalStatuses.DriverNotRegistered.Code(), description = TerminalStatuses.DriverNotRegistered.Description(lang), error = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(lang) });
            }

            if (CommOpenByType())
            {
                Result result;

                // The return value of POSGetInfo is ignored; success is judged from ReturnValues
                // below.
                POSTerminal.POSGetInfo();

                var ret = ReturnValues();

                if (ret.success)
                {
                    result = Result.Ok(new BaseResponseDTO { success=ret.success, result= ret.result});
                }
                else
                {
                    var statusCode = getStatusCode();

                    // A None status has no text of its own, so the description is built from the
                    // driver's raw error fields instead.
                    if (statusCode == TerminalStatuses.None)
                    {
                        var lastError = new ErrorResponse();
                        lastError.success = false;
                        lastError.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                        // The error code is shown unless it equals CommonResponses.Failed, in
                        // which case the response code is shown; e.g. LastErrorCode 5 with
                        // description "Timeout" gives "ErrorCode=5 : Timeout", since msg2 starts
                        // with a colon and the join adds a space.
                        var msg1 = POSTerminal.LastErrorCode != (Int32)CommonResponses.Failed ? $"ErrorCode={POSTerminal.LastErrorCode}" : $"ResponseCode={POSTerminal.ResponseCode}";
                        var msg2 = !String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description";
                        lastError.description = $"{msg1} {msg2}";
                        lastError.error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                        result = Result.Fail(lastError);
                    }
                    else
                    {
                        result = Result.Fail(new ErrorResponse { success = false, code = statusCode.Code(), description = statusCode.Description(lang), error = statusCode.DescriptionAdditional(lang) });
                    }
                }

                // Runs after both the success and failure branches, so the connection opened above
                // is closed before returning.
                POSTerminal.CommClose();

                return result;
            }

            // Reached only when the connection could not be opened, so nothing is closed; the
            // failure is mapped the same way as a failed command.
            var statCode = getStatusCode();
            if(statCode == TerminalStatuses.None)
            {
                var lastError = new ErrorResponse();
                lastError.success = false;
                lastError.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                var msg1 = POSTerminal.LastErrorCode != (Int32)CommonResponses.Failed ? $"ErrorCode={POSTerminal.LastErrorCode}" : $"ResponseCode={POSTerminal.ResponseCode}";
                var msg2 = !String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description";
                lastError.description = $"{msg1} {msg2}";
                lastError.error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                return Result.Fail(lastError);
            }

            return Result.Fail(new ErrorResponse { success = false, code = statCode.Code(), description = statCode.Description(lang), error = statCode.DescriptionAdditional(lang) });
        }

        public override Merchants GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");

            // No acquirer list is read from the terminal; nothing is added to the returned object.
            return new Merchants();
        }
    }
}
