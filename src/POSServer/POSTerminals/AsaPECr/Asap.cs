/*
 * Drives a payment terminal through POSInterfaceBase. Each operation (purchase, refund, totals,
 * journal, settlement) creates a fresh CommandBlock from paths and an API key prepared in the
 * constructor. It loads the saved transaction settings, fills in the fields for that operation,
 * runs the command and converts the returned Result into a BaseResponseDTO. Ping, GetTerminalInfo
 * and PrintBatchTotals reuse the batch-totals request. Any exception in an operation becomes a
 * failed BaseResponseDTO built from the exception's additional data. Two small DTOs map JSON from
 * a remote service into the same response shape.
 */
using CommonClasses;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.ExceptionServices;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using Newtonsoft.Json;

namespace POSServer.POSTerminals.AsaPECr
{
    internal class Asap : POSInterfaceBase, IDisposable
    {
        private delegate int TRPOSX_InitDelegate([MarshalAs(UnmanagedType.LPStr)] string configFilePath);

        IntPtr ecrdll;
        private CommonClasses.Devices.POSDeviceDTO deviceConfig;
        private readonly Serilog.ILogger logger;
        public override string LogFileName { get { return "asap"; } }

        internal string id { get; set; } = string.Empty;

        public bool connected { get; set; }

        private string pathCertifications = string.Empty; // Path to foled with certificate files
        private string fileConfigTerminal = string.Empty; // File (path) with terminal configuration
        private string fileOperation = string.Empty; // File (path) with operation configuration
        public int timeout = 5000;
        private readonly string SentryPointLog = "https://SENTRY_PUBLIC_KEY@sentry.example/sentry/17";
        private string lang = "ua";
        /// <summary>
        /// Empty unless AsapAPI.key exists in the certificates folder; it is passed unchanged into
        /// every CommandBlock.
        /// </summary>
        private string apiKey = string.Empty;

        public Asap(CommonClasses.Devices.POSDeviceDTO deviceConfig, string pathToConfig = null, string pathToLogs = null)
        {
            this.deviceConfig = deviceConfig;
            // Dashes are removed so the id can prefix file names, e.g. id "a1-b2" gives
            // "a1b2_setup.cfg" and "a1b2_oper.data".
            string deviceId = deviceConfig.Id.Replace("-", "");
            string dirApplication = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            pathCertifications = Path.Combine(dirApplication, "Certifications");
            string fileName = $"{deviceId}_setup.cfg";
            // A relative pathToConfig such as "cfg" yields <app>/cfg/<id>_setup.cfg; Path.Combine
            // discards the application directory if pathToConfig is rooted.
            fileConfigTerminal = (string.IsNullOrWhiteSpace(pathToConfig) ? Path.Combine(dirApplication, fileName): Path.Combine(dirApplication, pathToConfig, fileName));
            
            // The setup file is deleted on every construction, so the first CommandBlock.Connect
            // rebuilds it from defaults plus the device's current host and port; a failed delete
            // is ignored.
            try
            {
                if (File.Exists(fileConfigTerminal))
                {
                    File.Delete(fileConfigTerminal);
                }
            }
            catch {  }

            // The operation file always lives directly in the application directory and is never
            // deleted here, so values saved by one RunCommand are reloaded by the next operation.
            fileName = $"{deviceId}_oper.data";
            fileOperation = Path.Combine(dirApplication, fileName);

            // Log file asapecr_.log goes to pathToLogs when given, otherwise next to the
            // executable, and the same logger instance is handed to every CommandBlock.
            logger = CommonClasses.Logs.loggerConfiguration(
                                                        Path.Combine(string.IsNullOrWhiteSpace(pathToLogs) ? dirApplication : pathToLogs, "asapecr_.log"),
                                                        fileSizeLimitDays: 31,
                                                        sentryDsn: SentryPointLog).CreateLogger();

            // Old "etrp_*" files are purged from the folder that holds the setup file. The cutoff
            // is midnight today minus Program.POSConfig.limitDaysLogs days, e.g. 7 gives a cutoff
            // one week back.
            string dirLogs = string.IsNullOrWhiteSpace(pathToConfig) ? dirApplication: Path.Combine(dirApplication, pathToConfig);
            CommonClasses.Logs.StartDeleteLogs(dirLogs, "etrp_*", DateTime.Now.Date.AddDays(-1 * (int)Program.POSConfig.limitDaysLogs));

            try
            {
                // The whole file is read into apiKey as is, including any trailing newline.
                string fileApiKey = "AsapAPI.key";
                fileApiKey = Path.Combine(pathCertifications, fileApiKey);
                if (File.Exists(fileApiKey))
                {
                    using (var streamReader = new StreamReader(fileApiKey))
                    {
                        apiKey = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure apiKey stays empty and construction still completes.
                logger?.Fatal($"Exception occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the handle field, then calls Asapecr.TRPOSX_Close whether or not any CommandBlock
        /// is currently connected.
        /// </summary>
        public void Dispose()
        {
            if (ecrdll != IntPtr.Zero)
            {
                ecrdll = IntPtr.Zero;
            }

            Asapecr.TRPOSX_Close();
        }
        private bool CreateObjectWindows()
        {
            return true;
        }
        /// <summary>
        /// Unix time in seconds, zero-padded to 12 digits, e.g. 1700000000 becomes "001700000000".
        /// Two reads within the same second return the same value.
        /// </summary>
        private string createTRN
        {
            get
            {
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("D12");
            }
        }

        #region interface implementations

        public override Result Ping()
        {
            // Writes to the static Serilog Log, not to this instance's logger.
            Log.Information("Start run command \"Ping\"");
            return GetTerminalInfo();
        }

        /// <summary>
        /// Success needs a non-null, successful totals response. The result is passed to
        /// Result.Fail even when it is null.
        /// </summary>
        public override Result GetTerminalInfo()
        {
            BaseResponseDTO result = GetBatchTotals();
            if (result != null &&
                result.success)
            {
                if (string.IsNullOrWhiteSpace(result.result.terminal_info))
                {
                    result.result.terminal_info = "Protocol ASAPEcr";
                }
                return Result.Ok(result);
            }
            return Result.Fail(result);
        }

        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            try
            {
                // Disposing the block at the end of the method disconnects it and sleeps for its
                // timeout, so every call blocks for at least that long.
                using var operation = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger);
                var command = operation.getTransactionConfig;
                command.MessageID = OperationType.PUR.ToString();
                // The counter continues from the value saved by the previous command. With no
                // operation file it starts from the TransactionConfig default plus one.
                command.ECRReceiptNumber = command.ECRReceiptNumber + 1;
                command.TransactionAmount = value.amount;
                // A merchant id of the form "A=B" is split, e.g. "M1=12345" gives ECR_MID "M1" and
                // MerchantNo "12345". With no '=' or more than one, the whole string stays in
                // MerchantNo.
                command.MerchantNo = String.IsNullOrWhiteSpace(value.merchant_id) ? deviceConfig.Properties.MerchantId : value.merchant_id;
                var merchants = command.MerchantNo.Split(new char[] { '=' });
                if (merchants.Length == 2)
                {
                    command.ECR_MID = merchants[0];
                    command.MerchantNo = merchants[1];
                }
                command.TRN = createTRN;
                var result = operation.RunCommand(command).ToBaseResponseDTO();
                // txn_type is filled in only when the parsed response left it Undefined, so a type
                // reported by the terminal is kept.
                if (result?.result != null)
                {
                    if (result.result.txn_type == (int)TransactionType.Undefined)
                    {
                        result.result.txn_type = (int)TransactionType.Purchase;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                // The exception's additional data supplies code and text; a null message becomes
                // an empty string.
                ExceptionAdditionalData ex2 = ex.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = ex2.ErrorCode,
                    error = (ex2.ErrorMessage ?? ""),
                    msg = ex2.ErrorDescription
                };
            }
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            try
            {
                using var operation = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger);
                var command = operation.getTransactionConfig;
                command.MessageID = OperationType.REF.ToString();
                command.ECRReceiptNumber = command.ECRReceiptNumber + 1;
                command.TransactionAmount = value.amount;
                // The original transaction's rrn is sent as TrxID. It is also copied into the
                // response below if the terminal returned no RRN.
                command.TrxID = value.rrn;
                command.MerchantNo = String.IsNullOrWhiteSpace(value.merchant_id) ? deviceConfig.Properties.MerchantId : value.merchant_id;
                var merchants = command.MerchantNo.Split(new char[] { '=' });
                if (merchants.Length == 2)
                {
                    command.ECR_MID = merchants[0];
                    command.MerchantNo = merchants[1];
                }
                command.TRN = createTRN;
                var result = operation.RunCommand(command).ToBaseResponseDTO();
                if (result?.result != null)
                {
                    if (result.result.txn_type == (int)TransactionType.Undefined)
                    {
                        result.result.txn_type = (int)TransactionType.Refund;
                    }
                    if (String.IsNullOrWhiteSpace(result.result.rrn))
                    {
                        result.result.rrn = value.rrn;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                ExceptionAdditionalData ex2 = ex.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = ex2.ErrorCode,
                    error = (ex2.ErrorMessage ?? ""),
                    msg = ex2.ErrorDescription
                };
            }
        }

        /// <summary>
        /// Service request with subfunction srv1. The merchant id is passed as given, without the
        /// '=' split, and neither the receipt number nor TRN is changed.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            try
            {
                using var operation = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger);
                var command = operation.getTransactionConfig;
                command.MessageID = OperationType.SRV.ToString();
                command.SRVsubfunction = ServiceType.srv1.GetCode();
                command.MerchantNo = merchant_id;
                var result = operation.RunCommand(command).ToBaseResponseDTO();
                if (result?.result != null)
                {
                    if (result.result.txn_type == (int)TransactionType.Undefined)
                    {
                        result.result.txn_type = (int)TransactionType.Totals;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                ExceptionAdditionalData data = ex.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = data.ErrorCode,
                    error = (data.ErrorMessage ?? ""),
                    msg = data.ErrorDescription
                };
            }
        }

        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            return GetBatchTotals(merchant_id);
        }

        /// <summary>
        /// Same as GetBatchTotals but with subfunction srv3. A response without a type is still
        /// tagged as Totals.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            try
            {
                using var operation = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger);
                var command = operation.getTransactionConfig;
                command.MessageID = OperationType.SRV.ToString();
                command.SRVsubfunction = ServiceType.srv3.GetCode();
                command.MerchantNo = merchant_id;
                var result = operation.RunCommand(command).ToBaseResponseDTO();
                if (result?.result != null)
                {
                    if (result.result.txn_type == (int)TransactionType.Undefined)
                    {
                        result.result.txn_type = (int)TransactionType.Totals;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                ExceptionAdditionalData data = ex.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = data.ErrorCode,
                    error = (data.ErrorMessage ?? ""),
                    msg = data.ErrorDescription
                };
            }
        }

        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            try
            {
                using var operation = new CommandBlock(deviceConfig, pathCertifications, fileConfigTerminal, fileOperation, apiKey, logger);
                var command = operation.getTransactionConfig;
                // Settlement sends only the STL message id and merchant id over whatever else the
                // operation file holds.
                command.MessageID = OperationType.STL.ToString();
                command.MerchantNo = merchant_id;
                var result = operation.RunCommand(command).ToBaseResponseDTO();
                if (result?.result != null)
                {
                    if (result.result.txn_type == (int)TransactionType.Undefined)
                    {
                        result.result.txn_type = (int)TransactionType.Settlement;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger?.Fatal($"Exception occurred: {ex.Message}");
                ExceptionAdditionalData data = ex.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = data.ErrorCode,
                    error = (data.ErrorMessage ?? ""),
                    msg = data.ErrorDescription
                };
            }
        }
        #endregion
    }

    internal class AsapErrorDTO
    {
        public int errorCode { get; set; }
        public string errorText { get; set; } = String.Empty;
        public DateTime time { get; set; } = DateTime.Now;
        /// <summary>
        /// Builds a failed response whose msg joins code and text, e.g. code 42 and "Bad key" give
        /// "(42) Bad key". An empty ResponseDTO is attached so callers can read result without a
        /// null check.
        /// </summary>
        public BaseResponseDTO ToBaseResponseDTO()
        {
            return new BaseResponseDTO
            {
                success = false,
                code = errorCode,
                error = errorText,
                msg= $"({errorCode}) {errorText}",
                result = new ResponseDTO
                {
                }
            };
        }
    }

    internal class AsapTransactionDTO
    {
        public string? device_sn { get; set; }
        public int host_id { get; set; }
        public string? terminal_id { get; set; }
        public string? transaction_type { get; set; }
        public int amount { get; set; }
        public string? create_time { get; set; }
        public int state { get; set; }
        public string? result_code { get; set; }
        public string? rrn { get; set; }
        public int receipt_number { get; set; }
        public string? bank_card_number { get; set; }
        public string? card_product_name { get; set; }
        public string? approval_number { get; set; }
        public BaseResponseDTO ToBaseResponseDTO()
        {
            // Only "SaleTransaction" maps to Purchase. Every other value stays Undefined, and the
            // Asap operations would then fill in their own type.
            TransactionType type = TransactionType.Undefined;
            if (transaction_type == "SaleTransaction")
            {
                type = TransactionType.Purchase;
            }

            return new BaseResponseDTO
            {
                success = true,
                result = new ResponseDTO
                {
                    terminal_info = device_sn,
                    terminal_id = terminal_id,
                    amount = (UInt32)amount,
                    receipt_no = receipt_number.ToString(),
                    rrn = rrn,
                    card_mask = bank_card_number,
                    payment_system = card_product_name,
                    auth_code = approval_number,
                    date_time = create_time,
                    txn_type = (byte)type,
                    AdditionalProperties = new Dictionary<string, object>
                    {
                    { "host_id", (object)host_id },
                    { "state", (object)state },
                    { "result_code", (object)result_code }
                    }
                }
            };
        }
    }
}
