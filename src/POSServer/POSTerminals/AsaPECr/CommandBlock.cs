/*
 * Runs one operation against the terminal library exposed by Asapecr. RunCommand saves the
 * transaction settings to the operation file, and Connect writes the terminal setup file and calls
 * TRPOSX_Init on it. TRPOSX_Proc then executes the operation, and getResponse turns the library's
 * key=value output and receipt into a BaseResponseDTO wrapped in a Result. Two unmanaged 4-byte
 * cells receive the output and receipt lengths from TRPOSX_Proc and are read by getResponse, so
 * Proc must come before each GetRsp. Dispose closes the session and frees those cells, after which
 * the instance must not be used. A failed purchase or refund with response code 27001 triggers a
 * repeated journal request.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace POSServer.POSTerminals.AsaPECr
{
    internal class CommandBlock:IDisposable
    {
        /// <summary>
        /// Used only by getTransactionResultREST.
        /// </summary>
        private const string urlGetTransaction = "https://mc.cysano.org.ua/api/v2/transaction/check-last-online-transaction";
        private POSDeviceDTO _deviceConfig;
        private string deviceId;
        /// <summary>
        /// Milliseconds. It is slept after a successful TRPOSX_Init and again in Dispose, so with
        /// the default a connected operation spends 10 s waiting on top of its own work.
        /// </summary>
        private int _timeout = 5000;
        public int TimeOut {
            get { return _timeout; }
            set { _timeout = value; } }
        /// <summary>
        /// Language for the NoConnectionWithHost texts that RunCommand returns.
        /// </summary>
        private Language lang = Language.Uk;
        private string _pathToConfig;
        private string pathCertifications; // Path to folder with certificate files
        private string fileConfig; // File (path) with terminal configuration
        private string fileOperation; // File (path) with operation configuration
        private string apiKey = string.Empty;
        private readonly Serilog.ILogger logger;

        /// <summary>
        /// Each cell holds one Int32 that TRPOSX_Proc writes and getResponse reads as a buffer
        /// size.
        /// </summary>
        private IntPtr outParamLen = Marshal.AllocHGlobal(4);
        private IntPtr receiptLen = Marshal.AllocHGlobal(4);

        /// <summary>
        /// Set by Connect; Disconnect calls TRPOSX_Close only while it is true.
        /// </summary>
        private bool _IsConnected = false;

        /// <summary>
        /// parentLogger may be null; every log call uses ?. so the block then runs silently.
        /// </summary>
        public CommandBlock(POSDeviceDTO deviceConfig, string pathCertifications, string fileConfig, string fileOperation, string apiKey, Serilog.ILogger parentLogger = null)
        {
            _deviceConfig = deviceConfig;
            deviceId = _deviceConfig.Id.Replace("-", "");
            _pathToConfig = fileConfig;
            logger = parentLogger;

            this.pathCertifications = pathCertifications;
            this.fileConfig = fileConfig;
            this.fileOperation = fileOperation;
            this.apiKey = apiKey;
        }

        public void Dispose()
        {
            // The session is closed and the wait done before the length cells are freed.
            Disconnect();
            System.Threading.Thread.Sleep(_timeout);
            Marshal.FreeHGlobal(outParamLen);
            Marshal.FreeHGlobal(receiptLen);
        }

        /// <summary>
        /// Url is left empty here and filled from the device's TCP properties in Connect.
        /// Certificate files are resolved inside pathCertifications.
        /// </summary>
        private TerminalConfig GetDefaultConfig(string pathCertifications)
        {
            return new TerminalConfig
            {
                Terminal = new Terminal
                {
                    Type = "TCP",
                    Url = "",
                    TimeoutConn = 10,
                    TimeoutResp = 120,
                    MaxCnt = 1,
                    Baudrate = 115200,
                    Scheme = "CPH",
                    TimeoutExchange = 2
                },
                Certs = new Certs
                {
                    FileNamePfx = Path.Combine(pathCertifications, "cert3.pfx"),
                    FileNameCerts = Path.Combine(pathCertifications, "client_certs.txt"),
                    FileNameAriaPfx = Path.Combine(pathCertifications, "prod.cashbox.evotor.cert-key.pfx")
                },
                Log = new LogConfig
                {
                    LogLevel = LogLevel.DEBUG
                },
                Asap = new AsapConfig
                {
                    VersionAsapClient = "2.1",
                }
            };
        }

        /// <summary>
        /// With an existing setup file its settings are kept. Otherwise defaults are used, which is
        /// always the case for the first Connect after Asap's constructor deleted the file.
        /// </summary>
        private bool Connect()
        {
            bool isExistsFile = File.Exists(fileConfig);
            bool isNeedSave = true;
            TerminalConfig terminalConfig = isExistsFile ? TerminalConfig.LoadFromFile(fileConfig) : GetDefaultConfig(pathCertifications);

            // Only a TCP setup takes its Url from the device. For host "pos1" and port 2000 the
            // Url becomes "pos1:2000".
            if (terminalConfig.Terminal.Type.Equals("TCP"))
            {
                if (_deviceConfig.Properties is TCPConnectPropertiesPOS tcpProps)
                {
                    var newPath = $"{tcpProps.Host}:{tcpProps.Port}";
                    if (!isExistsFile ||
                        !terminalConfig.Terminal.Url.Equals(newPath)
                    )
                    {
                        terminalConfig.Terminal.Url = newPath;
                    }
                }
            }

            if (isNeedSave)
            {
                // The file is rewritten before TRPOSX_Init reads it, so the Url set above is what
                // the library uses.
                terminalConfig.SaveToFile(fileConfig);

                // Both pointer arguments are zero; any non-negative return counts as connected.
                int result = Asapecr.TRPOSX_Init(fileConfig, new System.IntPtr(0), new System.IntPtr(0));
                logger?.Information($"TRPOSX_Init result: {result}");
                _IsConnected = result >= 0;
                if (_IsConnected)
                {
                    // Gives the terminal _timeout ms after initialisation before TRPOSX_Proc is
                    // called.
                    System.Threading.Thread.Sleep(_timeout);
                }
                else
                {
                    try
                    {
                        // Removing a setup file that failed to initialise makes the next Connect
                        // start again from defaults and current device properties.
                        File.Delete(fileConfig);
                    }
                    catch {  }
                }
            }
            else
            {
                _IsConnected = true;
            }
            return _IsConnected;
        }

        /// <summary>
        /// Pauses 500 ms before closing. The flag is cleared in finally, so even a throwing close
        /// is not repeated by a later call.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (_IsConnected)
                {
                    System.Threading.Thread.Sleep(500);
                    int result = Asapecr.TRPOSX_Close();
                }
            }
            catch (Exception ex)
            {
                logger?.Fatal(ex.Message ?? "");
            }
            finally
            {
                _IsConnected = false;
            }
        }

        /// <summary>
        /// Each read reloads the file. Any field a caller does not set keeps the value saved by the
        /// previous RunCommand, and an absent file gives a fresh default object.
        /// </summary>
        public TransactionConfig getTransactionConfig
        {
            get
            {
                if (!File.Exists(fileOperation))
                {
                    return new TransactionConfig();
                }
                else
                {
                    return TransactionConfig.LoadFromFile(fileOperation);
                }
            }
        }

        /// <summary>
        /// Posts {apiKey, terminalId, receiptNumber} as JSON and blocks on the result. A success
        /// status maps AsapTransactionDTO to Ok, any other status maps AsapErrorDTO to Fail, and an
        /// exception returns null.
        /// </summary>
        private Result getTransactionResultREST(int receiptNumber, string terminalId, string merchantId)
        {
            logger?.Information("Call getTransactionResultREST()");
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("apiKey", apiKey);
            data.Add("terminalId", terminalId);
            data.Add("receiptNumber", receiptNumber);

            var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, urlGetTransaction);
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            request.Content = new System.Net.Http.StringContent(text, Encoding.UTF8, "application/json");

            try
            {
                var resultHttp = httpClient.SendAsync(request).Result;
                string responseText = resultHttp.Content.ReadAsStringAsync().Result;
                logger?.Information($"Response > ({(int)resultHttp.StatusCode}) {responseText}", CommonClasses.Logger.LogType.Debug);

                if (resultHttp.IsSuccessStatusCode)
                {
                    return Result.Ok(
                            JsonConvert.DeserializeObject<AsapTransactionDTO>(responseText).ToBaseResponseDTO()
                        );
                }
                else
                {
                    return Result.Fail(
                            JsonConvert.DeserializeObject<AsapErrorDTO>(responseText).ToBaseResponseDTO()
                        );
                }
            }
            catch (Exception ex)
            {
                logger?.Fatal($"Exception occurred: {ex.Message}");
            }
            return null;
        }

        public Result RunCommand(TransactionConfig transactionConfig)
        {
            // Uses the path returned by SaveToFile, which TRPOSX_Proc then reads.
            string fileOperation = transactionConfig.SaveToFile(this.fileOperation);

            if (Connect())
            {
                logger?.Information($"Processing operation...");
                try
                {
                    int result = Asapecr.TRPOSX_Proc(fileOperation, outParamLen, receiptLen);
                    logger?.Information($"TRPOSX_Proc result: {result}");
                    // A negative TRPOSX_Proc result leaves the try block without a return and ends
                    // in the NoConnectionWithHost failure below, the same as a failed Connect.
                    if (result >= 0)
                    {
                        Result presult = getResponse();

                        if (!presult.Success)
                        {
                            // Recovery is attempted only for purchases and refunds, and only when
                            // getResponse attached a declined BaseResponseDTO whose parsed
                            // ResponseCode is 27001.
                            if (transactionConfig.MessageID == "PUR" || transactionConfig.MessageID == "REF")
                            {
                                try
                                {
                                    var resultJSON = presult.GetData<ErrorResponse>();
                                    if (resultJSON != null)
                                    {
                                        var resultData = resultJSON.result as BaseResponseDTO;
                                        if (resultData != null &&
                                            !resultData.success &&
                                            resultData.code == 27001
                                            )
                                        {
                                            try
                                            {
                                                int attempts = 5;

                                                // A journal request reusing the original TRN
                                                // overwrites the operation file, so the next
                                                // getTransactionConfig loads these values.
                                                var command = new LogRequest
                                                {
                                                    MessageID = OperationType.JRN.ToString(),
                                                    TRN = transactionConfig.TRN
                                                };

                                                fileOperation = command.SaveToFile(this.fileOperation);
                                                // Up to five tries. A success replaces presult; code
                                                // 1000005 waits 3 s and tries again; any other error
                                                // code or a negative TRPOSX_Proc stops the loop. A
                                                // failure with no BaseResponseDTO just uses up one
                                                // try. Five answers of 1000005 cost five calls and
                                                // about 15 s of waiting.
                                                while (attempts > 0)
                                                {
                                                    result = Asapecr.TRPOSX_Proc(fileOperation, outParamLen, receiptLen);
                                                    logger?.Information($"TRPOSX_Proc result: {result}");
                                                    if (result >= 0)
                                                    {
                                                        var resultRepeat = getResponse();

                                                        if (resultRepeat.Success)
                                                        {
                                                            presult = resultRepeat;
                                                            attempts = 0;
                                                        }
                                                        else
                                                        {
                                                            var resultJSONRepeat = resultRepeat.GetData<ErrorResponse>()?.result as BaseResponseDTO;
                                                            if (resultJSONRepeat != null)
                                                            {
                                                                if (resultJSONRepeat.code == 1000005)
                                                                {
                                                                    //INTERNAL ERROR, wait
                                                                    System.Threading.Thread.Sleep(3000);
                                                                }
                                                                else
                                                                {
                                                                    attempts = 0;
                                                                }
                                                            }
                                                        }
                                                        attempts--;
                                                    }
                                                    else
                                                    {
                                                        attempts = 0;
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                logger?.Error($"getTransactionResultREST failed: {ex.Message}");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger?.Fatal($"Exception occurred: {ex.Message}");
                                }
                            }
                        }
                        // Either the original failure or the successful journal response.
                        return presult;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions raised outside the recovery block, such as from TRPOSX_Proc or
                    // getResponse, are turned into a failed ErrorResponse built from their
                    // additional data.
                    ExceptionAdditionalData d = ex.AdditionalData();
                    return Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = d.ErrorCode,
                        description = d.ErrorDescription,
                        error = d.ErrorMessage
                    });
                }
            }
            return Result.Fail(new ErrorResponse
            {
                success = false,
                code = TerminalStatuses.NoConnectionWithHost.Code(),
                description = TerminalStatuses.NoConnectionWithHost.Description(lang) ?? "",
                error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(lang),
            });
        }

        /// <summary>
        /// Allocates buffers sized from the lengths that TRPOSX_Proc left in the cells, lets
        /// TRPOSX_GetRsp fill them, copies them out byte by byte as UTF-8, and frees them. It then
        /// parses the output one line per key=value pair.
        /// </summary>
        private Result getResponse()
        {
            Result result = null;

            BaseResponseDTO resultExt = new BaseResponseDTO { success = false, result = new ResponseDTO() };
            var resultData = resultExt.result;

            try
            {
                // Zero lengths give empty arrays, so both texts stay empty.
                int lenPar = Marshal.ReadInt32(outParamLen);
                int lenRec = Marshal.ReadInt32(receiptLen);

                byte[] outParam = new byte[lenPar];
                byte[] receipt = new byte[lenRec];

                IntPtr ptrPar = Marshal.AllocHGlobal(outParam.Length);
                IntPtr ptrRec = Marshal.AllocHGlobal(receipt.Length);

                int outcome = Asapecr.TRPOSX_GetRsp(ptrPar, ptrRec);
                logger?.Information($"TRPOSX_GetRsp result: {outcome}");
                string textOutParam = string.Empty;
                if (outParam != null &&
                    outParam.Length > 0)
                {
                    var encode = System.Text.Encoding.UTF8;
                    for (int i = 0; i < outParam.Length; i++)
                    {
                        outParam[i] = Marshal.ReadByte(ptrPar, i);
                    }
                    textOutParam = encode.GetString(outParam);
                }

                logger?.Information("Operation Parameters:");
                logger?.Information(textOutParam);

                if (receipt != null &&
                    receipt.Length > 0)
                {
                    var encode = System.Text.Encoding.UTF8;
                    for (int i = 0; i < receipt.Length; i++)
                    {
                        receipt[i] = Marshal.ReadByte(ptrRec, i);
                    }
                    string chek = encode.GetString(receipt);

                    resultData.receipt = chek;
                    logger?.Information("Receipt:");
                    logger?.Information(chek);
                }

                Marshal.FreeHGlobal(ptrPar);
                Marshal.FreeHGlobal(ptrRec);

                // A negative GetRsp outcome skips parsing. result then stays null and is returned
                // as Ok around an unsuccessful resultExt.
                if (outcome >= 0)
                {
                    if (textOutParam.Length > 0)
                    {
                        string txtDate = string.Empty, txtTime = string.Empty;
                        bool isApprove = false;
                        TerminalStatuses terminalStatus = TerminalStatuses.None;
                        TerminalStatuses subStatus = TerminalStatuses.None;
                        // Lines split on the platform newline or "\n". A line with no '=' or more
                        // than one '=' is dropped, e.g. "Note=a=b".
                        foreach (string paramString in textOutParam.Split(new[] { System.Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] paramData = paramString.Split(new[] { '=' });
                            if (paramData.Length == 2)
                            {
                                string key = paramData[0].Trim();
                                string value = paramData[1].Trim();
                                switch (key)
                                {
                                    // Keys match case-insensitively and surrounding spaces are
                                    // trimmed from keys and values.
                                    case var k when k.Equals("Approve", StringComparison.OrdinalIgnoreCase):
                                        isApprove = value.Equals("Y", StringComparison.OrdinalIgnoreCase);
                                        break;
                                    case var k when k.Equals("AuthorizationID", StringComparison.OrdinalIgnoreCase):
                                        resultData.auth_code = value;
                                        break;
                                    case var k when k.Equals("Currency", StringComparison.OrdinalIgnoreCase):
                                        resultData.currency_code = value;
                                        break;
                                    case var k when k.Equals("Date", StringComparison.OrdinalIgnoreCase):
                                        txtDate = value;
                                        break;
                                    case var k when k.Equals("Time", StringComparison.OrdinalIgnoreCase):
                                        txtTime = value;
                                        break;
                                    case var k when k.Equals("InvoiceNumber", StringComparison.OrdinalIgnoreCase):
                                        if (UInt32.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out UInt32 invoiceNum))
                                        {
                                            resultData.invoice_num = invoiceNum;
                                        }
                                        break;
                                    case var k when k.Equals("MerchantNo", StringComparison.OrdinalIgnoreCase):
                                        resultData.merchant_id = value;
                                        break;
                                    case var k when k.Equals("PAN", StringComparison.OrdinalIgnoreCase):
                                        resultData.pan = value;
                                        break;
                                    case var k when k.Equals("ProcessingCode", StringComparison.OrdinalIgnoreCase):
                                        // Kept aside and used only to choose the error data when
                                        // the transaction is not approved.
                                        terminalStatus = ProcessingCodes.GetTerminalStatuses(value);
                                        break;
                                    case var k when k.Equals("RRN", StringComparison.OrdinalIgnoreCase):
                                        resultData.rrn = value;
                                        break;
                                    case var k when k.Equals("AcquiringBank", StringComparison.OrdinalIgnoreCase):
                                        resultData.bankAcquirer = value;
                                        break;
                                    case var k when k.Equals("ResponseCode", StringComparison.OrdinalIgnoreCase):
                                        int parseCode;
                                        // The parsed code lands on resultExt.code, which
                                        // RunCommand checks for its journal recovery.
                                        if (int.TryParse(value, out parseCode))
                                        {
                                            resultExt.code = parseCode;
                                        }
                                        break;
                                    case var k when k.Equals("TerminalID", StringComparison.OrdinalIgnoreCase):
                                        resultData.terminal_id = value;
                                        break;
                                    case var k when k.Equals("TransactionAmount", StringComparison.OrdinalIgnoreCase):
                                        // A decimal amount is converted to minor units: "12.34"
                                        // gives 1234 and "12,5" gives 1250. The cast drops any
                                        // remainder, so "12.345" gives 1234. An integer text is
                                        // taken as already in minor units.
                                        if (value.Contains(".") ||
                                            value.Contains(","))
                                        {
                                            var amount = decimal.Parse(value.Replace(",", "."),
                                                        System.Globalization.NumberStyles.AllowDecimalPoint,
                                                        System.Globalization.CultureInfo.InvariantCulture)
                                                     * 100;
                                            resultData.amount = (uint)amount;
                                        }
                                        else
                                        {
                                            resultData.amount = uint.Parse(value);
                                        }
                                        break;
                                    case var k when k.Equals("ErrorReason", StringComparison.OrdinalIgnoreCase):
                                        // An unrecognised reason is logged, and its mapped status
                                        // still becomes subStatus.
                                        ErrorReason reason = ErrorReasonCode.GetErrorReason(value);
                                        if (reason == ErrorReason.UnknownError)
                                        {
                                            logger?.Fatal($"Unknown error > {value}");
                                        }
                                        subStatus = ErrorReasonCode.GetStatuses(reason);
                                        break;
                                    default:
                                        try
                                        {
                                            // Every key not handled above is stored as an external
                                            // key on the result. A failure there is logged and
                                            // parsing continues.
                                            resultData.AddExternalKey(key, value);
                                        }
                                        catch (Exception ex)
                                        {
                                            logger?.Fatal(ex.Message);
                                        }
                                        break;
                                }
                            }
                        }
                        if (txtDate.Length > 0 && txtTime.Length > 0)
                        {
                            //DDMM + HHmm
                            int day = int.Parse(txtDate.Substring(0, 2));
                            int month = int.Parse(txtDate.Substring(2, 2));
                            int hours = int.Parse(txtTime.Substring(0, 2));
                            int minutes = int.Parse(txtTime.Substring(2, 2));
                            int year = DateTime.Now.Year;
                            resultData.date_time = (new DateTime(year, month, day, hours, minutes, 0)).ToString();
                        }

                        // Success depends only on Approve=Y. A missing Approve line counts as
                        // declined.
                        resultExt.success = isApprove;
                        resultExt.terminalStatus = subStatus;
                        if (!isApprove)
                        {
                            // The ProcessingCode status wins only when ErrorReason mapped to the
                            // generic Error and ProcessingCode gave something other than None or
                            // Success. Otherwise the ErrorReason status supplies the code and
                            // texts.
                            ExceptionAdditionalData dataEx =
                                (subStatus == TerminalStatuses.Error &&
                                    terminalStatus != TerminalStatuses.None &&
                                    terminalStatus != TerminalStatuses.Success
                                    ?
                                    terminalStatus.AdditionalData() : subStatus.AdditionalData());
                            result = Result.Fail(new ErrorResponse
                            {
                                success = false,
                                code = dataEx.ErrorCode,
                                description = dataEx.ErrorMessage,
                                error = dataEx.ErrorDescription,
                                result = resultExt
                            });
                        }
                    }
                    else
                    {
                        // The library reported success but returned no parameters at all.
                        ExceptionAdditionalData dataEx = TerminalStatuses.ValueIsNullOrEmpty.AdditionalData();
                        result = Result.Fail(new ErrorResponse
                        {
                            success = false,
                            code = dataEx.ErrorCode,
                            description = dataEx.ErrorMessage,
                            error = dataEx.ErrorDescription
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing errors end here; resultExt is not attached, so RunCommand's 27001
                // recovery cannot apply.
                logger?.Fatal(ex, ex.Message);
                ExceptionAdditionalData d = ex.AdditionalData();
                result = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = d.ErrorCode,
                    description = d.ErrorMessage,
                    error = d.ErrorDescription
                });
            }

            // Reached for an approved response and for a negative GetRsp outcome. Both return Ok,
            // and the success flag on resultExt tells them apart.
            if (result == null)
            {
                result = Result.Ok(resultExt);
            }
            // The parsed data, even if partial, is logged before returning.
            string dataResult = JsonConvert.SerializeObject(resultExt);
            logger?.Information($"Response > {dataResult}");
            return result;
        }
    }
}
