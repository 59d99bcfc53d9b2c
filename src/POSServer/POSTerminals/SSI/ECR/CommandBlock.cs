/*
 * Drives one session with an ECR98 card-payment terminal, reached through a COM object over TCP or
 * a serial port, and turns its results into BaseResponseDTO objects. The constructor subscribes to
 * the terminal's completion and status events and opens the connection, and Dispose closes it. A
 * caller starts a terminal call through PerformOperationAndWait, which blocks for up to a timeout
 * on a worker task, and then reads the outcome with Response or GetResponse. Both readers depend
 * on OnTrxComplete, raised by the terminal, which writes responseCode and clears waitConfirm.
 * Status and error texts are built in the language held in lang.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AXECR98Lib;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using POSServer.POSTerminals;
using Serilog;

namespace POSServer.POSTerminals.SSI.ECR
{
    internal class CommandBlock : IDisposable
    {
        /// <summary>
        /// Owns the COM API instance used by every call here; it is only read after the constructor
        /// sets it.
        /// </summary>
        readonly POSDriver? _posDriver = null;        
        /// <summary>
        /// Serial port number kept from the last RS232 open; the TCP path leaves it unchanged.
        /// </summary>
        int _numComPort;        
        /// <summary>
        /// When true, each Connect closes an open session and opens it again instead of reusing it.
        /// </summary>
        readonly bool _needReconnect;
        bool _IsConnected = false;

        /// <summary>
        /// Last authorization code passed to OnTrxComplete. It stays at uint.MaxValue until the
        /// first completion event, so a read before then classifies that value rather than a real
        /// result.
        /// </summary>
        public uint responseCode = uint.MaxValue;
        /// <summary>
        /// Response and GetResponse poll this flag every 500 ms and return only once it is false.
        /// OnTrxComplete is the only code here that clears it.
        /// </summary>
        public bool waitConfirm = false;

        CancellationTokenSource? cancellationTokenSource;
        readonly ManualResetEvent waitForTrxComplete = new ManualResetEvent(false);

        /// <summary>
        /// Replaced at the start of PerformOperationAndWait and again in GetResponse. The worker
        /// task's catch block writes error fields into the instance that exists at that moment.
        /// </summary>
        public BaseResponseDTO baseResponse = new BaseResponseDTO();
        Language lang = Language.Uk;

        public IAxECRClass98? POSTerminal
        {
            // Null when no driver is held, so callers must null-check the result.
            get { return _posDriver?.posApi; }
        }

        /// <summary>
        /// Hooks the terminal's completion and status events, then opens the session. A failed
        /// open is thrown with its status, since no completion event would follow a command.
        /// </summary>
        public CommandBlock(POSDriver posDriver, bool needReconnect = false)
        {
            _posDriver = posDriver;
            _needReconnect = needReconnect;

            // Bound by name through the COM object's own type information: the IDs of its event
            // interface are not declared in AXECR98Lib.
            dynamic events = _posDriver.posApi;
            events.OnTrxComplete += new _IAxECRClass98Events_OnTrxCompleteEventHandler(OnTrxComplete);
            events.OnMsgReceived += new _IAxECRClass98Events_OnMsgReceivedEventHandler(OnMsgReceived);

            // Connect reports failure as a Result rather than throwing, so the constructor turns
            // that result into an exception here. No instance is handed out unless the session
            // opened.
            if (Connect() is Result<ErrorResponse> fail)
                throw new ServiceCommandsExceptions(fail.Data.code, fail.Data.description, fail.Data.error);
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Opens the session and checks it with a ping. An open session is reused unless
        /// _needReconnect is set, in which case it is closed and opened again. Failures never throw
        /// out of this method: a bad terminal status and any exception both come back as
        /// Result.Fail carrying an ErrorResponse.
        /// </summary>
        Result Connect()
        {
            if (_IsConnected && !_needReconnect)
                return Result.Ok();

            if (_IsConnected)
                Disconnect();

            try
            {
                // Only TCP and RS232 properties open a transport. Any other type, or null, falls
                // through to the ping with nothing opened in this method.
                switch (_posDriver?.ConnectProperty)
                {
                    case TCPConnectPropertiesPOS tcpConnectProperties:
                        _posDriver.posApi.TransportType = 2;
                        _posDriver.posApi.PosIP = tcpConnectProperties.Host;
                        _posDriver.posApi.PosPort = (ushort)tcpConnectProperties.Port;
                        _posDriver.posApi.CommOpenTCP(tcpConnectProperties.Host, (short)tcpConnectProperties.Port);
                        break;
                    case RS232ConnectPropertiesPOS rs232ConnectProperties:
                        _numComPort = (int)rs232ConnectProperties.Port;
                        _posDriver.posApi.TransportType = 0;
                        _posDriver.posApi.PosPort = ((ushort)rs232ConnectProperties.Port);
                        _posDriver.posApi.PosOpen(_numComPort);
                        break;
                }

                // The fixed four-second pause gives the terminal time to answer the ping before
                // Get_MsgCode is read. That code alone decides whether _IsConnected is set.
                _posDriver.posApi.PosPing();
                Thread.Sleep(4000);

                var msgCode = _posDriver.posApi.Get_MsgCode();

                var terminalStatus = ECR98TerminalStatus.GetTerminalStatus(msgCode);

                if (terminalStatus == TerminalStatuses.Success)
                {
                    _IsConnected = true;
                    return Result.Ok();
                }
                else
                    return Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = terminalStatus.Code(),
                        description = terminalStatus.Description(lang) + " => " + msgCode,
                        error = terminalStatus.DescriptionAdditional(lang),
                    });
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "");
                // Every exception, including one thrown by the open calls, is reported as
                // NoConnectionWithHost, and the exception message is appended to the description.
                return Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = TerminalStatuses.NoConnectionWithHost.Code(),
                    description = TerminalStatuses.NoConnectionWithHost.Description(lang) + " => " + ex.Message,
                    error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(lang),
                });
            }
        }

        /// <summary>
        /// PosClose is called only for an open session. _IsConnected is cleared even if the close
        /// throws, so a later Connect always tries a fresh open.
        /// </summary>
        void Disconnect()
        {
            try
            {
                if (_IsConnected)
                    _posDriver?.posApi.PosClose();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "");
            }
            _IsConnected = false;
        }

        public Result ExecuteCommand()
        {
            return Result.Ok();
        }

        /// <summary>
        /// Blocks until waitConfirm is false, then reports success only for a code of exactly 0.
        /// That includes the initial uint.MaxValue giving false if no event ever arrived.
        /// </summary>
        public bool Response()
        {
            while (waitConfirm) Thread.Sleep(500);
            return responseCode == 0;
        }
        
        // Type of Transaction: represents the type of action intended to be performed. 
        // 00 = goods and services 
        // 20 = return of goods and services 

        private byte GetTransactionType(int processingCode)
        {
            // Pads the code to six digits on the right and reads its first two. For example,
            // 200000 gives "20", which is Refund, and 0 becomes "000000", giving "00", which is
            // Purchase. 123400 gives 12, which is neither case and stays Undefined.
            TransactionType txn_type = TransactionType.Undefined;

            if (Int32.TryParse(processingCode.ToString().PadRight(6, '0').Substring(0, 2), out int result))
            {
                switch (result)
                {
                    case 00:
                        txn_type = TransactionType.Purchase; // goods and services
                        break;
                    case 20:
                        txn_type = TransactionType.Refund; // return of goods and services
                        break;
                }
            }

            return (byte)txn_type;
        }

        /// <summary>
        /// Builds the response from the terminal's properties after the last completion. It blocks
        /// on waitConfirm first, then classifies responseCode through ECR98TerminalStatus. On
        /// success it reads amount fields when FinTrx is set and card and transaction details, also
        /// when FinTrx is set. It always reads batch, receipt and bank name. On failure only the
        /// receipt is read, and the status code and texts are filled in.
        /// </summary>
        public BaseResponseDTO GetResponse(bool FinTrx = false, bool PPD_trx = false, bool MultiCurrency = false)
        {
            while (waitConfirm) Thread.Sleep(500);

            var respStatus = ECR98TerminalStatus.GetTerminalStatus(responseCode);

            baseResponse = new BaseResponseDTO
            {
                success = respStatus == TerminalStatuses.Success
            };

            var result = new ResponseDTO();

            if (baseResponse.success)
            {
                if (FinTrx)
                {
                    if (MultiCurrency)
                    {
                        MultiCurrency = false;

                        // Asks the terminal for report indices 1 to 6 in turn, but only the values
                        // read right after index 1 are copied into the result.
                        for (byte i = 1; i <= 6; i++)
                        {
                            _posDriver.posApi.PosGetMultiCurrencyReportByIndex(i);
                            switch (i)
                            {
                                case 1:
                                    result.currency_code = _posDriver.posApi.CurrencyCode.ToString();
                                    // Amounts are read in major units and stored as whole minor
                                    // units, so 12.34 becomes 1234.
                                    result.amount = Convert.ToUInt32((_posDriver.posApi.LastTrxAmount * 100));
                                    break;
                            }
                        }
                    }
                    else
                    {
                        result.amount = Convert.ToUInt32((_posDriver.posApi.LastTrxAmount * 100));
                        result.add_amount = Convert.ToUInt32((_posDriver.posApi.LastTrxAddAmount * 100));
                        // ProcessingCode is mapped to a transaction type here and also stored raw
                        // under the ProcessingCode key further down.
                        result.txn_type = GetTransactionType(_posDriver.posApi.ProcessingCode);
                        result.AddExternalKey("LastTrxTotalAmount", _posDriver.posApi.LastTrxTotalAmount);
                        result.totals_debit_num = _posDriver.posApi.SalesCount;
                        result.totals_cancelled_num = _posDriver.posApi.RefundsCount;
                        result.AddExternalKey("TotalTrxCount", _posDriver.posApi.TotalTrxCount);
                    }
                }
                else
                {
                    result.amount = 0;
                    result.add_amount = 0;
                }

                if (PPD_trx)
                {
                    PPD_trx = false;
                }

                if (FinTrx)
                {
                    FinTrx = false;

                    // Text fields from the terminal may carry trailing NUL characters. These are
                    // stripped before the whitespace trim, and the same pattern is used for every
                    // string below.
                    result.rrn = _posDriver.posApi.TrxRRN().TrimEnd('\0').Trim();
                    result.pan = _posDriver.posApi.TrxPAN().TrimEnd('\0').Trim();

                    int cardYear = _posDriver.posApi.CardExpireYear;
                    int cardMonth = _posDriver.posApi.CardExpireMonth;

                    // Expiry is set only when both parts are nonzero and is written year first,
                    // each part zero-padded to two digits. Year 27 with month 3 gives "2703".
                    if ((cardYear != 0) && (cardMonth != 0))
                        result.exp_date = $"{cardYear.ToString("D2")}{cardMonth.ToString("D2")}";

                    result.AddExternalKey("EcrNum", _posDriver.posApi.EcrNum);
                    result.AddExternalKey("EcrReceiptNum", _posDriver.posApi.EcrReceiptNum);
                    result.invoice_num = (uint)_posDriver.posApi.InvoceNumber;
                    result.AddExternalKey("ApprovalCode", _posDriver.posApi.ApprovalCode.TrimEnd('\0').Trim());

                    var transactionDateTime = _posDriver.posApi.TransactionDateTime.TrimEnd('\0').Trim();
                    if (!string.IsNullOrWhiteSpace(transactionDateTime))
                        result.AddExternalKey("TransactionDateTime", transactionDateTime);

                    int transactionDateYear = _posDriver.posApi.TransactionDateYear;
                    int transactionDateMonth = _posDriver.posApi.TransactionDateMonth;
                    int transactionDateDay = _posDriver.posApi.TransactionDateDay;
                    int transactionTimeHours = _posDriver.posApi.TransactionTimeHours;
                    int transactionTimeMinutes = _posDriver.posApi.TransactionTimeMinutes;
                    int transactionTimeSeconds = _posDriver.posApi.TransactionTimeSeconds;

                    // A date is built only when month and day are nonzero. A year below 1000 is
                    // treated as an offset from 2000, so 24 becomes 2024, and the result is
                    // formatted as dd.MM.yyyy HH:mm:ss.
                    if ((transactionDateMonth != 0) && (transactionDateDay != 0))
                    {
                        // Если год двузначный, добавляем век (2000 год + год из ФП)
                        if (transactionDateYear < 1000)
                            transactionDateYear = transactionDateYear + 2000;

                        var dateTime = new DateTime(transactionDateYear, transactionDateMonth, transactionDateDay, transactionTimeHours, transactionTimeMinutes, transactionTimeSeconds);
                        result.date_time = dateTime.ToString("dd.MM.yyyy HH:mm:ss");
                    }

                    result.issuer_name = _posDriver.posApi.IssuerName.TrimEnd('\0').Trim();
                    result.merchant_id = _posDriver.posApi.MerchantId.TrimEnd('\0').Trim();
                    result.AddExternalKey("ProcessingCode", _posDriver.posApi.ProcessingCode);

                    ushort posEntryMode = (ushort)_posDriver.posApi.PosEntryMode;
                    // Translates the terminal's entry-mode byte into the result's own numbering.
                    // For example, 0x15 becomes 7. A code not listed is passed through unchanged,
                    // so 0x05 stays 5.
                    switch (posEntryMode)
                    {
                        case 0x10:
                            // Chip Fallback
                            result.entry_mode = 6;
                            break;
                        case 0x15:
                            // Контактлес с paypass//paywave режимом
                            result.entry_mode = 7;
                            break;
                        case 0x1A:
                            // Контактлес с MagStripe режимом
                            result.entry_mode = 1;
                            break;
                        case 0x33:
                            // EMV-компайлинг c magstripe
                            result.entry_mode = 8;
                            break;
                        case 0x38:
                            // EMV-компайлинг fallback
                            result.entry_mode = 9;
                            break;
                        case 0x4C:
                            // Карта, записанная по magstripe
                            result.entry_mode = 5;
                            break;
                        case 0x51:
                            // Карта, присутствовала при операции, отсутствовал CVM.
                            result.entry_mode = 10;
                            break;
                        case 0x56:
                            // Карта, присутствовала при операции, был ввод ПИН-кода
                            result.entry_mode = 11;
                            break;
                        default:
                            result.entry_mode = posEntryMode;
                            break;
                    }

                    result.AddExternalKey("PosConditionCode", _posDriver.posApi.PosConditionCode);
                    result.AddExternalKey("CaptureReference", _posDriver.posApi.CaptureReference);

                    result.card_holder = _posDriver.posApi.CardName.TrimEnd('\0').Trim();
                    result.terminal_id = _posDriver.posApi.TerminalID.TrimEnd('\0').Trim();
                    result.AddExternalKey("LineSignature", _posDriver.posApi.LineSignature);
                    result.AddExternalKey("RNK", _posDriver.posApi.RNK.TrimEnd('\0').Trim());
                    result.AddExternalKey("ProductCode", _posDriver.posApi.ProductCode.TrimEnd('\0').Trim());
                }

                // These fields are read for every successful response, whether or not it was a
                // financial transaction.
                result.AddExternalKey("BatchId", _posDriver.posApi.BatchId);
                result.receipt = _posDriver.posApi.Receipt.TrimEnd('\0').Trim();
                result.bank_name = _posDriver.posApi.get_NameBank().TrimEnd('\0').Trim();

                baseResponse.result = result;
            }
            else
            {
                // Even on failure the terminal's receipt text is returned alongside the status
                // code and messages.
                result.receipt = _posDriver.posApi.Receipt.TrimEnd('\0').Trim();
                baseResponse.result = result;

                baseResponse.code = respStatus.Code();
                baseResponse.error = respStatus.Description(lang);
                baseResponse.msg = respStatus.DescriptionAdditional(lang);
            }

            return baseResponse;
        }

        /// <summary>
        /// Resets baseResponse to a failure, then runs the operation on a worker task. After
        /// invoking it, the task waits up to timeoutMs on waitForTrxComplete. The calling thread
        /// waits up to timeoutMs for the whole task, and that time covers the operation itself as
        /// well as the event wait.
        /// </summary>
        public void PerformOperationAndWait(Action<object> operation, int timeoutMs)
        {
            baseResponse = new BaseResponseDTO
            {
                success = false,
            };

            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            if (!Task.Factory.StartNew(() =>
            {
                try
                {
                    operation.Invoke(_posDriver.posApi);
                    waitForTrxComplete.WaitOne(timeoutMs); // Блокируемся до получения события от SDK                    
                }
                catch (Exception ex)
                {
                    // An exception from the operation is logged, and its error code and texts are
                    // copied into baseResponse. The task then ends normally, so the caller sees no
                    // exception and must check baseResponse.
                    Log.Fatal("Exception > " + ex.Message);

                    var additionalData = ex.AdditionalData();

                    baseResponse.code = additionalData.ErrorCode;
                    baseResponse.error = additionalData.ErrorMessage;
                    baseResponse.msg = additionalData.ErrorDescription;
                }
            }, token).Wait(timeoutMs))
            {
                // The task did not finish in time, so the token is cancelled and the event is set
                // to release the worker's WaitOne, and only then is the timeout thrown to the
                // caller.
                cancellationTokenSource.Cancel();
                waitForTrxComplete.Set(); // Устанавливаем событие, чтобы разблокировать основной поток
                throw new TimeoutException("Timeout waiting for transaction completion.");
            }
        }

        /// <summary>
        /// Runs when the terminal reports a finished transaction. It stores the code first, so that
        /// the readers polling waitConfirm see it once the flag is cleared.
        /// </summary>
        private void OnTrxComplete(uint auth_resp_code)
        {
            responseCode = auth_resp_code;
            Log.Information($"ECR98 OnTrxComplete > {auth_resp_code}");

            // Confirmation is sent for every code except 0x14, and only when the driver has
            // confirmation enabled. A failing confirm is logged and does not stop waitConfirm from
            // being cleared.
            if(auth_resp_code != 0x14)
            {
                try
                {
                    if (_posDriver.isConfirmEnabled)
                        _posDriver.posApi.PosConfirm();
                }
                catch (Exception ex)
                {
                    Log.Fatal("Exception > " + ex.Message);
                }                
            }         

            waitConfirm = false;

            // Any nonzero code is logged as an error, after the waiting readers have already been
            // released.
            if (auth_resp_code != 0)
            {
                Log.Error($"ECR98 Error > {auth_resp_code.ToString()}");                
            }
        }       
        
        private void OnMsgReceived(string status_message)
        {
            // Intermediate terminal messages are only logged and change no state.
            Log.Information($"ECR98 status message > {status_message}");
        }        
    }
}
