/*
 * Drives a payment terminal through an ECR98 driver object registered under a COM ProgID, and
 * exposes driver checks, terminal info, purchase, refund, void, journal printing and settlement to
 * the POS server. Each transaction command builds a POSDriver carrying the log path and device
 * configuration, opens a CommandBlock in a using block, issues one call on the block's terminal
 * object and reads the outcome through GetResponse(true). Failed responses are rewritten with a
 * localized CommandExecutionError, and exceptions are converted through AdditionalData into either
 * Result.Fail or a rethrown ServiceCommandsExceptions. CreateObject instantiates the driver into
 * the dynamic POSTerminal field by platform, records the OS family and redirects the driver's
 * logging. PrepareFileLog and Logs.StartDeleteLogs rotate and prune the ECR_SSI log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Newtonsoft.Json;
using Serilog;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.Response;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using CommonClasses.SystemOperations.Process;

namespace POSServer.POSTerminals.SSI.ECR
{
    /// <summary>
    /// Класс драйвера для терминалов с протоколом ECR98
    /// </summary>
    internal class ECR98 : POSInterfaceBase //POSDriverECR98
    {
        /// <summary>
        /// Делегат события окончания транзакции
        /// </summary>
        /// <param name="auth_resp_code">Код ответа на запрос</param>
        public delegate void OnTrxCompleteEventHandler(ushort auth_resp_code);

        /// <summary>
        /// Делегат события приема сообщения
        /// </summary>
        /// <param name="status_message">Полученное сообщение от терминала</param>
        public delegate void OnOnMsgReceievedEventHandler(string status_message);

        #region " Fields "

        /// <summary>
        /// Тип OC на которой запущен сервер
        /// </summary>
        private OSFamily OS;

        /// <summary>
        /// Путь к каталогу файлам журнала
        /// </summary>
        private string PathToLogs;
        /// <summary>
        /// Set only by the constructor that takes a POSDeviceDTO; the other constructors leave it
        /// null. Every command reads its Properties.MerchantId as the default merchant, and
        /// Purchase, Refund and Void read its Type.
        /// </summary>
        private CommonClasses.Devices.POSDeviceDTO deviceDTO;
        private int TimeOut = 90;
        private int numComPort = 1;
        /// <summary>
        /// Late-bound driver instance, null until CreateObjectWindows succeeds. Because it is
        /// dynamic, member names such as LoggingON or DLLVersion are resolved only at run time. The
        /// transaction commands use commandBlock.POSTerminal instead of this field.
        /// </summary>
        private dynamic POSTerminal = null;

        #endregion

        #region " Properties "

        /// <summary>
        /// Получает имя файла журнала без расширения
        /// </summary>
        public override string LogFileName => "ecr98";

        /// <summary>
        /// Filled by CreateObject and CreateObjectWindows when loading fails, and read by
        /// IsDriverInstalled. Nothing in this class clears it, so a message stays until the next
        /// failure overwrites it.
        /// </summary>
        public ValidationError lastValidationError = new ValidationError();
        /// <summary>
        /// Fixed language used for every TerminalStatuses description and additional description
        /// returned to callers.
        /// </summary>
        private Language lang = Language.Uk;

        #endregion

        #region " Constructor "

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public ECR98()
        {
            // Only sets the log path; unlike the other constructors, it neither rotates nor prunes
            // log files.
            PathToLogs = $"{Program.applicationPath}\\logs";
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public ECR98(string pathToLogs)
        {
            // A null, empty or whitespace argument falls back to the logs folder under the
            // application path.
            PathToLogs = string.IsNullOrWhiteSpace(pathToLogs) ? $"{Program.applicationPath}\\logs" : pathToLogs;
            // Rotation runs before pruning, so yesterday's ECR_SSI.txt already has its dated name
            // when the ECR_SSI_*.txt cleanup scans the folder. The cleanup cutoff is today's
            // midnight minus limitDaysLogs days; with a limit of 7 it is seven days before today.
            PrepareFileLog(Path.Combine(PathToLogs, "ECR_SSI.txt"));
            Logs.StartDeleteLogs(PathToLogs, "ECR_SSI_*.txt", DateTime.Now.Date.AddDays(-(int)Program.POSConfig.limitDaysLogs));
        }

        /// <summary>
        /// Chains to the path constructor, so log rotation and cleanup are done before the device
        /// configuration is stored.
        /// </summary>
        public ECR98(POSDeviceDTO deviceConfig, string pathToLogs = null) : this(pathToLogs)
        {
            deviceDTO = deviceConfig;
        }

        #endregion

        /// <summary>
        /// Returns true only when the driver object was created and its logging reconfigured. Any
        /// exception is caught, its message goes into lastValidationError and false is returned. It
        /// also sets the OS field that DriverProtocolInstall reads.
        /// </summary>
        private bool CreateObject()
        {
            bool result = false;
            try
            {
                Log.Information("Get type platform");
                var os = Environment.OSVersion;
                // Win32S, Win32Windows and Win32NT map to win_x86; Unix and MacOSX map to
                // linux_x86_64. Any other platform still takes the Windows path but logs a fatal
                // message.
                switch (os.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                        OS = OSFamily.win_x86;
                        result = CreateObjectWindows();
                        break;
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                        OS = OSFamily.linux_x86_64;
                        result = CreateObjectLinux();
                        break;
                    default:
                        OS = OSFamily.win_x86;
                        result = CreateObjectWindows();
                        Log.Fatal($"Unsupport OS > {os.Platform}");
                        break;
                }

                // Driver logging is switched off, ECR_SSI.txt is rotated, the driver's log path is
                // set to PathToLogs and logging is switched on again. The same age-based cleanup
                // as in the constructor then runs.
                if (result)
                {
                    POSTerminal.LoggingOFF();
                    PrepareFileLog(Path.Combine(PathToLogs, "ECR_SSI.txt"));
                    POSTerminal.PathToLogging = PathToLogs;
                    POSTerminal.LoggingON();
                    Logs.StartDeleteLogs(PathToLogs, "ECR_SSI_*.txt", DateTime.Now.Date.AddDays(-(int)Program.POSConfig.limitDaysLogs));
                }
            }
            catch (Exception ex)
            {
                // Only the message is recorded here. ErrorType keeps whatever value it had before.
                lastValidationError.ErrorMessage = ex.Message;
                Log.Fatal($"Fatal: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns false with ErrorType "driver" either when the ProgID is not registered or when
        /// creating the instance throws. On success it leaves the new instance in POSTerminal.
        /// </summary>
        private bool CreateObjectWindows()
        {
            Log.Information("Load protocol driver for Windows ...");

            // GetTypeFromProgID returns null when the ProgID is not registered on this machine,
            // which is the not-installed case below.
            Type ECRType = Type.GetTypeFromProgID("AxECR98.AxECRClass98");
            if (ECRType == null)
            {
                lastValidationError.ErrorMessage = "Driver AxECR98.AxECRClass98 not installed.";
                lastValidationError.ErrorType = "driver";
                return false;
            }

            try
            {
                // Activator.CreateInstance on a ProgID type creates the COM object. DLLVersion is
                // read through the dynamic binder, so a missing member would throw and be handled
                // by the catch below.
                POSTerminal = Activator.CreateInstance(ECRType);
                Log.Information($"ECR98 vers. {POSTerminal.DLLVersion}");
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                ex.ToString();
                lastValidationError.ErrorMessage = ex.Message;
                lastValidationError.ErrorType = "driver";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs and returns false, so on Unix and macOS CreateObject reports failure and
        /// IsDriverInstalled fails.
        /// </summary>
        private bool CreateObjectLinux()
        {
            Log.Information("Load protocol driver for Linux ...");
            return false;
        }

        void OnTrxComplete(ushort auth_resp_code)
        {
            ResponseDTO result = new ResponseDTO();

            var responseCode = Convert.ToString(auth_resp_code);
            bool Pos_GetMtotals = false;
            bool Pos_GetMcurtotals = false;
            bool Pos_GetTotals = false;
            if (!Pos_GetMtotals)
            {
                if (Pos_GetMcurtotals)
                {
                    Pos_GetMcurtotals = false;

                    for (byte j = 1; j <= 6; j++)
                    {
                        POSTerminal.PosGetMultiCurrencyReportByIndex(j);

                        switch (j)
                        {
                            case 1:
                                result.currency_code = POSTerminal.CurrencyCode;
                                result.amount = POSTerminal.LastTrxAmount;
                                break;
                            case 2:
                                continue;
                            default:
                                continue;
                        }
                    }
                }
                else
                {
                    result.amount = POSTerminal.LastTrxAmount;
                    result.add_amount = POSTerminal.LastTrxAddAmount;

                    result.totals_debit_num = POSTerminal.SalesCount;
                    result.totals_cancelled_num = POSTerminal.RefundsCount;
                }
            }
            else
            {
                result.amount = 0;
                result.add_amount = 0;
            }

            if (Pos_GetTotals)
            {
                Pos_GetTotals = false;
            }

            if (Pos_GetMtotals)
            {
                Pos_GetMtotals = false;

                result.rrn = POSTerminal.TrxRRN;                       //string
                result.pan = POSTerminal.TrxPAN;                       //string
                result.invoice_num = POSTerminal.InvoceNumber;
                result.issuer_name = POSTerminal.IssuerName;           //string
                result.merchant_id = POSTerminal.MerchantId;           //string
                result.entry_mode = POSTerminal.PosEntryMode;
                result.card_holder = POSTerminal.CardName;             //string
                result.terminal_id = POSTerminal.TerminalID;           //string
            }

            result.receipt = POSTerminal.Receipt;
            result.bank_name = POSTerminal.NameBank;                   //string
        }

        void OnMsgReceived(string status_message)
        {

        }

        /// <summary>
        /// Renames the given log to a name carrying its last write date when that date is not
        /// today. For example, ECR_SSI.txt last written on an earlier day becomes
        /// ECR_SSI_&lt;yyyyMMdd&gt;.txt in the same folder. Every exception is caught and logged as
        /// fatal without rethrowing, so a failed rename leaves the file under its current name.
        /// </summary>
        private void PrepareFileLog(string FileLog)
        {
            DateTime currDate = DateTime.Today;
            DateTime lastDate = new FileInfo(FileLog).LastWriteTime.Date;
            // A missing file, or one already written today, is left alone. That makes repeated
            // calls on the same day do nothing.
            if (!File.Exists(FileLog) || currDate == lastDate)
                return;

            try
            {
                // File.Move throws IOException when a file with the dated name already exists.
                // That exception lands in the IOException handler.
                File.Move(FileLog, Path.Combine(
                    Path.GetDirectoryName(FileLog),
                    $"{Path.GetFileNameWithoutExtension(FileLog)}_{lastDate:yyyyMMdd}{Path.GetExtension(FileLog)}"
                ));
            }
            catch (ArgumentNullException ex)
            {
                Log.Fatal($"ArgumentNullException > {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (PathTooLongException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (DirectoryNotFoundException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (IOException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (NotSupportedException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Fatal($"{ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");
            }
        }

        #region Public

        /// <summary>
        /// Reports the driver as installed, with the version read from driver.posApi.DLLVersion.
        /// Any exception from creating the driver or reading the version becomes Result.Fail, with
        /// code, message and description taken from AdditionalData.
        /// </summary>
        public override Result DriverProtocolInformation()
        {
            Log.Information("Start run command \"DriverProtocolInformation\"");
            try
            {
                POSDriver driver = new POSDriver();
                if (driver == null)
                {
                    return Result.Ok(new DriverProtocolSchema { DriverInstalled = false, DriverRegisterCommand = $"regsvr32 \"{Program.applicationPath}\\AxECR98.dll\"" });
                }

                return Result.Ok(new DriverProtocolSchema { DriverInstalled = true, Information = driver.posApi.DLLVersion });
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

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
        /// Checks installation through CreateObject rather than POSDriver. As a side effect it sets
        /// OS, leaves the instance in POSTerminal and rotates logs. On failure the message from
        /// lastValidationError is returned.
        /// </summary>
        public override Result IsDriverInstalled()
        {
            if (!CreateObject())
            {
                return Result.Fail(lastValidationError.ErrorMessage);
            }

            return Result.Ok();
        }

        /// <summary>
        /// Exceptions are caught and returned as Result.Fail in the same shape as
        /// DriverProtocolInformation.
        /// </summary>
        public override Result DriverProtocolInstall()
        {
            Log.Information("Start run command \"DriverProtocolInstall\"");
            try
            {
                POSDriver driver = new POSDriver();
                if (driver == null)
                {
                    if (OS == OSFamily.win_x86)
                    {
                        ProcessRunner processRunner = new ProcessRunner();
                        processRunner.StartProcess("regsvr32", $"\"{Program.applicationPath}\\AxECR98.dll\"", true).Wait();
                        
                        CreateObject();
                    }
                    else
                    {
                        throw TerminalStatuses.DriverNotRegistered.GetServiceCommandException(OS.ToString());
                    }
                }

                // On success the result is the same as DriverProtocolInformation, so the caller
                // receives the driver version.
                return DriverProtocolInformation();
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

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
        /// Reads the terminal's info string directly from the return value of PosGetInfo, without
        /// setting waitConfirm or calling GetResponse. A null or empty string becomes a
        /// CommandExecutionError failure, and anything else is wrapped in
        /// ResponseDTO.terminal_info.
        /// </summary>
        public override Result GetTerminalInfo()
        {

            Log.Information("Start run command \"GetTerminalInfo\"");
            Result result = null;
            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO
                };

                // The using block disposes the CommandBlock even when PosGetInfo throws, before
                // the catch below converts the exception.
                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    string terminalInfo = commandBlock.POSTerminal.PosGetInfo();

                    if (string.IsNullOrEmpty(terminalInfo))
                    {
                        result = Result.Fail(new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.CommandExecutionError.Code(),
                            description = TerminalStatuses.CommandExecutionError.Description(lang) ?? "",
                            error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang)
                        });
                    }
                    else
                    {
                        result = Result.Ok(new BaseResponseDTO
                        {
                            success = true,
                            result = new ResponseDTO { terminal_info = terminalInfo }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                result = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = fail.ErrorCode,
                    description = fail.ErrorMessage,
                    error = fail.ErrorDescription
                });
            }

            return result;
        }

        /// <summary>
        /// Sends PosGetLastReceiptNum with argument 2, waits for a confirmed response and logs it
        /// as JSON. Unlike the Result-returning methods, it reports exceptions by throwing a new
        /// ServiceCommandsExceptions built from AdditionalData.
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");

            List<Merchant> merchants = new List<Merchant>();

            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO
                };

                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    commandBlock.waitConfirm = true;
                    commandBlock.POSTerminal.PosGetLastReceiptNum((byte)2);
                    BaseResponseDTO response = commandBlock.GetResponse(true);
                    // A failed response has its code, error and msg overwritten. The error text
                    // ends with the block's raw responseCode, for example "... > Response code =
                    // 5".
                    if (!response.success)
                    {
                        response.code = TerminalStatuses.CommandExecutionError.Code();
                        response.error = $"{TerminalStatuses.CommandExecutionError.Description(lang)} > Response code = {commandBlock.responseCode}";
                        response.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                    }
                    Log.Debug(JsonConvert.SerializeObject(response) ?? "");
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                throw new ServiceCommandsExceptions(fail.ErrorCode, fail.ErrorMessage, fail.ErrorDescription);
            }
            
            return new Merchants { merchants = merchants.ToArray() };
        }

        /// <summary>
        /// Performs a sale for a merchant. Amounts arrive in minor units and are divided by 100d,
        /// so amount 12345 with discount 500 is sent as 123.45 and 5.00. Confirmation is enabled
        /// for every device type except teldelio, and the purchase timeout is set to 120 before the
        /// command.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");

            BaseResponseDTO response = null;

            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO,
                    isConfirmEnabled = deviceDTO.Type != DeviceType.teldelio
                };

                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    commandBlock.POSTerminal.SetPurchTimeout(120);

                    // A non-blank request merchant_id is trimmed and used; otherwise the device's
                    // default applies. It must parse as a byte: " 3 " gives 3, while "300" or "A1"
                    // fail and raise ArgumentError.
                    if (byte.TryParse((string.IsNullOrWhiteSpace(value.merchant_id) ? deviceDTO.Properties.MerchantId : value.merchant_id.Trim()), out byte MerchantId))
                    {
                        commandBlock.waitConfirm = true;
                        commandBlock.POSTerminal.PosPurchaseMer(value.amount / 100d, value.discount / 100d, MerchantId);
                        response = commandBlock.GetResponse(true);
                        // A successful response whose txn_type is still 0 is marked as SALE. A
                        // null result is left as is.
                        if (response.success)
                        {
                            if (response.result != null && response.result.txn_type == 0)
                                response.result.txn_type = (int)CommonClasses.Devices.POSTerminal.Operations.SALE;
                        }
                        else
                        {
                            response.code = TerminalStatuses.CommandExecutionError.Code();
                            response.error = $"{TerminalStatuses.CommandExecutionError.Description(lang)} > Response code = {commandBlock.responseCode}";
                            response.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), $"{TerminalStatuses.ArgumentError.Description(lang)} > MerchantID = \"" + deviceDTO.Properties.MerchantId + "\"", TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                // Every exception is rethrown as a fresh ServiceCommandsExceptions with fields
                // taken from AdditionalData, including the ArgumentError raised above.
                throw new ServiceCommandsExceptions(fail.ErrorCode, fail.ErrorMessage, fail.ErrorDescription);
            }

            return response;
        }

        /// <summary>
        /// A non-blank invoicenum sends the whole request to Void, and this method returns Void's
        /// result unchanged. Otherwise it refunds by RRN and amount for the resolved merchant, with
        /// the same timeout, confirmation and error mapping as Purchase.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Refund\"");

            if (!string.IsNullOrWhiteSpace(value.invoicenum))
            {   //выполнение возврата через void операции
                return Void(value);
            }

            BaseResponseDTO response = null;

            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO,
                    isConfirmEnabled = deviceDTO.Type != DeviceType.teldelio
                };

                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    commandBlock.POSTerminal.SetPurchTimeout(120);

                    if (byte.TryParse((string.IsNullOrWhiteSpace(value.merchant_id) ? deviceDTO.Properties.MerchantId : value.merchant_id.Trim()), out byte MerchantId))
                    {
                        commandBlock.waitConfirm = true;
                        // The RRN is passed by ref, so it is copied into a local, and whatever the
                        // driver writes back does not change value.rrn.
                        string rrn = value.rrn;
                        // The amount is in minor units: 2500 is sent as 25.00.
                        commandBlock.POSTerminal.PosRefundRRNMer(ref rrn, value.amount / 100d, MerchantId);
                        response = commandBlock.GetResponse(true);
                        if (response.success)
                        {
                            if (response.result != null && response.result.txn_type == 0)
                                response.result.txn_type = (int)CommonClasses.Devices.POSTerminal.Operations.REFUND;
                        }
                        else 
                        {
                            response.code = TerminalStatuses.CommandExecutionError.Code();
                            response.error = $"{TerminalStatuses.CommandExecutionError.Description(lang)} > Response code = {commandBlock.responseCode}";
                            response.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), $"{TerminalStatuses.ArgumentError.Description(lang)} > MerchantID = \"" + deviceDTO.Properties.MerchantId + "\"", TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                throw new ServiceCommandsExceptions(fail.ErrorCode, fail.ErrorMessage, fail.ErrorDescription);
            }

            return response;
        }

/// <summary>
/// Voids a transaction by invoice number, using the same timeout, confirmation setting and error
/// mapping as Purchase.
/// </summary>
public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");

            BaseResponseDTO response = null;

            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO,
                    isConfirmEnabled = deviceDTO.Type != DeviceType.teldelio
                };

                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    commandBlock.POSTerminal.SetPurchTimeout(120);

                    // Both values must parse, or ArgumentError is thrown. The merchant must fit a
                    // byte and invoicenum an int, so "000123" gives 123 while "", "12a" or an
                    // out-of-range number fail.
                    if (byte.TryParse((string.IsNullOrWhiteSpace(value.merchant_id) ? deviceDTO.Properties.MerchantId : value.merchant_id.Trim()), out byte MerchantId) &&
                        int.TryParse(value.invoicenum, out int InvoiceNum))
                    {
                        commandBlock.waitConfirm = true;
                        commandBlock.POSTerminal.PosVoidBlocking(InvoiceNum);
                        response = commandBlock.GetResponse(true);
                        if (response.success)
                        {
                            if (response.result != null && response.result.txn_type == 0)
                                response.result.txn_type = (int)CommonClasses.Devices.POSTerminal.Operations.VOID;
                        }
                        else
                        {
                            response.code = TerminalStatuses.CommandExecutionError.Code();
                            response.error = $"{TerminalStatuses.CommandExecutionError.Description(lang)} > Response code = {commandBlock.responseCode}";
                            response.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), $"{TerminalStatuses.ArgumentError.Description(lang)} > merchant_id = \"{ deviceDTO.Properties.MerchantId }\"; invoicenum = \"{ value.invoicenum }\"", TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                throw new ServiceCommandsExceptions(fail.ErrorCode, fail.ErrorMessage, fail.ErrorDescription);
            }

            return response;
        }

        /// <summary>
        /// Issues PosXReceiptPRN for the resolved merchant and waits for a confirmed response. No
        /// purchase timeout is set here, and isConfirmEnabled is left at its POSDriver default.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal\"");

            BaseResponseDTO response = null;

            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO
                };

                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    // Uses the same byte merchant rule as Purchase: the trimmed argument when
                    // given, otherwise the device default, and ArgumentError when it doesn't
                    // parse.
                    if (byte.TryParse((string.IsNullOrWhiteSpace(merchant_id) ? deviceDTO.Properties.MerchantId : merchant_id.Trim()), out byte MerchantId))
                    {
                        commandBlock.waitConfirm = true;
                        commandBlock.POSTerminal.PosXReceiptPRN(MerchantId);
                        response = commandBlock.GetResponse(true);
                        if (response.success)
                        {
                            // An unset txn_type of 0 is replaced with REPORT.
                            if (response.result != null && response.result.txn_type == 0)
                                response.result.txn_type = (int)CommonClasses.Devices.POSTerminal.Operations.REPORT;
                        }
                        else
                        {
                            response.code = TerminalStatuses.CommandExecutionError.Code();
                            response.error = $"{TerminalStatuses.CommandExecutionError.Description(lang)} > Response code = {commandBlock.responseCode}";
                            response.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), $"{TerminalStatuses.ArgumentError.Description(lang)} > MerchantID = \"{ deviceDTO.Properties.MerchantId }\"", TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                throw new ServiceCommandsExceptions(fail.ErrorCode, fail.ErrorMessage, fail.ErrorDescription);
            }

            return response;
        }

        /// <summary>
        /// Issues PosSettleMer for the resolved merchant, with the same merchant parsing,
        /// confirmation wait and error mapping as PrintBatchJournal.
        /// </summary>
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information("Start run command \"Settlement\"");

            BaseResponseDTO response = null;

            try
            {
                POSDriver driver = new POSDriver
                {
                    logName = PathToLogs,
                    DeviceConfig = deviceDTO
                };

                using (CommandBlock commandBlock = new CommandBlock(driver))
                {
                    if (byte.TryParse((string.IsNullOrWhiteSpace(merchant_id) ? deviceDTO.Properties.MerchantId : merchant_id.Trim()), out byte MerchantId))
                    {
                        commandBlock.waitConfirm = true;
                        commandBlock.POSTerminal.PosSettleMer(MerchantId);
                        response = commandBlock.GetResponse(true);
                        if (response.success)
                        {
                            // An unset txn_type of 0 is replaced with SETTLE.
                            if (response.result != null && response.result.txn_type == 0)
                                response.result.txn_type = (int)CommonClasses.Devices.POSTerminal.Operations.SETTLE;
                        }
                        else
                        {
                            response.code = TerminalStatuses.CommandExecutionError.Code();
                            response.error = $"{TerminalStatuses.CommandExecutionError.Description(lang)} > Response code = {commandBlock.responseCode}";
                            response.msg = TerminalStatuses.CommandExecutionError.DescriptionAdditional(lang);
                        }
                    }
                    else
                        throw new ServiceCommandsExceptions(TerminalStatuses.ArgumentError.Code(), $"{TerminalStatuses.ArgumentError.Description(lang)} > MerchantID = \"{ deviceDTO.Properties.MerchantId }\"", TerminalStatuses.ArgumentError.DescriptionAdditional(lang));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");

                var fail = ex.AdditionalData();

                // Exceptions are rethrown as ServiceCommandsExceptions here too, so callers of
                // Settlement must catch rather than inspect a Result.
                throw new ServiceCommandsExceptions(fail.ErrorCode, fail.ErrorMessage, fail.ErrorDescription);
            }

            return response;
        }

        #endregion

    }
}
