/*
 * Drives a Verifone Printec card terminal through the POSInterfaceBase contract. Each operation
 * opens a CommandBlock over the shared POSDriver, builds a Parameters list keyed by PosApi
 * constants, runs one or more PosApi actions and turns the outcome into a BaseResponseDTO or
 * Result. A command's result is handled as Result<BaseResponseDTO> for success,
 * Result<ErrorResponse> for a terminal error, or any other shape, and thrown exceptions are caught
 * as well. Purchase, Refund and Void can follow up with TransactionStatus. PaymentSignMode and the
 * driver's StayOnConnect flag carry a signature-confirmation purchase across two Purchase calls.
 */
using CardPay;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using POSServer.POSTerminals.Verifone;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Action = CardPay.PosApi.Action;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Драйвер POS-терминала Verifone Printec
    /// </summary>
    class VerifonePrintec : POSInterfaceBase
    {
        /// <summary>
        /// Device settings from the second constructor. The parameterless constructor leaves this
        /// null and gives the driver an empty POSDeviceDTO instead.
        /// </summary>
        private readonly CommonClasses.Devices.POSDeviceDTO _deviceConfig;
        /// <summary>
        /// Passed to every CommandBlock. Nothing in this class sets it to false, so each block is
        /// created with reconnect requested.
        /// </summary>
        bool _NeedReconnect = true;
        public Language Language { get; set; } = Language.Uk;
        private string PathToLogs;
        /// <summary>
        /// One PosApi instance shared with _driver, so commands sent through any CommandBlock reach
        /// the same API object that IsDriverInstalled checks.
        /// </summary>
        private PosApi posApi;
        private POSDriver _driver;
        private bool breakCurrentCommand { get; set; }
        /// <summary>
        /// Carries state between calls. True means the last Purchase stopped at the signature step,
        /// and the next Purchase call sends ResumePayment instead of a new purchase.
        /// </summary>
        public bool PaymentSignMode { get; set; }
        public override string LogFileName => "vppos";

        /// <summary>
        /// Builds a driver without device settings and without setting id. It is usable only where
        /// the driver's defaults are enough.
        /// </summary>
        public VerifonePrintec(string pathToLogs = null)
        {
            PathToLogs = pathToLogs;
            if (String.IsNullOrWhiteSpace(PathToLogs))
            {
                // Falls back to a logs folder under the application path when no folder is given.
                // The second constructor does the same through Path.Combine.
                PathToLogs = Program.applicationPath + "\\logs";
            }
            posApi = new PosApi();
            // The date in the log file name is fixed when the object is built, so a long-lived
            // instance keeps writing to its first day's file. For example, an instance built on a
            // day stamped 20240105 keeps using printec_20240105.log.
            _driver = new POSDriver { posApi = this.posApi, DeviceConfig = new CommonClasses.Devices.POSDeviceDTO(), logName = Path.Combine(PathToLogs, "printec_" + DateTime.Now.ToString("yyyyMMdd") + ".log") };
            // Passes a cutoff date of today minus limitDaysLogs days for files matching
            // printec_*.log. With limitDaysLogs = 30, the cutoff is midnight 30 days ago.
            CommonClasses.Logs.StartDeleteLogs(PathToLogs, "printec_*.log", DateTime.Now.Date.AddDays(-Program.POSConfig.limitDaysLogs));

        }
        public VerifonePrintec(CommonClasses.Devices.POSDeviceDTO deviceConfig, string pathToLogs = null)
        {
            // A null configuration throws at once, so _deviceConfig and id are always set for
            // objects built this way.
            _deviceConfig = deviceConfig ?? throw new ArgumentNullException(nameof(deviceConfig));
            PathToLogs = string.IsNullOrWhiteSpace(pathToLogs) ? Path.Combine(Program.applicationPath, "logs") : pathToLogs;
            id = deviceConfig.Id;
            posApi = new PosApi();
            // The driver gets the same DTO reference as _deviceConfig, not a copy made here.
            _driver = new POSDriver { posApi = this.posApi, DeviceConfig = this._deviceConfig, logName = Path.Combine(PathToLogs, "printec_" + DateTime.Now.ToString("yyyyMMdd") + ".log") };
            CommonClasses.Logs.StartDeleteLogs(PathToLogs, "printec_*.log", DateTime.Now.Date.AddDays(-Program.POSConfig.limitDaysLogs));
        }

        public override Result IsDriverInstalled()
        {
            if (posApi == null)
            {
                // Reports DriverNotInstalled in the current Language only when posApi is null. It
                // does not contact the terminal.
                return Result.Fail(TerminalStatuses.DriverNotInstalled.DescriptionAdditional(this.Language));
            }
            return Result.Ok();
        }

        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");
            // The Ping block is disposed before GetTerminalInfo opens its own block, so the two
            // commands run in separate blocks. The Ping outcome is discarded, and the caller sees
            // only the terminal-info result.
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                block.RunCommand(Action.Ping, parameters);
            }
            return GetTerminalInfo();
        }

        public override Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");

            Result resultBlock;
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                // Returns RunCommand's Result unchanged, so callers get whichever success or error
                // shape the block produced.
                resultBlock = block.RunCommand(Action.GetTerminalInfo);
            }
            return resultBlock;
        }

        public override Merchants GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");

            return new Merchants();
        }

        /// <summary>
        /// Returns the host's name for one host-table record. It falls back to "Merch. #" plus the
        /// terminal's merchant_id when no name property comes back. It returns an empty string when
        /// the command fails or the data is not a ResponseDTO.
        /// </summary>
        string getMerchantName(int merchantId)
        {
            string result = string.Empty;
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                // The host record number is sent as text. GetMerchants numbers these records from
                // 1.
                parameters.values.Add(new Parameter() { action = PosApi.POS_HOST_RECORD, value = merchantId.ToString() });

                var response = block.RunCommand(Action.GetHostTableEntry, parameters);
                if (response.Success)
                {
                    // Both checks must pass. A successful Result whose data is a different type
                    // still yields the empty string.
                    if (response is Result<BaseResponseDTO> responseSuccess && (responseSuccess.GetData().result is ResponseDTO resultsucces))
                    {
                        // A null AdditionalProperties dictionary counts the same as a missing
                        // name, through the ?? false.
                        if (resultsucces.AdditionalProperties?.TryGetValue(PosApi.POS_HOST_NAME, out object name) ?? false)
                        {
                            result = (string)name;
                        }
                        else
                        {
                            result = "Merch. #" + resultsucces.merchant_id;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Получить список торговых точек терминала
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");

            Result response;
            var merchants = new List<Merchant>();

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {

                // The host count and every host entry are read inside one block, so the whole
                // listing runs in a single CommandBlock.
                response = block.RunCommand(Action.GetNumberofHostEntries);
                if (response.Success)
                {
                    int max = 0;
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        // The count arrives as a string under POS_DATA. If it is missing, max
                        // stays 0, the loop does not run and an empty merchant list is returned.
                        if (responseSuccess.GetData().result.AdditionalProperties?.TryGetValue(PosApi.POS_DATA, out object numberofHosts) ?? false)
                        {
                            // A non-numeric count makes Convert.ToInt32 throw, and this method
                            // does not catch it.
                            max = Convert.ToInt32((string)numberofHosts);
                        }
                        // Host records are 1-based and the range is inclusive. A count of "3"
                        // queries records 1, 2 and 3.
                        for (int i = 1; i <= max; i++)
                        {
                            Parameters parameters = new Parameters();
                            parameters.values.Add(new Parameter() { action = PosApi.POS_HOST_RECORD, value = i.ToString() });

                            var resultHost = block.RunCommand(Action.GetHostTableEntry, parameters);
                            // A failed or mistyped entry is skipped silently, so the list can hold
                            // fewer merchants than the reported count.
                            if (resultHost.Success)
                            {
                                if (resultHost is Result<BaseResponseDTO> responseSuccessHost && responseSuccessHost.GetData().result is ResponseDTO result)
                                {
                                    if (result.AdditionalProperties?.TryGetValue(PosApi.POS_HOST_NAME, out object name) ?? false)
                                    {
                                        merchants.Add(new Merchant() { id = result.merchant_id, name = (string)name });
                                    }
                                    else
                                    {
                                        merchants.Add(new Merchant() { id = result.merchant_id, name = "Merch. #" + result.merchant_id });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Result of the count query is not reported back. A failed count also gives an empty
            // Merchants array, not an error.
            return new Merchants() { merchants = merchants.ToArray() };
        }

        /// <summary>
        /// Asks the terminal for the state of one transaction by number. Purchase, Refund and Void
        /// also call it after a sale with no RRN.
        /// </summary>
        public override BaseResponseDTO TransactionStatus(uint idTransaction, CommonClasses.TransactionType transactionType = CommonClasses.TransactionType.Purchase)
        {
            Log.Information($"Start run command \"TransactionStatus({idTransaction}, {transactionType})\"");
            var result = new BaseResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                parameters.values.Add(new Parameter() { action = PosApi.POS_TRANS_ID, value = idTransaction.ToString() });
                try
                {
                    // Every outcome becomes a BaseResponseDTO. Success data is returned as is, a
                    // terminal error copies its code and description, and any other shape becomes
                    // CommandExecutionError. An exception is unpacked through AdditionalData.
                    var response = block.RunCommand(Action.TransactionStatus, parameters);
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        result = responseSuccess.GetData();
                    }
                    else if (response is Result<ErrorResponse> error)
                    {
                        result.success = false;
                        result.code = error.GetData().code;
                        result.error = error.GetData().description;
                    }
                    else
                    {
                        result.success = false;
                        result.code = TerminalStatuses.CommandExecutionError.Code();
                        result.error = TerminalStatuses.CommandExecutionError.Description(this.Language);
                        result.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language);
                    }
                }
                catch (Exception er)
                {
                    var resultEx = er.AdditionalData();
                    result.success = false;
                    result.code = resultEx.ErrorCode;
                    result.error = resultEx.ErrorMessage;
                    result.msg = resultEx.ErrorDescription;
                }
            }
            //Запись типа операции, если с эквайра не есть заполнено
            if (result.result != null && result.result.txn_type == 0)
            {
                result.result.txn_type = (byte)transactionType;
            }
            return result;
        }

        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");
            var result = new BaseResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                // The amount is sent in whatever units value.amount holds, formatted by ToString.
                parameters.values.Add(new Parameter() { action = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                // The currency is always the fixed code 980, not taken from the request. Refund
                // and Void send the same code.
                parameters.values.Add(new Parameter() { action = PosApi.POS_CURRENCY, value = 980.ToString() });
                parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = value.merchant_id });
                try
                {
                    Result response;
                    // Second phase of a signature purchase. The previous call left PaymentSignMode
                    // true and the connection held open, so this call answers the terminal instead
                    // of starting a new sale.
                    if (PaymentSignMode)
                    {
                        if (_driver.DeviceConnected)
                        {
                            // status_code "1" tells the terminal to continue only when
                            // Continue_Payment is exactly true. Both false and null send "0".
                            parameters.values.Add(new Parameter() { action = "status_code", value = value.Continue_Payment == true ? "1" : "0" });
                            response =block.RunCommand(CardPay.PosApi.Action.ResumePayment, parameters);
                            // The connection hold is released here. The response check below sets
                            // it again if the terminal asks for a signature once more.
                            _driver.StayOnConnect = false;
                        }
                        else
                        {
                            // If the held connection has dropped, this throws. The catch below
                            // turns it into an error result and clears PaymentSignMode, so the
                            // next Purchase starts a fresh sale.
                            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.POSTerminalNotConnected);
                        }
                    }
                    else
                    {
                        if (value.Confirm_Signature == true)
                        {
                            // Adds the confirm-signature flag only when Confirm_Signature is
                            // exactly true.
                            parameters.values.Add(new Parameter() { action = PosApi.POS_CONFIRM_SIGN, value = "1" });
                        }
                        response = block.RunCommand(CardPay.PosApi.Action.PurchaseCommand, parameters);
                    }
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        // The block reports whether the terminal stopped for a signature. That
                        // value decides whether the connection stays open for the next Purchase
                        // call.
                        PaymentSignMode = block.IsPaymentSignMode;
                        result = responseSuccess.GetData();
                        if (PaymentSignMode)
                        {
                            _driver.StayOnConnect = PaymentSignMode;
                            // The terminal's own status and code are replaced with
                            // PaymentSignMode, so the caller knows to call Purchase again with
                            // Continue_Payment set.
                            result.terminalStatus = TerminalStatuses.PaymentSignMode;
                            result.code = TerminalStatuses.PaymentSignMode.Code();
                        }
                        else
                        {
                            _driver.StayOnConnect = false;
                        }
                    }
                    else if (response is Result<ErrorResponse> error)
                    {
                        // Every failure path clears both StayOnConnect and PaymentSignMode, so a
                        // failed sale never leaves the next call in resume mode.
                        _driver.StayOnConnect = false;

                        PaymentSignMode = false;
                        result.success = false;
                        result.code = error.GetData().code;
                        result.error = error.GetData().description;
                        // Only on a timeout is the partial transaction data kept from the error.
                        // That keeps txn_num available for the status query after the block.
                        if (result.code == TerminalStatuses.TimedOut.Code())
                        {
                            var dataError = error.GetData();
                            if (dataError?.result is BaseResponseDTO resultErrorBase)
                            {
                                result.result = resultErrorBase.result;
                            }
                        }
                    }
                    else
                    {
                        _driver.StayOnConnect = false;

                        PaymentSignMode = false;
                        result.success = false;
                        result.code = TerminalStatuses.CommandExecutionError.Code();
                        result.error = TerminalStatuses.CommandExecutionError.Description(this.Language);
                        result.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language);
                    }
                }
                catch (Exception er)
                {
                    _driver.StayOnConnect = false;
                    PaymentSignMode = false;
                    var resultEx = er.AdditionalData();
                    result.success = false;
                    result.code = resultEx.ErrorCode;
                    result.error = resultEx.ErrorMessage;
                    result.msg = resultEx.ErrorDescription;
                }
            }
            if (result.result != null)
            {
                // This runs after the using block has been disposed, so TransactionStatus opens
                // its own block. It runs only when the terminal returned a transaction number but
                // no RRN. Example: rrn empty and txn_num 15 leads to a 1-second wait, then
                // TransactionStatus(15, Purchase), and its response replaces the whole result,
                // error fields included.
                if (PaymentSignMode == false && string.IsNullOrWhiteSpace(result.result.rrn) && result.result.txn_num > 0)
                {
                    // The calling thread is blocked for the full second before the status query.
                    Thread.Sleep(1000);
                    result = TransactionStatus(result.result.txn_num, CommonClasses.TransactionType.Purchase);
                }
                //Запись типа операции, если с эквайра не есть заполнено
                if (result.result != null && result.result.txn_type == 0)
                {
                    result.result.txn_type = (byte)CommonClasses.TransactionType.Purchase;
                }
            }
            return result;
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Refund\"");
            // A non-blank invoicenum sends the request down the Void path, which identifies the
            // sale by receipt number. Otherwise the refund is made against the rrn.
            if (!string.IsNullOrWhiteSpace(value.invoicenum))
            {
                return Void(value);
            }
            var result = new BaseResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                Action command = CardPay.PosApi.Action.RefundCommand;
                parameters.values.Add(new Parameter() { action = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                parameters.values.Add(new Parameter() { action = PosApi.POS_CURRENCY, value = 980.ToString() });
                // The original sale's rrn is sent as the transaction code for the refund.
                parameters.values.Add(new Parameter() { action = PosApi.POS_TRANS_CODE, value = value.rrn });
                parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = value.merchant_id });
                try
                {
                    var response = block.RunCommand(command, parameters);
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        result = responseSuccess.GetData();
                        // Refund never asks for the signature step, so the connection hold is
                        // cleared on every outcome.
                        _driver.StayOnConnect = false;
                    }
                    else if (response is Result<ErrorResponse> error)
                    {
                        _driver.StayOnConnect = false;
                        result.success = false;
                        result.code = error.GetData().code;
                        result.error = error.GetData().description;
                        // Partial data is kept only on a timeout, as in Purchase, so the txn_num
                        // follow-up below can still run.
                        if (result.code == TerminalStatuses.TimedOut.Code())
                        {
                            var dataError = error.GetData();
                            if (dataError?.result is BaseResponseDTO resultErrorBase)
                            {
                                result.result = resultErrorBase.result;
                            }
                        }
                        
                    }
                    else
                    {
                        _driver.StayOnConnect = false;
                        result.success = false;
                        result.code = TerminalStatuses.CommandExecutionError.Code();
                        result.error = TerminalStatuses.CommandExecutionError.Description(this.Language);
                        result.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language);
                    }
                }
                catch (Exception er)
                {
                    _driver.StayOnConnect = false;
                    var resultEx = er.AdditionalData();
                    result.success = false;
                    result.code = resultEx.ErrorCode;
                    result.error = resultEx.ErrorMessage;
                    result.msg = resultEx.ErrorDescription;
                }
            }
            if (result.result != null)
            {
                // Same follow-up as Purchase: a 1-second wait, then a status query typed as
                // Refund. The query runs only when a txn_num came back without an RRN and
                // PaymentSignMode is false.
                if (PaymentSignMode == false && string.IsNullOrWhiteSpace(result.result.rrn) && result.result.txn_num > 0)
                {
                    Thread.Sleep(1000);
                    result = TransactionStatus(result.result.txn_num, CommonClasses.TransactionType.Refund);
                }
                //Запись типа операции, если с эквайра не есть заполнено
                if (result.result != null && result.result.txn_type == 0)
                {
                    result.result.txn_type = (byte)CommonClasses.TransactionType.Refund;
                }
            }
            return result;
        }

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");
            var result = new BaseResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                Action command = CardPay.PosApi.Action.VoidCommand ;
                parameters.values.Add(new Parameter() { action = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                parameters.values.Add(new Parameter() { action = PosApi.POS_CURRENCY, value = 980.ToString() });
                // The sale is identified by its receipt number, which is the invoicenum the caller
                // supplied.
                parameters.values.Add(new Parameter() { action = PosApi.POS_TRANS_RECEIPT, value = value.invoicenum });
                parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = value.merchant_id });
                try
                {
                    var response = block.RunCommand(command, parameters);
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        result = responseSuccess.GetData();
                        // StayOnConnect is cleared on every outcome, as in Refund.
                        _driver.StayOnConnect = false;
                    }
                    else if (response is Result<ErrorResponse> error)
                    {
                        _driver.StayOnConnect = false;
                        result.success = false;
                        result.code = error.GetData().code;
                        result.error = error.GetData().description;
                        // On a timeout the partial transaction data is copied into the result, so
                        // the txn_num follow-up below can run.
                        if (result.code == TerminalStatuses.TimedOut.Code())
                        {
                            var dataError = error.GetData();
                            if (dataError?.result is BaseResponseDTO resultErrorBase)
                            {
                                result.result = resultErrorBase.result;
                            }
                        }
                    }
                    else
                    {
                        _driver.StayOnConnect = false;
                        result.success = false;
                        result.code = TerminalStatuses.CommandExecutionError.Code();
                        result.error = TerminalStatuses.CommandExecutionError.Description(this.Language);
                        result.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language);
                    }
                }
                catch (Exception er)
                {
                    _driver.StayOnConnect = false;
                    var resultEx = er.AdditionalData();
                    result.success = false;
                    result.code = resultEx.ErrorCode;
                    result.error = resultEx.ErrorMessage;
                    result.msg = resultEx.ErrorDescription;
                }
            }
            if (result.result != null)
            {
                // When a txn_num arrives without an RRN, the status query replaces the result.
                // TransactionStatus then fills an empty txn_type with the type passed here.
                if (PaymentSignMode == false && string.IsNullOrWhiteSpace(result.result.rrn) && result.result.txn_num > 0)
                {
                    Thread.Sleep(1000);
                    result = TransactionStatus(result.result.txn_num, CommonClasses.TransactionType.Refund);
                }
                //Запись типа операции, если с эквайра не есть заполнено
                if (result.result != null && result.result.txn_type == 0)
                {
                    // Applies only when no status query replaced the result and the terminal left
                    // the type as 0.
                    result.result.txn_type = (byte)CommonClasses.TransactionType.VoidRefund;
                }
            }
            return result;
        }

        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information("Start run command \"GetBatchTotals(" + merchant_id+ ")\"");

            object result = null;
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
            }
            return (BaseResponseDTO)result;
        }
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchTotals(" + merchant_id + ")\"");
            var result = new BaseResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                // Only whether a merchant_id was given matters here. Any non-empty value adds
                // POS_REPORT "3", and the id itself is not sent.
                if (!string.IsNullOrEmpty(merchant_id))
                {
                    parameters.values.Add(new Parameter() { action = PosApi.POS_REPORT, value = "3" });
                }
                try
                {
                    // Results are mapped the same way as in TransactionStatus, with no
                    // StayOnConnect or PaymentSignMode changes.
                    var response = block.RunCommand(CardPay.PosApi.Action.DisplayBatchReportCommand, parameters);
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        result = responseSuccess.GetData();
                    }
                    else if (response is Result<ErrorResponse> error)
                    {
                        result.success = false;
                        result.code = error.GetData().code;
                        result.error = error.GetData().description;
                    }
                    else
                    {
                        result.success = false;
                        result.code = TerminalStatuses.CommandExecutionError.Code();
                        result.error = TerminalStatuses.CommandExecutionError.Description(this.Language);
                        result.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language);
                    }
                }
                catch (Exception er)
                {
                    var resultEx = er.AdditionalData();
                    result.success = false;
                    result.code = resultEx.ErrorCode;
                    result.error = resultEx.ErrorMessage;
                    result.msg = resultEx.ErrorDescription;
                }
            }
            return result;
        }

        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal(" + merchant_id + ")\"");

            object result = null;
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
            }
            return (BaseResponseDTO)result;
        }

        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information("Start run command \"Settlement(" + merchant_id + ")\"");
            var result = new BaseResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                //Текущая сверка
                Parameters parameters = new Parameters();
                // An empty merchant_id sends no merchant parameter at all, rather than an empty
                // one.
                if (!string.IsNullOrEmpty(merchant_id))
                {
                    parameters.values.Add(new Parameter() { action = PosApi.POS_MERCHANT_ID, value = merchant_id });
                }
                try
                {
                    // Runs the current-batch display action. Results are mapped like the other
                    // report commands, and exceptions are caught.
                    var response = block.RunCommand(CardPay.PosApi.Action.DisplayCurrentBatchCommand, parameters);
                    if (response is Result<BaseResponseDTO> responseSuccess)
                    {
                        result = responseSuccess.GetData();
                    }
                    else if (response is Result<ErrorResponse> error)
                    {
                        result.success = false;
                        result.code = error.GetData().code;
                        result.error = error.GetData().description;
                    }
                    else
                    {
                        result.success = false;
                        result.code = TerminalStatuses.CommandExecutionError.Code();
                        result.error = TerminalStatuses.CommandExecutionError.Description(this.Language);
                        result.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language);
                    }
                }
                catch (Exception er)
                {
                    var resultEx = er.AdditionalData();
                    result.success = false;
                    result.code = resultEx.ErrorCode;
                    result.error = resultEx.ErrorMessage;
                    result.msg = resultEx.ErrorDescription;
                }
            }
            return result;
        }

        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintLastSettleCopy(" + merchant_id + ")\"");

            object result = null;
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
            }
            return (BaseResponseDTO)result;
        }


        public override Result BreakCurrentCommand()
        {
            Log.Information("Start run command \"BreakCurrentCommand\"");

            // Always fails without contacting the terminal, so a running command cannot be
            // interrupted through this driver.
            return Result.Fail("This is command not support");
        }
    }
}
