/*
 * Runs Verifone commands through the driver's PosApi and turns each answer into a Result.
 * RunCommand first makes sure the link is up through Connect, then copies the Parameters into a
 * request dictionary and calls Execute. ToResponseDTO maps the answer dictionary. A code other
 * than POS_OK goes through GetTerminalStatus and Fail; POS_OK is wrapped as a success. The link
 * state (DeviceConnected, StayOnConnect) lives on the driver, so it outlives this block. Dispose
 * closes the link unless the driver holds it.
 */
using System;
using System.Collections.Generic;
using CardPay;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using Serilog;

namespace POSServer.POSTerminals.Verifone
{
    /// <summary>
    /// Сеанс роботи з терміналом Verifone Printec через PosApi. Зв'язок відкривається першою
    /// командою і закривається в Dispose, якщо драйвер не тримає його (StayOnConnect) для
    /// наступного кроку оплати.
    /// </summary>
    class CommandBlock : IDisposable
    {
        readonly POSDriver _driver;
        /// <summary>
        /// When set, Connect drops an open link and dials again, unless the driver holds the link.
        /// </summary>
        readonly bool _needReconnect;
        /// <summary>
        /// Language of the status texts Fail writes; nothing in this class changes it.
        /// </summary>
        Language lang = Language.Uk;

        /// <summary>
        /// Термінал зупинив оплату і чекає рішення щодо підпису (ResumePayment).
        /// </summary>
        public bool IsPaymentSignMode { get; private set; }

        public CommandBlock(POSDriver driver, bool needReconnect)
        {
            _driver = driver;
            _needReconnect = needReconnect;
        }

        public void Dispose()
        {
            // A held link stays open for the next payment step. A link that is not connected needs
            // no Disconnect.
            if (_driver.StayOnConnect || !_driver.DeviceConnected)
                return;
            _driver.posApi.Disconnect();
            // Cleared so that the next Connect dials again instead of treating a closed link as
            // open.
            _driver.DeviceConnected = false;
        }

        /// <summary>
        /// A link the driver holds open is reused even when reconnecting is asked for, so a
        /// payment waiting for the signature decision is not lost.
        /// </summary>
        Result Connect()
        {
            // Example: the link is connected, the driver does not hold it, and needReconnect is
            // true. This check fails, so the link is dropped below and dialled again.
            if (_driver.DeviceConnected && (_driver.StayOnConnect || !_needReconnect))
                return Result.Ok();

            if (_driver.DeviceConnected)
                _driver.posApi.Disconnect();

            int code = _driver.posApi.Connect(_driver.connectPath, _driver.logName);
            // Any code other than POS_OK marks the driver as not connected, and that code is
            // carried into the error text.
            _driver.DeviceConnected = code == PosApi.POS_OK;
            return _driver.DeviceConnected ? Result.Ok() : Fail(TerminalStatuses.POSTerminalNotConnected, code, null);
        }

        /// <summary>
        /// Runs one terminal command: Result&lt;BaseResponseDTO&gt; when the terminal approves it,
        /// otherwise Result&lt;ErrorResponse&gt;, whose result holds what the terminal did return.
        /// </summary>
        public Result RunCommand(PosApi.Action action, Parameters parameters = null)
        {
            Log.Information($"Start terminal command \"{action}\"");
            // Reset first, so that a failed command or an exception never leaves the flag set from
            // an earlier payment.
            IsPaymentSignMode = false;
            try
            {
                var connect = Connect();
                if (!connect.Success)
                    return connect;

                var request = new Dictionary<string, string>();
                // If a key repeats, the last value wins. With no parameters the request is empty.
                foreach (var parameter in parameters?.values ?? new List<Parameter>())
                    request[parameter.action] = parameter.value;

                var answer = new Dictionary<string, string>();
                int code = _driver.posApi.Execute(action, request, answer);
                // The answer is mapped even when the command fails, so Fail can still pass on what
                // the terminal returned.
                var result = ToResponseDTO(action, answer);

                if (code != PosApi.POS_OK)
                    return Fail(GetTerminalStatus(code), code, result);

                IsPaymentSignMode = result.signature_required;
                return Result.Ok(new BaseResponseDTO
                {
                    success = true,
                    code = TerminalStatuses.Success.Code(),
                    terminalStatus = TerminalStatuses.Success,
                    result = result
                });
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                // An exception carries no terminal result; the ErrorResponse holds only the codes
                // and texts taken from it.
                var fail = ex.AdditionalData();

                return Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = fail.ErrorCode,
                    description = fail.ErrorMessage,
                    error = fail.ErrorDescription
                });
            }
        }

        /// <summary>
        /// The description is the status text followed by " &gt; Response code = " and the raw
        /// PosApi code. The result is wrapped in a BaseResponseDTO so that ConvertData can unwrap
        /// it.
        /// </summary>
        Result Fail(TerminalStatuses status, int code, ResponseDTO result)
        {
            Log.Error($"Verifone error > {status} ({code})");
            return Result.Fail(new ErrorResponse
            {
                success = false,
                code = status.Code(),
                description = $"{status.Description(lang)} > Response code = {code}",
                error = status.DescriptionAdditional(lang),
                result = result == null ? null : new BaseResponseDTO { success = false, code = status.Code(), terminalStatus = status, result = result }
            });
        }

        /// <summary>
        /// Any code not listed here, including an unlisted PosApi error, gives ResultCodeIsUnknown.
        /// </summary>
        static TerminalStatuses GetTerminalStatus(int code)
        {
            switch (code)
            {
                case PosApi.POS_ERROR_CONNECT: return TerminalStatuses.POSTerminalNotConnected;
                case PosApi.POS_ERROR_TIMEOUT: return TerminalStatuses.TimedOut;
                case PosApi.POS_ERROR_DECLINED: return TerminalStatuses.Decline;
                case PosApi.POS_ERROR_NOT_FOUND: return TerminalStatuses.OriginalRequestNotFound;
                case PosApi.POS_ERROR_PARAMETER: return TerminalStatuses.ArgumentError;
                default: return TerminalStatuses.ResultCodeIsUnknown;
            }
        }

        /// <summary>
        /// Known answer fields go to their ResponseDTO members; the rest (host name, host count,
        /// terminal data) go to AdditionalProperties under their PosApi names.
        /// </summary>
        static ResponseDTO ToResponseDTO(PosApi.Action action, Dictionary<string, string> answer)
        {
            var result = new ResponseDTO();
            foreach (var field in answer)
            {
                switch (field.Key)
                {
                    case PosApi.POS_TRANS_ID:
                        // TryParse leaves 0 when the text is not a number, so a bad field reads as
                        // 0 instead of failing the command.
                        uint.TryParse(field.Value, out uint txnNum);
                        result.txn_num = txnNum;
                        break;
                    case PosApi.POS_TRANS_CODE:
                        result.rrn = field.Value;
                        break;
                    case PosApi.POS_TRANS_RECEIPT:
                        // The text is kept in receipt_no even when it is not numeric and
                        // invoice_num is left at 0.
                        uint.TryParse(field.Value, out uint invoiceNum);
                        result.invoice_num = invoiceNum;
                        result.receipt_no = field.Value;
                        break;
                    case PosApi.POS_AMOUNT:
                        uint.TryParse(field.Value, out uint amount);
                        result.amount = amount;
                        break;
                    case PosApi.POS_CURRENCY:
                        result.currency_code = field.Value;
                        break;
                    case PosApi.POS_MERCHANT_ID:
                        result.merchant_id = field.Value;
                        break;
                    case PosApi.POS_CONFIRM_SIGN:
                        // Only the exact text "1" counts as required.
                        result.signature_required = field.Value == "1";
                        break;
                    case PosApi.POS_REPORT:
                        result.receipt = field.Value;
                        break;
                    default:
                        result.AddExternalKey(field.Key, field.Value);
                        break;
                }
            }

            // Only for GetTerminalInfo does the POS_DATA field also fill terminal_info.
            if (action == PosApi.Action.GetTerminalInfo && answer.TryGetValue(PosApi.POS_DATA, out string info))
                result.terminal_info = info;

            return result;
        }
    }
}
