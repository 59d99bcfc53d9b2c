/*
 * Opens the connection to the terminal library object and reports driver state for this partial
 * class. OpenConnect calls CommOpenByType, which closes any current link and reopens it according
 * to the configured Mode: serial, auto-detected serial or TCP. On failure, OpenConnect fills a
 * BaseResponseDTO from the status that getStatusCode maps, or from the terminal's raw error fields
 * when no status maps. DriverProtocolInformation and IsDriverInstalled report whether the terminal
 * object exists or can be created.
 */
using System;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using Serilog;

namespace POSServer.POSTerminals
{
    internal partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Every branch sets response.success, and the method returns that same flag, so callers
        /// read the details through the out parameter.
        /// </summary>
        private bool OpenConnect(out BaseResponseDTO response)
        {
            response = new BaseResponseDTO();
            if (POSTerminal == null)
            {
                response.success = false;
                response.code = TerminalStatuses.DriverNotRegistered.Code();
                response.error = TerminalStatuses.DriverNotRegistered.Description(lang);
                response.msg = TerminalStatuses.DriverNotRegistered.DescriptionAdditional(lang);
            }
            else if (CommOpenByType())
            {
                response.success = true;
            }
            else
            {
                response.success = false;
                TerminalStatuses statusCode = getStatusCode();
                // A zero status means no known status matched, so the error text is built from raw
                // terminal fields; for example, LastErrorCode 7 with a blank description gives
                // "ErrorCode=7 : Unknown description".
                if (statusCode == 0)
                {
                    response.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    string codeText;
                    // When LastErrorCode is 4, the terminal's ResponseCode is reported instead of
                    // the error code.
                    if (POSTerminal.LastErrorCode == 4)
                    {
                        codeText = string.Format("ResponseCode={0}", (object)POSTerminal.ResponseCode);
                    }
                    else
                    {
                        codeText = string.Format("ErrorCode={0}", (object)POSTerminal.LastErrorCode);
                    }
                    string descriptionText;
                    if (!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                    {
                        descriptionText = string.Format(": {0}", (object)POSTerminal.LastErrorDescription);
                    }
                    else
                    {
                        descriptionText = ": Unknown description";
                    }
                    response.error = codeText + " " + descriptionText;
                    response.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    response.code = statusCode.Code();
                    response.error = statusCode.Description(lang);
                    response.msg = statusCode.DescriptionAdditional(lang);
                }
            }
            return response.success;
        }

        private bool CommOpenByType()
        {
            if (POSTerminal == null)
            {
                return false;
            }
            else
            {
                // This flag is set before the switch, so it is true in TCP mode even if the open
                // then fails.
                isEthConnected = Mode.ToLower().Contains("commopentcp");
                Log.Information("Start run command \"CommOpen\"");
                // Closing first means each call starts from a fresh link rather than a previously
                // opened one.
                POSTerminal.CommClose();
                switch (Mode.ToLower())
                {
                    case "commopen":
                    {
                        // The overload depends on OS: the uint form on win_x86 and the string form
                        // elsewhere.
                        if (OS == OSFamily.win_x86)
                        {
                            POSTerminal.CommOpen((uint)SerialPort, BaudRate);
                        }
                        else
                        {
                            POSTerminal.CommOpen((string)SerialPort, BaudRate);
                        }
                        break;
                    }
                    case "commopenauto":
                    {
                        POSTerminal.CommOpenAuto(BaudRate);
                        break;
                    }
                    case "commopentcp":
                    {
                        POSTerminal.CommOpenTCP(IP, PortIP.ToString());
                        break;
                    }
                    // An unrecognised Mode returns false without calling ReturnValues, so
                    // OpenConnect's status lookup sees whatever the terminal last reported.
                    default:
                    {
                        return false;
                    }
                }
                // Success is taken from ReturnValues after the open call, not from the open call
                // itself.
                return ReturnValues().success;
            }
        }

        public override Result DriverProtocolInformation()
        {
            Log.Information("Start run command \"DriverProtocolInformation\"");
            Result result;
            try
            {
                // A missing terminal object still yields Ok, marked as not installed and carrying
                // the command that registers the driver.
                if (POSTerminal == null)
                {
                    result = Result.Ok(new DriverProtocolSchema()
                    {
                        DriverInstalled = false,
                        DriverRegisterCommand = InstallDriverPath
                    });
                }
                else
                {
                    DriverProtocolSchema driverProtocolSchema = new DriverProtocolSchema();
                    driverProtocolSchema.DriverInstalled = true;
                    driverProtocolSchema.Information = POSTerminal.LibraryVersion;
                    result = Result.Ok(driverProtocolSchema);
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as one from reading LibraryVersion, become a failed Result
                // whose code and texts come from ex.AdditionalData().
                Log.Fatal("Exception > " + ex.Message);
                ExceptionAdditionalData exceptionAdditionalData = ex.AdditionalData();
                result = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                });
            }
            return result;
        }

        public override Result IsDriverInstalled()
        {
            // CreateObject supplies the answer; on failure, the message stored in
            // lastValidationError is returned.
            if (CreateObject())
            {
                return Result.Ok();
            }
            return Result.Fail(lastValidationError.ErrorMessage);
        }
    }
}
