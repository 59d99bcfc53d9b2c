/*
 * Drives an SSI payment terminal over a JSON command protocol and turns each terminal reply into a
 * BaseResponseDTO. Each public operation opens its own CommandBlock on the stored device
 * configuration, sends Action commands through RunCommand, converts the Result with ConvertData
 * and disposes the block before returning. After a lost connection, Purchase and Refund poll for
 * the outcome by transaction id for up to about twenty seconds. Purchase also runs a two-step
 * flow: step 1 checks the card number, and step 2 checks the host response code and interrupts the
 * terminal when it is not an approval. Refund and Void hand a request to each other depending on
 * which identifier is present.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Consts;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace POSServer.POSTerminals.SSI
{
    /// <summary>
    /// Протокол JSON для роботи з платіжним терміналом SSI.
    /// </summary>
    class JSON : POSInterfaceBase
    {
        private CommonClasses.Devices.POSDeviceDTO deviceDTO;

        private string PathToLogs;
        /// <summary>
        /// The field is static, so each new JSON instance replaces the logger used by all instances
        /// of the class.
        /// </summary>
        private static Serilog.ILogger logger;

        /// <summary>
        /// Passed to every CommandBlock below. Nothing in this class changes it, so every block is
        /// opened with this flag set to true.
        /// </summary>
        private bool _NeedReconnect = true;
        private string SentryPointLog = "https://<sentry-key>@sentry.example/17";

        /// <summary>
        /// Мова локалізації помилки.
        /// </summary>
        Language lang = Language.Uk;
        public override string LogFileName { get { return "ssijson"; } }

        internal JSON(CommonClasses.Devices.POSDeviceDTO deviceConfig, string pathToLogs = null)
        {
            deviceDTO = deviceConfig;
            PathToLogs = pathToLogs;
            string logFileName = System.IO.Path.Combine(pathToLogs, $"ssijson_{DateTime.Now.ToString("yyyyMMdd")}.log");
            // Stores the base class Logger in the static field that all operations below write to.
            logger = this.Logger;

        }

        public override Result Ping()
        {
            Log.Information($"Start run command \"Ping\"");
            // Ping has no command of its own, so a terminal info request serves as the liveness
            // check.
            return GetTerminalInfo();
        }

        public override Result GetTerminalInfo()
        {
            logger.Information($"Start run command \"GetTerminalInfo\"");
            Result response;
            {
                // The using block disposes the command block before the result is returned.
                using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
                {
                    response = cb.RunCommand(Action.GetTerminalInfo);
                }
                return response;
            }
        }

        /// <summary>
        /// Оплата (Sale).
        /// </summary>
        /// <param name="value"> Параметри оплати </param>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            logger.Information($"Start run command \"Purchase\"");
            // Preset failure reply, which the converted terminal result below replaces.
            BaseResponseDTO response = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
            {
                Parameters cmdParams = new Parameters();
                cmdParams.Add("transactionUid", value.id);
                cmdParams.Add("merchantId", value.merchant_id);
                // The currency is fixed at numeric code 980 for every purchase. The amount uses
                // the invariant culture, so 12.5 is sent as "12.5" whatever the server locale is.
                cmdParams.Add("transCurrency", "980");
                cmdParams.Add("transAmount", value.amount.ToString(CultureInfo.InvariantCulture));
                // The discounted amount is sent only when it is positive; zero or a negative value
                // leaves the parameter out.
                if (value.discountedAmount > 0)
                {
                    cmdParams.Add("discountedAmount", value.discountedAmount.ToString(CultureInfo.InvariantCulture));
                }
                // value.step is passed through so the same method serves both stages of the
                // two-step purchase checked below.
                response = ConvertData.ToBaseResponseDTO(cb.RunCommand(Action.Purchase, value.step, cmdParams));

                if (response.success == false)
                {
                    // Only lost host connection and timeout start recovery. In both cases the
                    // terminal may have finished the payment without the reply reaching the
                    // server.
                    if (response.code == TerminalStatuses.NoConnectionWithHost.Code() || response.code == TerminalStatuses.TimedOut.Code())
                    {
                        // timeOut starts at 7 and drops by one after each query, with a 3 s pause
                        // while it is still zero or more. Queries 1 to 7 leave it at 6 down to 0
                        // and pause, and query 8 takes it to -1 and stops, so there are at most 8
                        // queries and 21 s of waiting.
                        Int32 timeOut = 7;
                        bool _continue = true;
                        cmdParams = new Parameters
                        {
                            { "transactionUid", value.id }
                        };

                        while (_continue)
                        {
                            logger.Information($"Start run command \"GetResultByUid\"");
                            Result tempResult = cb.RunCommand(Action.GetResultByUid, cmdParams);
                            // The first successful query ends polling. Its reply replaces the
                            // original failure only if it carries a result; otherwise the
                            // connection error stays as the answer.
                            if (tempResult.Success)
                            {
                                BaseResponseDTO tr = ConvertData.ToBaseResponseDTO(tempResult);
                                if (tr?.result != null)
                                {
                                    response = tr;
                                }
                                _continue = false;
                            }

                            timeOut = timeOut - 1;
                            if (_continue && timeOut >= 0)
                            {
                                System.Threading.Thread.Sleep(3000);
                            }
                            else
                            {
                                _continue = false;
                            }
                        }
                    }
                }

                // A txn_type of 0 is replaced by 1 here; Refund uses 2 and Void uses 3 for the
                // same default.
                if (response?.result != null)
                {
                    //Успішна відправка запиту 
                    if (response.result.txn_type == 0) response.result.txn_type = 1;
                    if (response.success == true && value.step == 1)
                    {
                        // Step 1 succeeds only if the terminal revealed a card number. A blank
                        // value or the bare mask "****" turns the reply into an InvalidCardNumber
                        // failure.
                        if (String.IsNullOrWhiteSpace(response.result.pan) || response.result.pan == "****")
                        {
                            response.success = false;
                            response.code = TerminalStatuses.InvalidCardNumber.Code();
                            response.error = TerminalStatuses.InvalidCardNumber.Description(lang);
                            response.msg = TerminalStatuses.InvalidCardNumber.DescriptionAdditional(lang);
                        }
                        else
                        {
                            // With a readable card number, success stays true and PaymentSignMode
                            // is set as both the status and the code.
                            response.terminalStatus = TerminalStatuses.PaymentSignMode;
                            response.code = TerminalStatuses.PaymentSignMode.Code();
                        }
                    }
                    else if (response.success == true && value.step == 2)
                    {
                        string responseCode = null;
                        // The host responseCode is not a typed field, so it is read from the
                        // result's extra JSON properties. If the key is missing, responseCode
                        // stays null.
                        if (response.result.AdditionalProperties is IDictionary<String, Object> dict)
                        {
                            dict.TryGetValue("responseCode", out object _responseCode);
                            responseCode = _responseCode?.ToString();
                        }
                        // Only "00" or "000" counts as approval. Any other value, including a
                        // missing one, goes to the else branch.
                        if (responseCode == "00" || responseCode == "000")
                        {//success message                        
                        }
                        else
                        {
                            logger.Information($"Start run command \"Interrupt\"");
                            // The terminal is told to interrupt the operation. The reply becomes
                            // OperationInterrupted whether or not the interrupt command itself
                            // succeeded.
                            bool workResult = cb.RunCommand(Action.Interrupt).Success;
                            response.success = false;
                            response.code = TerminalStatuses.OperationInterrupted.Code();
                            response.error = TerminalStatuses.OperationInterrupted.Description(lang);
                            response.msg = TerminalStatuses.OperationInterrupted.DescriptionAdditional(lang);
                        }
                    }

                }
            }
            return response;
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            logger.Information($"Start run command \"Refund\"");
            // A request with only an invoice number goes to Void, and Void sends the reverse case
            // here. The two conditions exclude each other, so a request cannot bounce back and
            // forth. When both identifiers are blank, each method runs its own command.
            if (String.IsNullOrWhiteSpace(value.rrn) && !String.IsNullOrWhiteSpace(value.invoicenum))
            {
                return Void(value);
            }
            BaseResponseDTO response = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
            {
                Parameters cmdParams = new Parameters
                {
                    { "transAmount", value.amount.ToString() },
                    { "transCurrency", "980" },
                    { "rrn", value.rrn },
                    { "merchantId", value.merchant_id },
                    { "transactionUid", value.id },
                };
                // authCode is optional and is left out when blank.
                if (!String.IsNullOrWhiteSpace(value.auth_code))
                {
                    cmdParams.Add("authCode", value.auth_code);
                }
                response = ConvertData.ToBaseResponseDTO(cb.RunCommand(Action.Refund, cmdParams));

                if (response.success == false)
                {
                    // Refund polls only after a lost host connection, not after a timeout. The
                    // loop below has the same budget as in Purchase: 8 queries and 21 s.
                    if (response.code == TerminalStatuses.NoConnectionWithHost.Code())
                    {
                        Int32 timeOut = 7;
                        bool _continue = true;
                        cmdParams = new Parameters
                        {
                            { "transactionUid", value.id }
                        };

                        while (_continue)
                        {
                            logger.Information($"Start run command \"GetResultByUid\"");
                            Result tempResult = cb.RunCommand(Action.GetResultByUid, cmdParams);
                            if (tempResult.Success)
                            {
                                BaseResponseDTO tr = ConvertData.ToBaseResponseDTO(tempResult);
                                if (tr?.result != null)
                                {
                                    response = tr;
                                }
                                _continue = false;
                            }

                            timeOut = timeOut - 1;
                            if (_continue && timeOut >= 0)
                            {
                                System.Threading.Thread.Sleep(3000);
                            }
                            else
                            {
                                _continue = false;
                            }
                        }
                    }
                }

                if (response?.result != null)
                {
                    if (response.result.txn_type == 0) response.result.txn_type = 2;
                }
            }
            return response;
        }

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            logger.Information($"Start run command \"Void\"");
            if (String.IsNullOrWhiteSpace(value.invoicenum) && !String.IsNullOrWhiteSpace(value.rrn))
            {
                return Refund(value);
            }
            BaseResponseDTO response = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
            {
                // Void identifies the original operation only by its invoice number.
                response = ConvertData.ToBaseResponseDTO(cb.RunCommand(Action.Void, new Parameters { { "invoiceNum", value.invoicenum } }));

                if (response?.result != null)
                {
                    if (response.result.txn_type == 0) response.result.txn_type = 3;
                }
            }
            return response;
        }

        public override BaseResponseDTO GetBatchTotals(String merchant_id = "")
        {
            logger.Information($"Start run command \"GetBatchTotals({merchant_id})\"");
            BaseResponseDTO response = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
            {
                // Batch totals come from the terminal's detailed X report for the given merchant
                // id, which defaults to an empty string.
                response = ConvertData.ToBaseResponseDTO(cb.RunCommand(Action.XReport, new Parameters
                {
                    { "merchantId", merchant_id },
                    { "isDetailReport", true }
                }));
            }
            return response;
        }

        public override BaseResponseDTO PrintBatchTotals(String merchant_id = "")
        {
            logger.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");
            // No separate print command is sent; printing totals runs the same X report request.
            return GetBatchTotals(merchant_id);
        }

        public override BaseResponseDTO Settlement(String merchant_id = "")
        {
            logger.Information($"Start run command \"Settlement({merchant_id})\"");
            BaseResponseDTO response = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
            {
                // Settlement runs the Z report with the same parameters as the X report in
                // GetBatchTotals.
                response = ConvertData.ToBaseResponseDTO(cb.RunCommand(Action.ZReport, new Parameters
                {
                    { "merchantId", merchant_id },
                    { "isDetailReport", true }
                }));
            }
            return response;
        }

        public override BaseResponseDTO PrintLastSettleCopy(String merchant_id = "")
        {
            logger.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");
            BaseResponseDTO response = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };
            using (CommandBlock cb = new CommandBlock(this.deviceDTO, _NeedReconnect, logger))
            {
                // The last report receipt is requested without parameters, so merchant_id appears
                // only in the log.
                response = ConvertData.ToBaseResponseDTO(cb.RunCommand(Action.GetLastReportReceipt));
            }
            return response;
        }
    }
}
