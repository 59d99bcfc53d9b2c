/*
 * Drives a SmartOne card terminal over HTTP by posting JSON to routes on the host and port taken
 * from the device's TCP connection properties. Each public command builds a request, blocks on
 * ExecuteTransactionAsync and passes the reply to SmartOneResponseParser. For purchase and refund,
 * the first Success reply is followed by /check polling every two seconds until a final status
 * arrives or the 90-second budget runs out. Terminal info and the merchant list both come from the
 * terminals route through GetTerminalsData. Each instance keeps one HttpClient and the device
 * config, while the logger field is static and is reassigned by every constructor.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using Newtonsoft.Json;
using POSServer.POSTerminals.CYSANO.SmartOne.Enums;
using POSServer.POSTerminals.CYSANO.SmartOne.Models.Terminals;
using POSServer.POSTerminals.CYSANO.SmartOne.Requests;
using POSServer.POSTerminals.CYSANO.SmartOne.Responses;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace POSServer.POSTerminals.CYSANO.SmartOne
{
    /// <summary>
    /// Клас для роботи з платіжним терміналом SmartOne через HTTP API.
    /// Дозволяє виконувати транзакції: покупка, повернення, X-звіт, Z-звіт,
    /// отримання інформації про термінал та актуальних торговців (мерчантів).
    /// Працює через HTTP, асиихронний, використовує TZZIT-RPC сервер на терміналі.
    /// </summary>
    internal class SmartOnePayment : POSInterfaceBase
    {
        /// <summary>
        /// Static, so it is shared by every instance; each constructor overwrites it with that
        /// instance's Logger. Every call uses it through ?. so a null logger only silences logging
        /// and never throws.
        /// </summary>
        private static Serilog.ILogger logger;

        // Конфігурація пристрою
        private POSDeviceDTO _deviceConfig;
        // HTTP-клієнт
        private readonly HttpClient _httpClient;

        // Лог-файл
        public override string LogFileName => "sop";
        // Базова URL-адреса термінала TZZIT-RPC
        private string _baseUrl => (_deviceConfig?.Properties as TCPConnectPropertiesPOS) is TCPConnectPropertiesPOS tcpProps ? $"http://{tcpProps.Host}:{tcpProps.Port}" : null;
        // Локаль для повідомлень про помилки
        private Language lang = Language.Uk;

        // Таймаути
        int _TimeOutOperation = 90; // Загальний таймаут операції (секунд)
        /// <summary>
        /// Used twice during polling: between failed /check attempts inside a round and between
        /// rounds. With the 90-second operation timeout this allows at most about 45 rounds, fewer
        /// when the requests themselves take time.
        /// </summary>
        int _TimeWaitForRetry = 2000; // Затримка перед повторною спробою (мс)

        /// <summary>
        /// Конструктор класу
        /// </summary>
        public SmartOnePayment(POSDeviceDTO deviceConfig, string pathToLogs = null)
        {
            // Properties must be present before anything else is read from the config; the message
            // carries the whole config serialized to JSON for diagnosis.
            if (deviceConfig?.Properties == null)
            {
                throw new ArgumentException("Bad device data > " + JsonConvert.SerializeObject(deviceConfig));
            }

            _deviceConfig = deviceConfig;
            // One client per instance, reused for the first POST and every /check poll.
            // HttpClient's default 100-second per-request timeout applies, because no setting is
            // changed here.
            _httpClient = new HttpClient(); // Можна ініціалізувати один клієнт для всіх запитів

            // Logger is inherited; because the target field is static, the most recently
            // constructed instance decides where all instances log.
            logger = Logger;

            if (string.IsNullOrWhiteSpace(_baseUrl))
            {
                throw new ArgumentException("Bad connection properties data > " + JsonConvert.SerializeObject(_deviceConfig.Properties));
            }
        }

        #region Асинхронні методи для транзакцій

        /// <summary>
        /// Виконання транзакції
        /// </summary>
        /// <param name="action">Тип транзакції</param>
        /// <param name="request">Запит</param>
        /// <returns>Відповідь від термінала</returns>
        public async Task<CheckResponse> ExecuteTransactionAsync(PaymentAction action, TransactionRequest request = null)
        {
            // The route comes from PaymentActions for the given action, and a leading slash is
            // added so the endpoint can be appended directly to the base URL.
            string endpoint = "/" + PaymentActions.GetRouteAPI(action);
            // With no request the POST carries no body, which is how the terminals query is sent;
            // otherwise the request is serialized as UTF-8 JSON.
            var content = request == null ? null : new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json");

            logger?.Information($"Sending {endpoint}...");
            var response = await _httpClient.PostAsync(_baseUrl + endpoint, content);
            // Any non-2xx HTTP status throws HttpRequestException before the body is read, so
            // callers get transport and HTTP failures as exceptions rather than as a
            // CheckResponse.
            response.EnsureSuccessStatusCode();

            var responseJson = await response.Content.ReadAsStringAsync();
            logger?.Debug("Response: " + responseJson);

            // An empty body or a JSON null deserializes to null, which the check below treats as a
            // malformed reply.
            var status = JsonConvert.DeserializeObject<CheckResponse>(responseJson);

            if (status == null)
            {
                throw new Exception("Bad transaction response");
            }

            // Перевірка статусу: якщо Success, то для покупки та повернення починаємо цикл опитування /check
            if (status.Status == ResponseStatus.Success)
            {
                // The 90-second budget starts only after the first POST succeeded and covers the
                // whole /check polling loop, not the first request.
                var timeout = TimeSpan.FromSeconds(_TimeOutOperation);
                var cancellationTokenSource = new CancellationTokenSource(timeout);

                // A Success from the first POST is final only for actions other than purchase and
                // refund. Those two return the result fetched by /check, so X-report, Z-report and
                // terminal queries return their first reply unchanged.
                switch (action)
                {
                    // request.Id becomes the PayId sent to /check, so purchase and refund must be
                    // called with a non-null request.
                    case PaymentAction.Purchase:
                    case PaymentAction.Refund:
                        // Виконуємо перевірку транзакції через /check 
                        return await PollCheckAsync(request.Id, cancellationTokenSource.Token);
                    default:
                        return status;
                } 
            }
            else
            {
                // Якщо статус не Success, одразу повертаємо результат
                return status;
            }
        }

        /// <summary>
        /// Опитування статусу транзакції через /check до отримання фінального статусу.
        /// </summary>
        /// <param name="transactionId">Ідентифікатор транзакції</param>
        /// <param name="cancellationToken">Токен скасування</param>
        /// <returns></returns>
        private async Task<CheckResponse> PollCheckAsync(string transactionId, CancellationToken cancellationToken)
        {
            // Starts at Unknown so the first real status gets logged; after that a status is
            // logged only when it changes, which keeps long waits from filling the log.
            ResponseStatus? lastStatus = ResponseStatus.Unknown;

            // Each outer round ends after one successful /check call or after up to three failed
            // attempts, then waits before the next round. Apart from a final status, only
            // cancellation of the token ends the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                var startInfo = new CheckRequest
                {
                    PayId = transactionId
                };

                CheckResponse checkResponse = null;

                // Attempt counter for this round. After the third failure the round gives up, and
                // the outer loop starts a new round with a fresh count, so errors alone never stop
                // polling.
                int k = 3;
                while (true)
                {
                    try
                    {
                        var content = new StringContent(JsonConvert.SerializeObject(startInfo), System.Text.Encoding.UTF8, "application/json");
                        // Passing the token lets the timeout abort a request in flight; the
                        // resulting cancellation exception is caught below like any other failed
                        // attempt.
                        var response = await _httpClient.PostAsync(_baseUrl + "/check", content, cancellationToken);
                        response.EnsureSuccessStatusCode();

                        var responseJson = await response.Content.ReadAsStringAsync();
                        logger?.Debug("Response /check: " + responseJson);

                        checkResponse = JsonConvert.DeserializeObject<CheckResponse>(responseJson);

                        // A null reply, or one whose Status did not map to a value, is thrown so
                        // that the catch below counts it as a failed attempt and retries after the
                        // delay.
                        if (checkResponse == null || checkResponse.Status == null)
                        {
                            if (checkResponse == null)
                            {
                                logger?.Debug("Empty response /check, retry 2 s...");
                            }
                            else
                            {
                                logger?.Fatal($"Unknown status response > {responseJson}");
                            } 
                            throw new Exception("Bad transaction response");
                        }
                        else
                        {  
                            // Comparing with the last status logged means repeated identical
                            // statuses across rounds produce one log line.
                            if (lastStatus != checkResponse.Status)
                            {
                                logger?.Debug($"Status: {checkResponse.Status}, message: {checkResponse.Message}");
                                lastStatus = checkResponse.Status;
                            }

                            // && binds tighter than ||, so this reads as Success with Data, or
                            // Error. A Success without Data, or any other status, is not final and
                            // leads to another round after the delay.
                            if (checkResponse.Status == ResponseStatus.Success && checkResponse.Data != null || checkResponse.Status == ResponseStatus.Error)
                            {
                                logger?.Debug($"Status: {checkResponse.Status}, message: {checkResponse.Message}");
                                return checkResponse;
                            }
                        }

                        // Reached after a reply that was valid but not yet final: the round ends
                        // here without using its remaining attempts.
                        break;
                    }
                    catch (Exception e)
                    {
                        // Every failure in an attempt, including HTTP errors, bad JSON and the
                        // thrown bad-response case, is logged and then counted against k.
                        logger?.Fatal(e, "Check request error");
                    }

                    // Example: three failures in a row take k to 2, 1 and 0 and break on the
                    // third, with two 2-second waits between the attempts.
                    if (--k <= 0)
                    {
                        break;
                    }

                    // This delay lies outside the try, so if the token is cancelled while it
                    // waits, the cancellation exception leaves the method directly.
                    await Task.Delay(_TimeWaitForRetry, cancellationToken);
                }
                

                // Затримка перед наступною спробою.
                await Task.Delay(_TimeWaitForRetry, cancellationToken);
            }

            // Reached only when the loop condition finds the token cancelled; cancellation during
            // either delay instead ends the method with the delay's cancellation exception.
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.TimedOut, $"Host {_baseUrl}");
        }

        /// <summary>
        /// Повертає код статуса терміналу згідно кодв помилок відповіді від термінала.
        /// </summary>
        /// <param name="ErrorCode">Код помилки</param>
        /// <returns>Код статусу</returns>
        private TerminalStatuses GetErrorData(int ErrorCode)
        {
            // Maps terminal error codes to TerminalStatuses: -3 gives InvalidMerchant, -15 gives
            // InvalidTransaction, and every other code, including 0 and positive values, gives
            // ResultCodeIsUnknown.
            switch (ErrorCode)
            {
                case -3: // A transaction with the specified ID not found
                    return TerminalStatuses.InvalidMerchant;

                case -15: // Трансакція відхилена
                    return TerminalStatuses.InvalidTransaction;

                default:
                    return TerminalStatuses.ResultCodeIsUnknown;
            }
        }

        /// <summary>
        /// Для конвертування відповіді типу CheckResponse, отриманої від терминалу, в стандартний об’єкт відповіді системи.
        /// </summary>
        /// <param name="data">Вxідні дані</param>
        /// <returns>Об’єкт типу BaseResponseDTO, який публікується в системі</returns>
        private BaseResponseDTO CheckResponseToBaseResponseDTO(object data)
        {
            // Словник відповідності полів
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "txn_id", null},
                { "txnId", null },
                { "payId", "id" },
                { "amount", "amount" },
                { "numericCode", "currency_code" },
                { "txnAmount", null },
                { "txnResult", null },
                { "txnTime", "date_time" },
                { "dateTime", null},
                { "operationType", "txn_type" },
                { "error", "success" },
                { "card_num", null},
                { "binName", "payment_system" },
                { "maskedPan", "pan" },
                { "expiryDate", "exp_date" },
                { "auth", null },
                { "authCode", "auth_code" },
                { "invoice", "receipt_no" },
                { "print_data", null},
                { "printData", "receipt" },
                { "printType", null},
                { "isCopy", null},
                { "accountType", null},
                { "isPreview", null},
                { "bankName", "bank_name" },
                { "acquirer_and_seller", null },
                { "currency", "currency" },
                { "currencyCode", "currency_code" },
                { "merchantId", "merchant_id" },
                { "merchantName", null},
                { "merchantPhone", null},
                { "merchantFiscalId", null},
                { "terminalId", "terminal_id" },
                { "terminalName", null},
                { "serialNumber", "terminal_info" },
                { "shopName", null},
                { "shopPhone", null},
                { "shopAddress", null},
                { "shopCode", null},
                { "id", null },
                { "bdd", null },
                { "bdi", null },
                { "companyAddress", null},
                { "companyName", null},
                { "companyPhone", null},
                { "uiLanguage", null},
                { "versionName", null},
                { "objFiscalId", null},
                { "operationTitle", null},
                { "licenseId", null }
            };

            // Особливі обробники для окремих полів
            var customHandlers = new Dictionary<string, Func<IDictionary<string, object>, object>>
            {
                ["success"] = dict =>
                {
                    // Handler keys match target names in the map, and each handler receives the
                    // whole source dictionary, so one target can be built from several source
                    // fields. The map compares source names ignoring case, while this handler
                    // table uses the default comparer. This handler derives success from status
                    // text, looking first at data.status, then data.txnResult, then the top-level
                    // status.
                    string status = null;

                    if (dict.ContainsKey("data"))
                    {
                        if (dict["data"] is IDictionary<string, object> dataDict)
                        {
                            // If data.status exists at all, even with an empty value, txnResult is
                            // not consulted; an empty value then falls through to the top-level
                            // status check below.
                            if (dataDict.TryGetValue("status", out var dStatus))
                                {
                                 status = dStatus?.ToString();
                                }
                            else if (dataDict.TryGetValue("txnResult", out var txnResult))
                            {
                                status = txnResult?.ToString();
                            }
                        }
                    }

                    // The top-level status is used only when nothing non-empty was found inside
                    // data.
                    if (string.IsNullOrEmpty(status) && dict.TryGetValue("status", out var oStatus))
                    {
                        status = oStatus?.ToString();
                    }

                    // Only OK, SUCCESS or APPROVED in any letter case count as success. For
                    // example, data.txnResult approved gives true, while a reply with no status
                    // anywhere gives false.
                    return status != null &&
                           (string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(status, "APPROVED", StringComparison.OrdinalIgnoreCase));
                },
                ["date_time"] = dict =>
                {
                    // поєднання txnTime + dateTime
                    string part1 = dict.ContainsKey("txnTime") ? dict["txnTime"]?.ToString() : null;
                    // dateTime wins whenever it is present and not null, and txnTime is the
                    // fallback; the result is null when neither exists.
                    string part2 = dict.ContainsKey("dateTime") ? dict["dateTime"]?.ToString() : null;
                    var combined = part2 ?? part1;
                    return combined ?? null;
                },
                ["exp_date"] = dict =>
                {
                    // Побудова exp_date з Year+Month (YYMM)
                    if (dict.ContainsKey("expiryDateYear") && int.TryParse(dict["expiryDateYear"]?.ToString(), out int year))
                    {
                        // Both parts must parse as integers. D2 pads to at least two digits, so
                        // year 27 and month 3 give 2703, while a four-digit year 2027 would give
                        // 202703.
                        if (dict.ContainsKey("expiryDateMonth") && int.TryParse(dict["expiryDateMonth"]?.ToString(), out int month))
                        {
                            return $"{year:D2}{month:D2}";
                        }
                    }
                    // When either part is missing or not numeric, the current local year and month
                    // are used, so the expiry date is never empty.
                    return DateTime.Now.ToString("yyMM");
                },
                ["txn_type"] = dict =>
                {
                    // перетворення рядка операції в byte в форматі POS-PC
                    string op = dict.ContainsKey("operationType") ? dict["operationType"]?.ToString() : "";
                    // A missing operationType yields an empty string and a present null yields
                    // null; both, like any name not listed, end as 0.
                    if (op != null)
                    {
                        // Names compare ignoring case, so refund and REFUND both give 2. Codes 1,
                        // 2, 5 and 6 match the txn_type defaults set by Purchase, Refund,
                        // GetBatchTotals and Settlement.
                        if (string.Equals(op, "Purchase", StringComparison.OrdinalIgnoreCase)) return (byte)1;
                        if (string.Equals(op, "CashBack", StringComparison.OrdinalIgnoreCase)) return (byte)23;
                        if (string.Equals(op, "Refund", StringComparison.OrdinalIgnoreCase)) return (byte)2;
                        if (string.Equals(op, "Void", StringComparison.OrdinalIgnoreCase)) return (byte)3;
                        if (string.Equals(op, "XReport", StringComparison.OrdinalIgnoreCase)) return (byte)5;
                        if (string.Equals(op, "ZReport", StringComparison.OrdinalIgnoreCase)) return (byte)6;
                        if (string.Equals(op, "Deposit", StringComparison.OrdinalIgnoreCase)) return (byte)16;
                        if (string.Equals(op, "Preauthorization", StringComparison.OrdinalIgnoreCase)) return (byte)24;
                        if (string.Equals(op, "SalePreauth", StringComparison.OrdinalIgnoreCase)) return (byte)25;
                        if (string.Equals(op, "VoidPreauth", StringComparison.OrdinalIgnoreCase)) return (byte)26;
                        if (string.Equals(op, "Cash", StringComparison.OrdinalIgnoreCase)) return (byte)27;
                        if (string.Equals(op, "Balance", StringComparison.OrdinalIgnoreCase)) return (byte)28;
                        if (string.Equals(op, "Echo", StringComparison.OrdinalIgnoreCase)) return (byte)29;
                        if (string.Equals(op, "PartialVoid", StringComparison.OrdinalIgnoreCase)) return (byte)30;
                    }
                    return (byte)0;
                },
                ["terminal_info"] = dict =>
                {
                    // Builds a label from up to three optional parts and skips blank ones.
                    // terminalName T1 with serialNumber 123 and no licenseId gives T1, S/N 123; no
                    // parts at all give an empty string.
                    var parts = new List<string>();

                    if (dict.TryGetValue("terminalName", out var terminalName))
                    {
                        if (!string.IsNullOrWhiteSpace(terminalName?.ToString()))
                        {
                            parts.Add(terminalName.ToString());
                        }
                    }

                    if (dict.TryGetValue("serialNumber", out var sn))
                    {
                        if (!string.IsNullOrWhiteSpace(sn?.ToString()))
                        {
                            parts.Add($"S/N {sn}");
                        }
                    }

                    if (dict.TryGetValue("licenseId", out var licenseId))
                    {
                        if (!string.IsNullOrWhiteSpace(licenseId?.ToString()))
                        {
                            parts.Add($"lic. {licenseId}");
                        }
                    }
                    return string.Join(", ", parts);
                }
            };

            // Викликаємо ResponseMapper з map і customHandlers
            return ResponseMapper.MapToBaseResponseDTO(data, map, customHandlers, logger);
        }

        /// <summary>
        /// Обробка запита типу /terminals 
        /// </summary>
        /// <returns>Дані з інформацією про термінал та мерчантів</returns>
        private TerminalsData GetTerminalsData()
        {
            logger?.Information($"Start run command \"Terminals\"");

            // Blocks on the async call with an empty POST body. The terminals action is neither
            // purchase nor refund, so the first reply is returned without /check polling.
            var status = ExecuteTransactionAsync(PaymentAction.GetTerminalInfo, null).GetAwaiter().GetResult();

            if (status.Status == ResponseStatus.Success)
            {
                return status.GetData<TerminalsData>();
            }

            // A non-success reply counts as an error here and is reported as DataPacketError, with
            // the full reply serialized into the message.
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DataPacketError, $"Packet: {JsonConvert.SerializeObject(status)}");
        }

        #endregion

        #region Методи з інтерфейсу [POSInterfaceBase]

        /// <summary>
        /// Обробка команди GetTerminalInfo
        /// </summary>
        /// <returns>Об’єкт, в який поміщена відповідь</returns>
        public override Result GetTerminalInfo()
        {
            logger?.Information($"Start run command \"GetTerminalInfo\"");

            try
            {
                // Only the first of the unique terminals is reported, and only its TerminalId. The
                // ?. lets a null list fall through to the failure result below instead of
                // throwing.
                var terminal = GetTerminalsData()
                    .GetUniqueTerminals()?
                    .FirstOrDefault();

                if (terminal != null)
                {
                    var data = new ResponseDTO
                    {
                        terminal_id = terminal.TerminalId,
                    };

                    // The result carries only terminal_id; nothing else from the terminals reply
                    // is copied.
                    return Result.Ok(new BaseResponseDTO { success = true, result = data });
                }
            }
            catch (Exception ex)
            {
                // Every failure, from HTTP errors to DataPacketError, is rethrown wrapped in
                // ServiceCommandsExceptions.
                throw new ServiceCommandsExceptions(ex);
            }

            // Reached when the terminals reply yields no terminal; this case is returned as a
            // failed Result rather than thrown.
            return Result.Fail(new ErrorResponse
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                description = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            });
        }

        /// <summary>
        /// Обробка команди Purchase
        /// </summary>
        /// <param name="value">Дані для запита</param>
        /// <returns>Об’єкт, в то му поміщено відповідь</returns>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            logger?.Information($"Start run command \"Purchase\"");

            BaseResponseDTO baseResponseFailDTO = new BaseResponseDTO()
            {
                success = false,
                id = value.id,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };

            // Currency is fixed to UAH. merchant_id must be a decimal integer string: int.Parse
            // runs before the try, so a null or non-numeric value throws ArgumentNullException or
            // FormatException without the ServiceCommandsExceptions wrapper.
            var startInfo = new TransactionRequest
            {
                Id = value.id,
                CurrencyName = "UAH",
                Amount = value.amount,
                MerchantId = int.Parse(value.merchant_id)
            };

            try
            {
                // Blocks until /check polling on value.id ends with a final status, or until the
                // 90-second timeout.
                var response = ExecuteTransactionAsync(PaymentAction.Purchase, startInfo).GetAwaiter().GetResult();
                var result = SmartOneResponseParser.Parse(response, logger);
                
                // When the parsed reply carries no operation type, 0 is replaced by 1, the
                // purchase code in the txn_type table.
                if (result?.result != null && result.result.txn_type == 0)
                {
                    result.result.txn_type = 1;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Wraps any failure, including the polling timeout, in ServiceCommandsExceptions
                // for the caller.
                throw new ServiceCommandsExceptions(ex);
            }
        }

        /// <summary>
        /// Обробка команди Refund
        /// </summary>
        /// <param name="value">Дані для запита</param>
        /// <returns>Об’єкт, в то му поміщено відповідь</returns>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            logger?.Information($"Start run command \"Refund\"");

            BaseResponseDTO baseResponseFailDTO = new BaseResponseDTO()
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };

            // Same shape as the purchase request, plus value.rrn as RRN; the same merchant_id
            // parsing rule applies before the try.
            var startInfo = new TransactionRefundRequest
            {
                Id = value.id,
                CurrencyName = "UAH",
                Amount = value.amount,
                RRN = value.rrn,
                MerchantId = int.Parse(value.merchant_id)
            };

            try
            {
                // Polled through /check on value.id exactly like a purchase.
                var response = ExecuteTransactionAsync(PaymentAction.Refund, startInfo).GetAwaiter().GetResult();
                var result = SmartOneResponseParser.Parse(response, logger);

                // When the operation type is missing, 0 becomes 2, the refund code.
                if (result?.result != null && result.result.txn_type == 0)
                {
                    result.result.txn_type = 2;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new ServiceCommandsExceptions(ex);
            }
        }

        /// <summary>
        /// Обробка команди GetMerchants
        /// </summary>
        /// <returns>Об’єкт, в то му поміщено відповідь</returns>
        public override Merchants GetMerchants()
        {
            // Logs through Serilog's static Log rather than the class logger field, so this line
            // goes to the globally configured logger.
            Log.Information($"Start run command \"GetMerchants\"");

            var merchantList = new List<Merchant>();

            try
            {
                var data = GetTerminalsData();
                // Collects the merchants of every unique terminal and keeps one entry per Merchant
                // value, the first one seen. If terminals A and B both list merchant 5, a single
                // merchant 5 remains, named as listed under A.
                List<MerchantInfo> groupedMerchants = data
                    .GetUniqueTerminals()
                    .SelectMany(t => data.GetMerchantsByTerminal(t.Terminal))
                    .GroupBy(m => m.Merchant)
                    .Select(g => g.First())
                    .ToList();

                // The merchant number becomes the string id, and the name is copied as it is.
                merchantList.AddRange(groupedMerchants.Select(m => new Merchant
                {
                    id = m.Merchant.ToString(),
                    name = m.MerchantName
                }));
            }
            catch (Exception ex)
            {
                // Unlike the other commands, this one logs the failure itself before wrapping it.
                logger?.Fatal(ex, "Unhandled exception");

                throw new ServiceCommandsExceptions(ex);
            }

            return new Merchants
            {
                merchants = merchantList.ToArray()
            };
        }

        /// <summary>
        /// Обробка команди GetBatchTotals
        /// </summary>
        /// <param name="merchant_id">ІД мерчанта</param>
        /// <returns>Об’єкт, в то му поміщено відповідь</returns>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            logger?.Information($"Start run command \"GetBatchTotals({merchant_id})\"");

            var baseResponseFailDTO = new BaseResponseDTO
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };

            // Reports send a fixed Id instead of a caller id. merchant_id must parse as an
            // integer, and the parse happens before the try, so an empty or non-numeric value
            // throws FormatException unwrapped.
            var startInfo = new TransactionRequest
            {
                Id = Guid.Empty.ToString(),
                MerchantId = int.Parse(merchant_id)
            };

            try
            {
                // XReport is not polled: the first reply from the terminal is parsed as the
                // result.
                var response = ExecuteTransactionAsync(PaymentAction.XReport, startInfo).GetAwaiter().GetResult();
                var result = SmartOneResponseParser.Parse(response, logger);

                if (result?.result != null && result.result.txn_type == 0)
                {
                    // When the operation type is missing, 0 becomes 5, the XReport code.
                    result.result.txn_type = 5;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new ServiceCommandsExceptions(ex);
            }
        }

        /// <summary>
        /// Обробка команди PrintBatchTotals
        /// </summary>
        /// <param name="merchant_id">ІД мерчанта</param>
        /// <returns>Об’єкт, в то му поміщено відповідь</returns>
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            logger?.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");

            // Sends the same X-report request as GetBatchTotals; nothing in this path differs for
            // printing.
            return GetBatchTotals(merchant_id);
        }

        /// <summary>
        /// Обробка команди Settlement
        /// </summary>
        /// <param name="merchant_id">ІД мерчанта</param>
        /// <returns>Об’єкт, в то му поміщено відповідь</returns>
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            logger?.Information($"Start run command \"Settlement({merchant_id})\"");

            var baseResponseFailDTO = new BaseResponseDTO
            {
                success = false,
                code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang),
                msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang)
            };

            // Built like the X-report request, with the same fixed Id and the same merchant_id
            // rule.
            var startInfo = new TransactionRequest
            {
                Id = Guid.Empty.ToString(),
                MerchantId = int.Parse(merchant_id)
            };

            try
            {
                // ZReport is returned from the first reply without /check polling.
                var response = ExecuteTransactionAsync(PaymentAction.ZReport, startInfo).GetAwaiter().GetResult();
                var result = SmartOneResponseParser.Parse(response, logger);

                if (result?.result != null && result.result.txn_type == 0)
                {
                    // When the operation type is missing, 0 becomes 6, the ZReport code.
                    result.result.txn_type = 6;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new ServiceCommandsExceptions(ex);
            }
        }

        #endregion
    }
}
