/*
 * Sends one command to a payment terminal over a byte transport and turns the terminal's JSON
 * reply into a common result object. RunCommand builds a JSON request, wraps it as three header
 * bytes, a big-endian 16-bit length, the UTF-8 body and an XOR checksum, and writes it through
 * DeviceTransport. It then reads the header and body back, checks the checksum and inspects the
 * reply's error flag. For financial and report commands it polls GetStatus once a second by
 * calling itself, and then fetches the stored outcome with a second recursive call. Other
 * successful replies are mapped field by field into a BaseResponseDTO by getResponse. The
 * transport connection is opened inside each RunCommand, reused between calls unless reconnecting
 * is requested, and closed by Dispose.
 */
using CommonClasses.ClassesExtension;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using Newtonsoft.Json;
using POSServer.POSTerminals.SSI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace POSServer.POSTerminals.SSI
{
    /// <summary>
    /// Owns one transport connection per instance, so callers should dispose it to close the port
    /// or socket opened by RunCommand.
    /// </summary>
    internal class CommandBlock : IDisposable
    {
        #region Data

        /// <summary>
        /// Stays null until the first RunCommand calls Connect; each reconnect replaces it with a
        /// fresh transport.
        /// </summary>
        private DeviceTransport _device = null;

        /// <summary>
        /// Device settings passed in by the caller; only its Properties are used, to build the
        /// transport.
        /// </summary>
        private CommonClasses.Devices.POSDeviceDTO _deviceConfig;
        /// <summary>
        /// Read through each time, so a null config gives null properties to the transport
        /// constructor.
        /// </summary>
        private POSConnectPropertiesBase _properties => _deviceConfig?.Properties;
        /// <summary>
        /// When true, every Connect closes and reopens the link, including each GetStatus poll made
        /// during a financial command.
        /// </summary>
        private readonly bool _needReconnect;

        private readonly ILogger logger;
        /// <summary>
        /// False both before the first connect and when the transport reports it is closed.
        /// </summary>
        private bool _IsConnected => _device?.IsConnected == true;

        /// <summary>
        /// Fixed language for the status descriptions placed in error responses.
        /// </summary>
        private CommonClasses.Language lang = CommonClasses.Language.Uk;
        /// <summary>
        /// Header bytes that open every outgoing packet; they are written as-is before the length
        /// field and the same three bytes are expected at the start of each reply.
        /// </summary>
        byte[] STX = new byte[] { 0x02, 0x66, 0x01 };
        #endregion

        #region .ctor

        /// <summary>
        /// Stores settings only; no connection is made until the first RunCommand.
        /// </summary>
        public CommandBlock(CommonClasses.Devices.POSDeviceDTO deviceDTO, bool needReconnect = false, ILogger parentLogger = null)
        {
            _deviceConfig = deviceDTO;
            _needReconnect = needReconnect;
            logger = parentLogger;
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Closes the transport if one was opened; close errors are logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        #endregion

        #region Connect/Disconnect

        /// <summary>
        /// Returns early when a link is already up and reconnecting is off; otherwise it tears down
        /// any old transport and opens a new one. Exceptions from the constructor or Open propagate
        /// to RunCommand, which reports them as HostNotFound.
        /// </summary>
        private bool Connect()
        {
            if (_IsConnected && !_needReconnect)
            {
                return true;
            }

            // Closes the previous transport before replacing it, so an old handle is not left open
            // when _device is reassigned.
            Disconnect();

            // A new transport is built for every reconnect, picking up the current device
            // properties.
            _device = new DeviceTransport(_properties, logger);
            _device.Open();

            return _IsConnected;
        }

        /// <summary>
        /// Swallows close failures so Dispose and reconnects never throw; _device keeps its
        /// reference afterwards.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                _device?.Close();
            }
            catch (Exception exc)
            {
                // Close errors are only logged, at Fatal level, and the caller continues as if the
                // close succeeded.
                logger?.Fatal(exc.Message ?? string.Empty);
            }
        }
        #endregion

        #region Internal functions

        /// <summary>
        /// Checksum over the JSON body only, not the header or length bytes. It XORs every byte
        /// together, so the body "{}" (0x7B, 0x7D) gives 0x7B ^ 0x7D = 0x06, and an empty array
        /// gives 0.
        /// </summary>
        private byte LRC(byte[] bytes)
        {
            byte SB = 0;
            foreach (byte b in bytes)
                SB = (byte)(SB ^ b); //Xor
            return SB;
        }

        /// <summary>
        /// Commands in this set are treated as asynchronous on the terminal: after an accepted
        /// reply RunCommand polls status and then fetches the result with GetLastResult. Balance
        /// and Echo are handled this way too.
        /// </summary>
        private bool IsFinancialOperation(Action action)
        {
            return
                action == Action.Purchase ||
                action == Action.Void ||
                action == Action.Refund ||
                action == Action.CashBack ||
                action == Action.Preauthorization ||
                action == Action.SalePreauth ||
                action == Action.VoidPreauth ||
                action == Action.Cash ||
                action == Action.Deposit ||
                action == Action.Balance ||
                action == Action.Echo;
        }
        /// <summary>
        /// Report commands follow the same polling as financial ones but finish with GetLastReport
        /// instead of GetLastResult.
        /// </summary>
        private bool IsReportOperation(Action action)
        {
            return
                action == Action.ZReport ||
                action == Action.XReport;
        }

        /// <summary>
        /// Runs one request/response exchange and always returns a Result rather than throwing for
        /// device or protocol errors. Recursive calls for status polling and for fetching the last
        /// result reuse the same connection and framing. With cmd Purchase, step 2 and no params,
        /// the body sent is {"method":"Purchase","step":"2"}.
        /// </summary>
        public CommonClasses.Result RunCommand(Action cmd, uint? step, Parameters @params = null)
        {
            CommonClasses.Result result;

            // The enum name is sent verbatim as the method string, so renaming an Action member
            // changes the wire command.
            var name = new Dictionary<string, object> { { "method", cmd.ToString() } };
            // A null or zero step is left out of the JSON; a present step is sent as an
            // invariant-culture string, not a number.
            if (step != null && step > 0)
            {
                name.Add("step", step.Value.ToString(CultureInfo.InvariantCulture));
            }
            // Entries with null or empty keys are dropped, and the "params" object is omitted
            // altogether when nothing remains.
            if (@params != null)
            {
                Dictionary<string, object> @params2 = new Dictionary<string, object>();
                foreach (var param in @params)
                {
                    if (!string.IsNullOrEmpty(param.Key))
                    {
                        @params2.Add(param.Key, param.Value);
                    }
                }

                if (@params2.Count > 0)
                {
                    name.Add("params", @params2);
                }
            }

            // The same JSON text is logged and then encoded, so the log shows exactly what is
            // sent.
            string json = JsonConvert.SerializeObject(name);
            logger?.Information($"Command > {json}");

            var packJSON = Encoding.UTF8.GetBytes(json);
            // The length field can only hold 0 to 65535; the cast keeps the low 16 bits, so a
            // 70000-byte body would be announced as 4464.
            var packLen = BitConverter.GetBytes((UInt16)packJSON.Length);
            // BitConverter gives the bytes low-first on little-endian machines; reversing them
            // puts the high byte first. For a 300-byte body, 0x012C becomes 01 2C on the wire.
            Array.Reverse(packLen, 0, 2);

            var pack = new List<byte>();
            pack.AddRange(STX);
            pack.AddRange(packLen);
            pack.AddRange(packJSON);
            // The checksum byte ends the packet, after the body it covers.
            pack.Add(LRC(packJSON));

            logger?.Information($"HEX > {BitConverter.ToString(pack.ToArray(), 0, pack.Count).Replace("-", "")}");

            // The outer try turns any remaining exception, including those from nested polling
            // calls, into a Result.Fail.
            try
            {
                try
                {
                    // Connect failures are caught here separately so they are reported as
                    // HostNotFound rather than through the general handler.
                    Connect();
                }
                catch (Exception serException)
                {
                    // Writes through Serilog's static Log, not the injected logger, so this
                    // message goes wherever the global logger is configured.
                    Log.Fatal(serException.Message ?? string.Empty, serException);
                    var description = serException.AdditionalData();
                    return CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                    {
                        success = false,
                        code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.HostNotFound.Code(),
                        description = description.ErrorMessage,
                        error = description.ErrorDescription
                    });
                }

                // Open may fail without throwing; in that case the branches below use the
                // transport's stored Exception or a generic execution error.
                if (_device.IsConnected)
                {
                    // Discards bytes already waiting in the stream so leftover data from an
                    // earlier exchange is not read as this reply's header.
                    _device.ClearStream();

                    // Отправляем   запрос
                    if (_device.WriteData(pack.ToArray()))
                    {
                        // First read takes only the five header bytes: three start bytes and two
                        // length bytes, which decide how much to read next.
                        var responseBytes = _device.ReadData(5, 3);
                        // A null read, such as when nothing arrives, is reported as
                        // ValueIsNullOrEmpty naming the command.
                        if (responseBytes == null)
                        {
                            logger?.Fatal($"Response is empty.");
                            result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                            {
                                success = false,
                                code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ValueIsNullOrEmpty.Code(),
                                description = $"{CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ValueIsNullOrEmpty.Description(lang)} => {cmd}",
                                error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
                            });
                        }
                        else
                        {
                            bool stx = responseBytes.Take(3).SequenceEqual(STX);
                            // The length arrives high byte first; reversing bytes 3 and 4 in place
                            // lets BitConverter read it on a little-endian machine. Header bytes
                            // 00 2A give 42.
                            Array.Reverse(responseBytes, 3, 2);
                            ushort length = BitConverter.ToUInt16(responseBytes, 3);
                            logger?.Information($"Response data len > {length}");

                            // One extra byte for the trailing checksum; a 42-byte body means 43
                            // bytes are read.
                            int dataLength = length + 1;

                            // A null or short second read makes the indexing below throw, and the
                            // general catch turns that into a failure.
                            var responseData = _device.ReadData((int)dataLength, 3);
                            var responseBody = responseData.Take((int)length).ToArray();
                            byte LRCBlockBody = LRC(responseBody);
                            // The last byte read is the device's checksum, compared with the XOR
                            // recomputed over the body bytes.
                            byte LRCBlockDevice = responseData[(long)dataLength - 1];
                            // A checksum mismatch skips parsing entirely and returns
                            // CommandExecutionError.
                            if (LRCBlockBody == LRCBlockDevice)
                            {
                                var body = Encoding.UTF8.GetString(responseBody);
                                logger?.Information($"Response data > {body}");

                                // Parsed as dynamic so the fields error, status, errorCode,
                                // errorDescription and params can be read by name without a fixed
                                // class.
                                dynamic response = JsonConvert.DeserializeObject(body);
                                // A body that deserializes to null, such as the text "null", is
                                // reported as CommandExecutionError carrying the raw body.
                                if (response == null)
                                {
                                    logger?.Fatal($"Response is invalid.");
                                    result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                                    {
                                        success = false,
                                        code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Code(),
                                        description = $"{CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Description(lang)} => {body}",
                                        error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                                    });
                                }
                                else if ((bool)response.error)
                                {
                                    logger?.Error($"Result false > \"{body}\".");
                                    CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses statuses = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.None;

                                    // Status replies are mapped from their status text; every
                                    // other command is mapped from its errorCode.
                                    if (cmd == Action.GetStatus)
                                    {
                                        statuses = TerminalsStatus_SSI_JSON.GetTerminalStatus((string)response.status);
                                    }
                                    else
                                    {
                                        statuses = ErrorCodeExtensions.GetErrorData((string)response.errorCode);
                                    }

                                    // If the mapping yields the zero value, the generic Error
                                    // status is used so the response always has a concrete code.
                                    if (statuses == 0)
                                    {
                                        statuses = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Error;
                                    }

                                    string errorDetail = string.Empty;
                                    // errorDetails is optional; any failure while reading it, such
                                    // as params being absent, is ignored and leaves the detail
                                    // empty.
                                    try
                                    {
                                        if (response.@params.ContainsKey("errorDetails"))
                                        {
                                            errorDetail = (string)response.@params["errorDetails"];
                                        }
                                    }
                                    catch (Exception)
                                    { }

                                    // The description joins the status text with the device's own
                                    // code and message. With errorCode 12, errorDescription
                                    // "Declined" and detail "limit", it ends in "=> (12) Declined
                                    // (limit)"; without a detail the parenthesised part is
                                    // dropped.
                                    result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                                    {
                                        success = false,
                                        code = statuses.Code(),
                                        description = $"{statuses.Description(lang)} => ({response.errorCode}) {(!string.IsNullOrWhiteSpace(errorDetail) ? $"{response.errorDescription} ({errorDetail})" : response.errorDescription)}",
                                        error = statuses.DescriptionAdditional(lang)
                                    });
                                }
                                else
                                {
                                    // A successful status reply returns straight away with only
                                    // terminalStatus filled; this is what ends each recursive poll
                                    // without further polling.
                                    if (cmd == Action.GetStatus)
                                    {
                                        return CommonClasses.Result.Ok(new CommonClasses.BaseResponseDTO { terminalStatus = TerminalsStatus_SSI_JSON.GetTerminalStatus((string)response.status) });
                                    }
                                    else if (IsFinancialOperation(cmd) || IsReportOperation(cmd))
                                    {
                                        // Starts as None so the loop runs at least one poll before
                                        // any status is known.
                                        CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses terminalStatus = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.None;
                                        // The loop has no count limit. It ends only when a poll
                                        // fails or the status reaches StandbyMode or
                                        // PaymentSignMode; a poll returning an unexpected result
                                        // type keeps the previous status and polls again.
                                        do
                                        {
                                            // Waits one second before each poll, so a command that
                                            // needs five polls takes at least five seconds here.
                                            Thread.Sleep(1000);
                                            // Recursive call with no step; because cmd is
                                            // GetStatus inside it, that call returns the status
                                            // directly instead of polling again.
                                            result = RunCommand(Action.GetStatus, null);

                                            if (result.Success)
                                            {
                                                try
                                                {
                                                    // Only Result<BaseResponseDTO> carries a status;
                                                    // other result types are logged and leave
                                                    // terminalStatus unchanged.
                                                    if (result is CommonClasses.Result<CommonClasses.BaseResponseDTO> response1)
                                                    {
                                                        terminalStatus = response1.GetData().terminalStatus;
                                                    }
                                                    else
                                                    {
                                                        logger?.Error($"Unknown type result {JsonConvert.SerializeObject(result)}");
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    logger?.Fatal(exc.Message ?? string.Empty, exc);
                                                }
                                            }
                                        }
                                        // A failed poll stops the loop and that failure becomes
                                        // this method's result, without the final fetch.
                                        while (result.Success && (terminalStatus != CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.StandbyMode &&
                                            terminalStatus != CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.PaymentSignMode));
                                        // The final fetch happens only after the terminal reports
                                        // one of the two idle modes.
                                        if (result.Success)
                                        {
                                            // Another one-second pause separates the last status
                                            // poll from the result request.
                                            Thread.Sleep(1000);
                                            if (IsFinancialOperation(cmd))
                                            {
                                                result = RunCommand(Action.GetLastResult, null);
                                            }
                                            else if (IsReportOperation(cmd))
                                            {
                                                result = RunCommand(Action.GetLastReport, null);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Only the reply's params object is mapped; the top-level
                                        // fields are not passed on.
                                        result = getResponse(response.@params);
                                    }
                                }
                            }
                            else
                            {
                                // Logs the body as received even though its checksum did not
                                // match.
                                logger?.Fatal($"Response is invalid > \"{Encoding.UTF8.GetString(responseBody.Take((int)length).ToArray())}\".");
                                result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                                {
                                    success = false,
                                    code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Code(),
                                    description = $"{CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Description(lang)} => {cmd}",
                                    error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                                });
                            }
                        }
                    }
                    else
                    {
                        // Logged at Information level; the caller still receives a
                        // CommandExecutionError naming the command.
                        logger?.Information($"Can't send a request \"{cmd}\" to POS.");
                        result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Code(),
                            description = $"{CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Description(lang)} => {cmd}",
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                        });
                    }
                }
                else if (_device.Exception != null)
                {
                    // The transport's stored exception supplies the code and texts through
                    // AdditionalData, so the error details come from the transport layer.
                    var serException = _device.Exception;
                    Log.Fatal(serException.Message ?? string.Empty, serException);
                    var description = serException.AdditionalData();
                    result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                    {
                        success = false,
                        code = description.ErrorCode,
                        description = description.ErrorMessage,
                        error = description.ErrorDescription
                    });
                }
                else
                {
                    // Neither connected nor carrying an exception: reported as a generic execution
                    // error naming the command.
                    result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                    {
                        success = false,
                        code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Code(),
                        description = $"{CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.Description(lang)} => {cmd}",
                        error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                    });
                }
            }
            catch (ServiceCommandsExceptions sryException)
            {
                // Service exceptions already carry a code and texts, so they are passed through
                // without logging.
                result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                {
                    success = false,
                    code = sryException.ErrorCode,
                    description = sryException.ErrorMessage,
                    error = sryException.ErrorDescription
                });
            }
            catch (Exception exc)
            {
                // Any other exception, including one thrown inside a nested polling call, is
                // logged and converted using its AdditionalData.
                Log.Fatal(exc.Message ?? string.Empty, exc);
                var description = exc.AdditionalData();
                result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                {
                    success = false,
                    code = description.ErrorCode,
                    description = description.ErrorMessage,
                    error = description.ErrorDescription
                });
            }

            return result;
        }
        /// <summary>
        /// Convenience overload that sends no step; a step of 0 is omitted from the JSON just like
        /// null.
        /// </summary>
        public CommonClasses.Result RunCommand(Action cmd, Parameters @params = null)
        {
            return RunCommand(cmd, 0, @params);
        }
        #endregion

        /// <summary>
        /// Maps the reply's params object into a BaseResponseDTO. Known keys fill named ResponseDTO
        /// fields, keys time, date and track2 are dropped, and every other key is handed to
        /// AddExternalKey. Any exception during mapping turns the whole result into a Result.Fail.
        /// </summary>
        private CommonClasses.Result getResponse(dynamic response)
        {
            CommonClasses.Result result = null;
            // message.success stays false unless the whole mapping finishes; requestResult is an
            // alias of message.result.
            var message = new CommonClasses.BaseResponseDTO { success = false, result = new CommonClasses.ResponseDTO() };
            var requestResult = message.result;

            string serial = string.Empty; ;
            string model = string.Empty;

            try
            {
                // Keys are compared ignoring case, so "PAN" and "pan" land in the same field.
                // Values are cast with as string, so a non-string value becomes null in the string
                // fields.
                foreach (var item in (Dictionary<string, dynamic>)response.ToObject<Dictionary<string, object>>())
                {
                    if (item.Key is string key)
                    {
                        // Time and date are recognised but deliberately not stored anywhere, not
                        // even as external keys.
                        if (string.Compare(key, "time", StringComparison.OrdinalIgnoreCase) == 0 ||
                            string.Compare(key, "date", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                        }
                        else if (string.Compare(key, "pan", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.pan = item.Value as string;
                        }
                        else if (string.Compare(key, "cardholderName", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.card_holder = item.Value as string;
                        }
                        else if (string.Compare(key, "transAmount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The decimal and integer branches below assume a string; a null value
                            // makes Contains throw and the outer catch returns a failure.
                            string amountt = item.Value as string;
                            // A value with a decimal separator is in major units and is scaled by
                            // 100; a plain integer is taken as already in minor units.
                            if (amountt.Contains(".") || amountt.Contains(","))
                            {
                                // A comma is normalised to a dot first, so "12,5" and "12.50" both
                                // give 1250. The cast to uint drops any remaining fraction, so
                                // "1.005" gives 100; a sign or spaces are not allowed and make
                                // Parse throw.
                                decimal amount1 = decimal.Parse(amountt.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                requestResult.amount = (uint)amount1;
                            }
                            else
                            {
                                // Integers without a separator are stored unchanged: "1250" stays
                                // 1250.
                                requestResult.amount = uint.Parse(amountt);
                            }
                        }
                        else if (string.Compare(key, "discount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Same conversion as transAmount: "3.40" becomes 340 in add_amount.
                            string amountt = item.Value as string;
                            if (amountt.Contains(".") || amountt.Contains(","))
                            {
                                decimal add_amount = decimal.Parse(amountt.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                requestResult.add_amount = (uint)add_amount;
                            }
                            else
                            {
                                requestResult.add_amount = uint.Parse(amountt);
                            }
                        }
                        else if (string.Compare(key, "discountedAmount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Same conversion again: "99,9" becomes 9990 in discountedAmount.
                            string amountt = item.Value as string;
                            if (amountt.Contains(".") || amountt.Contains(","))
                            {
                                decimal discountedAmount = decimal.Parse(amountt.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                                requestResult.discountedAmount = (uint)discountedAmount;
                            }
                            else
                            {
                                requestResult.discountedAmount = uint.Parse(amountt);
                            }
                        }
                        else if (string.Compare(key, "transCurrency", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.currency_code = item.Value as string;
                        }
                        else if (string.Compare(key, "merchantId", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.merchant_id = item.Value as string;
                        }
                        else if (string.Compare(key, "terminalId", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.terminal_id = item.Value as string;
                        }
                        else if (string.Compare(key, "terminalSerialNumber", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Serial and model are held back and combined into terminal_info after
                            // the loop, whatever order the keys arrive in.
                            serial = item.Value as string;
                        }
                        else if (string.Compare(key, "terminalModel", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            model = item.Value as string;
                        }
                        else if (string.Compare(key, "invoiceNum", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var invoiceNum_str = item.Value as string;
                            // A value that is not a non-negative integer string leaves invoice_num
                            // unset instead of failing the whole mapping.
                            if (uint.TryParse(invoiceNum_str, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint invoiceNum))
                            {
                                requestResult.invoice_num = invoiceNum;
                            }
                        }
                        else if (string.Compare(key, "authCode", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.auth_code = item.Value as string;
                        }
                        else if (string.Compare(key, "rrn", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.rrn = item.Value as string;
                        }
                        else if (string.Compare(key, "originalTrnName", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Maps the transaction name, ignoring case, to a numeric txn_type; a
                            // null name falls through to the default branch.
                            var originalTrnName = item.Value as string;

                            switch (originalTrnName?.ToUpperInvariant())
                            {
                                case "PURCHASE":
                                    requestResult.txn_type = 1;
                                    break;
                                case "CASHBACK":
                                    requestResult.txn_type = 23;
                                    break;
                                case "REFUND":
                                    requestResult.txn_type = 2;
                                    break;
                                case "VOID":
                                    requestResult.txn_type = 3;
                                    break;
                                case "XREPORT":
                                    requestResult.txn_type = 5;
                                    break;
                                case "ZREPORT":
                                    requestResult.txn_type = 6;
                                    break;
                                case "DEPOSIT":
                                    requestResult.txn_type = 16;
                                    break;
                                case "PREAUTHORIZATION":
                                    requestResult.txn_type = 24;
                                    break;
                                case "SALEPREAUTH":
                                    requestResult.txn_type = 25;
                                    break;
                                case "VOIDPREAUTH":
                                    requestResult.txn_type = 26;
                                    break;
                                case "CASH":
                                    requestResult.txn_type = 27;
                                    break;
                                case "BALANCE":
                                    requestResult.txn_type = 28;
                                    break;
                                case "ECHO":
                                    requestResult.txn_type = 29;
                                    break;
                                case "PARTIALVOID":
                                    requestResult.txn_type = 30;
                                    break;
                                // Unrecognised names are kept as external keys instead of being
                                // dropped; errors while adding them are only logged.
                                default:
                                    {
                                        try
                                        {
                                            requestResult.AddExternalKey(item.Key, originalTrnName);
                                        }
                                        catch (Exception exc)
                                        {
                                            logger?.Fatal(exc.Message);
                                        }
                                    }
                                    break;
                            }
                        }
                        else if (string.Compare(key, "track2", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                        }
                        else if (string.Compare(key, "bankName", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.bank_name = item.Value as string;
                        }
                        else if (string.Compare(key, "binName", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.payment_system = item.Value as string;
                        }
                        else if (string.Compare(key, "totalSaleCount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The four totals fields use TryParse with integer style, so a decimal
                            // value such as "12.50" leaves the total unset rather than being
                            // scaled.
                            var txt = item.Value as string;
                            if (uint.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint count))
                            {
                                requestResult.totals_debit_num = count;
                            }
                        }
                        else if (string.Compare(key, "totalSaleAmount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var txt = item.Value as string;
                            if (uint.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint amount))
                            {
                                requestResult.totals_debit_amt = amount;
                            }
                        }
                        else if (string.Compare(key, "totalRefundCount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var txt = item.Value as string;
                            if (uint.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint count))
                            {
                                requestResult.totals_cancelled_num = count;
                            }
                        }
                        else if (string.Compare(key, "totalRefundAmount", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var txt = item.Value as string;
                            if (uint.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint amount))
                            {
                                requestResult.totals_cancelled_amt = amount;
                            }
                        }
                        else if (string.Compare(key, "receipt", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            requestResult.receipt = item.Value as string;
                        }
                        else if (string.Compare(key, "posEntryMode", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Entry mode text is mapped, ignoring case, to a numeric entry_mode;
                            // only the exact spellings listed here are matched.
                            var posEntryMode = item.Value as string;
                            // Anything not listed, including a null value, is stored as an
                            // external key.
                            switch (posEntryMode?.ToUpperInvariant())
                            {
                                case "MAGSTRIPE":
                                    requestResult.entry_mode = 1;
                                    break;
                                case "CONTACTLESS":
                                    requestResult.entry_mode = 3;
                                    break;
                                case "CONTACT_EMV":
                                    requestResult.entry_mode = 2;
                                    break;
                                case "CONTACT_FALLBACK":
                                    requestResult.entry_mode = 5;
                                    break;
                                case "MANUEL":
                                    requestResult.entry_mode = 6;
                                    break;
                                default:
                                    {
                                        try
                                        {
                                            requestResult.AddExternalKey(item.Key, posEntryMode);
                                        }
                                        catch (Exception exc)
                                        {
                                            logger?.Fatal(exc.Message);
                                        }
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Errors while storing unknown keys are logged so one bad key does not
                            // fail the whole response.
                            try
                            {
                                requestResult.AddExternalKey(item.Key, item.Value);
                            }
                            catch (Exception exc)
                            {
                                logger?.Fatal(exc.Message);
                            }
                        }
                    }
                }

                // Logs whatever AdditionalProperties holds whenever it is not null, at Fatal
                // level.
                if (requestResult?.AdditionalProperties != null)
                {
                    try
                    {
                        logger?.Fatal($"Unsupport keys > \"{JsonConvert.SerializeObject(requestResult.AdditionalProperties)}\"");
                    }
                    catch (Exception exc)
                    {
                        logger?.Fatal(exc.Message);
                    }
                }

                // Model is added before the serial number, so with terminal_info starting empty,
                // model "A" and serial "B" give "Model A, S/N B".
                if (!string.IsNullOrWhiteSpace(model))
                {
                    requestResult.terminal_info = string.IsNullOrWhiteSpace(requestResult.terminal_info) ? $"Model {model}" : $"{requestResult.terminal_info.Trim()}, Model {model}";
                }

                // The serial is appended after any existing terminal_info, which is trimmed first
                // and joined with a comma.
                if (!string.IsNullOrWhiteSpace(serial))
                {
                    requestResult.terminal_info = string.IsNullOrWhiteSpace(requestResult.terminal_info) ? $"S/N {serial}" : $"{requestResult.terminal_info.Trim()}, S/N {serial}";
                }

                // Reached only when no key mapping threw; a failure keeps success false and
                // returns the Fail result below.
                message.success = true;
            }
            catch (Exception exc)
            {
                // A failed mapping is reported using the exception's AdditionalData, and the
                // partially filled message is not returned.
                logger?.Fatal(exc, exc.Message);
                var description = exc.AdditionalData();
                result = CommonClasses.Result.Fail(new CommonClasses.ErrorResponse
                {
                    success = false,
                    code = description.ErrorCode,
                    description = description.ErrorMessage,
                    error = description.ErrorDescription
                });
            }

            // Keeps the Fail result if the catch set one; otherwise wraps the mapped message as
            // Ok.
            result ??= CommonClasses.Result.Ok(message);
            // The message is logged in both cases, so after a failure the log shows the partly
            // filled DTO with success false.
            logger?.Information($"Response > {JsonConvert.SerializeObject(message)}");

            return result;
        }
    }
}
