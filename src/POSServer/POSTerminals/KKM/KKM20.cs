/*
 * Runs terminal operations (terminal info, purchase, refund, totals, settlement) as CommandBlock
 * commands and returns the results. Each command uses either a KKM_2_0 socket client that is
 * already registered or, when none matches, a connection that CommandBlock opens from the device
 * config. Each operation first calls GetClient, which sets isUsesSockets. It then builds a
 * CommandBlock with needReconnect derived from that flag, sets tag parameters and runs one
 * OperationType. The Result is converted with ConvertData, and a zero txn_type is replaced by a
 * code fixed for that operation. In all operations except GetTerminalInfo, exceptions are turned
 * into failed BaseResponseDTOs.
 */
using System;
using System.IO;
using System.Net.Sockets;
using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Serilog;

namespace POSServer.POSTerminals.KKM
{
    internal class KKM20 : POSInterfaceBase, IDisposable
    {
        /// <summary>
        /// Static, so each constructor call replaces the logger that every KKM20 instance writes
        /// through.
        /// </summary>
        private static ILogger logger;
        private string PathToLogs;
        private POSDeviceDTO deviceDTO;
        private SocketDeviceClients socketClients;

        public override string LogFileName { get => "kkm"; }
        /// <summary>
        /// Written only by GetClient. needReconnect, its negation, is valid only after GetClient
        /// has run in the same operation, which is why each operation fetches the client before
        /// building its CommandBlock.
        /// </summary>
        private bool isUsesSockets;
        private bool needReconnect => !isUsesSockets;

        private string SentryPointLog = "https://<sentry-key>@monitoring.example/sentry/17";

        /// <summary>
        /// Every other constructor chains here, so the logger is created before any device or
        /// socket state is assigned. It writes to KKM20_.log under pathToLogs.
        /// </summary>
        public KKM20(string pathToLogs = null)
        {
            PathToLogs = pathToLogs;
            logger = Logs.loggerConfiguration(Path.Combine(PathToLogs, "KKM20_.log"), 31, SentryPointLog).CreateLogger();
        }

        public KKM20(POSDeviceDTO deviceConfig, string pathToLogs = null) : this(pathToLogs)
        {
            deviceDTO = deviceConfig;
        }

        /// <summary>
        /// The config's TCP host, if present, narrows GetClient's socket search to that IP.
        /// </summary>
        public KKM20(POSDeviceDTO deviceConfig, SocketDeviceClients socketDeviceClients, string pathToLogs = null) : this(pathToLogs)
        {
            deviceDTO = deviceConfig;
            socketClients = socketDeviceClients;
        }

        /// <summary>
        /// With no device config, GetClient matches on protocol type alone, so this socket is used
        /// only if its ProtocolType is KKM_2_0.
        /// </summary>
        public KKM20(SocketDeviceClients.SocketDevice socketClient, string pathToLogs = null) : this(pathToLogs)
        {
            socketClients = new SocketDeviceClients();
            socketClients.Add(socketClient);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the last-added KKM_2_0 socket, filtered by the configured TCP host when there is
        /// one. If two KKM_2_0 sockets share that host, the one added later wins. Returns null when
        /// socketClients is null or nothing matches.
        /// </summary>
        private TcpClient GetClient()
        {
            // Reset on every call so a match from an earlier operation cannot leave needReconnect
            // false for this one.
            isUsesSockets = false;

            if (socketClients != null)
            {
                // The as-cast yields null for a null deviceDTO or non-TCP properties, and the
                // search then falls back to protocol type only.
                TCPConnectPropertiesPOS connectProperties = deviceDTO?.Properties as TCPConnectPropertiesPOS;

                var latestSocket = connectProperties == null
                                        ? socketClients.SocketDevices.FindLast(s => s.ProtocolType == CommonClasses.ProtocolType.KKM_2_0)
                                        : socketClients.SocketDevices.FindLast(s => s.ProtocolType == CommonClasses.ProtocolType.KKM_2_0 && s.IP.Equals(connectProperties.Host));

                if (latestSocket != null)
                {
                    isUsesSockets = true;
                    return latestSocket.Client;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same command as GetTerminalInfo (OperationType.GetTerminalID, symbol 'T'), not
        /// OperationType.Ping.
        /// </summary>
        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");

            return GetTerminalInfo();
        }

        public override Result GetTerminalInfo()
        {
            logger.Information("Start run command \"GetTerminalInfo\"");

            TcpClient client = GetClient();
            // There is no try/catch here, so exceptions from GetClient, CommandBlock or RunCommand
            // reach the caller, unlike in the operations below.
            using (CommandBlock block = client == null ? new CommandBlock(deviceDTO, needReconnect, logger) : new CommandBlock(deviceDTO, client, needReconnect, logger))

                return block.RunCommand(OperationType.GetTerminalID);
        }

        /// <summary>
        /// Sends no terminal command and always returns an empty array rather than null.
        /// </summary>
        public override Merchants GetMerchants()
        {
            logger.Information("Start run command \"GetMerchants\"");

            Merchants merchants = new Merchants();
            merchants.merchants = new Merchant[0];

            return merchants;
        }

        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            try
            {
                TcpClient client = GetClient();
                using (CommandBlock block = client == null ? new CommandBlock(deviceDTO, needReconnect, logger) : new CommandBlock(deviceDTO, client, needReconnect, logger))
                {
                    using (Parameters parameters = new Parameters())
                    {
                        // The merchant tag is added only for a non-blank merchant_id. Otherwise
                        // the terminal receives only the amount.
                        parameters.SetParameter(TAG.AMOUNT, value.amount);

                        if (!String.IsNullOrWhiteSpace(value.merchant_id))
                            parameters.SetParameter(TAG.Merch_Id, value.merchant_id);

                        Result result = block.RunCommand(OperationType.Payment, parameters);

                        var response = ConvertData.ToBaseResponseDTO(result);
                        // A nonzero txn_type set from the terminal data is kept. Only 0 is
                        // replaced, e.g. 0 becomes 1 for a purchase.
                        if (response?.result != null && response.result.txn_type == 0)
                        {
                            response.result.txn_type = 1; //PAY
                        }
                        return response;
                    }
                }
            }
            catch (Exception exc)
            {
                // Catches failures from client lookup, block construction, the command and
                // conversion alike. error is coerced to "" so it is never null.
                logger?.Fatal("Exception occurred: " + exc.Message);

                var exceptioninfo = exc.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = exceptioninfo.ErrorCode,
                    error = exceptioninfo.ErrorMessage ?? "",
                    msg = exceptioninfo.ErrorDescription
                };
            }
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            try
            {
                TcpClient client = GetClient();
                using (CommandBlock block = client == null ? new CommandBlock(deviceDTO, needReconnect, logger) : new CommandBlock(deviceDTO, client, needReconnect, logger))
                {
                    using (Parameters parameters = new Parameters())
                    {
                        parameters.SetParameter(TAG.AMOUNT, value.amount);
                        // The refund identifies the original transaction by its RRN, sent as tag
                        // "43".
                        parameters.SetParameter(TAG.RRN, value.rrn);

                        Result result = block.RunCommand(OperationType.Refund, parameters);

                        var response = ConvertData.ToBaseResponseDTO(result);
                        if (response?.result != null && response.result.txn_type == 0)
                        {
                            // Same rule as Purchase: only a zero txn_type is replaced, here with
                            // 2.
                            response.result.txn_type = 2; //RETURN
                        }
                        return response;
                    }
                }
            }
            catch (Exception exc)
            {
                logger?.Fatal("Exception occurred: " + exc.Message);

                var exceptioninfo = exc.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = exceptioninfo.ErrorCode,
                    error = exceptioninfo.ErrorMessage ?? "",
                    msg = exceptioninfo.ErrorDescription
                };
            }
        }

        /// <summary>
        /// GetBatchTotals and PrintBatchJournal both delegate here, so all three run ShortReport
        /// and report txn_type 5.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            return PrintBatchTotals(merchant_id);
        }

        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            try
            {
                TcpClient client = GetClient();
                using (CommandBlock block = client == null ? new CommandBlock(deviceDTO, needReconnect, logger) : new CommandBlock(deviceDTO, client, needReconnect, logger))

                {
                    using (Parameters parameters = new Parameters())
                    {
                        if (!String.IsNullOrWhiteSpace(merchant_id))
                            parameters.SetParameter(TAG.Merch_Id, merchant_id);

                        // Runs ShortReport (symbol 'X'), optionally for one merchant.
                        Result result = block.RunCommand(OperationType.ShortReport, parameters);

                        var response = ConvertData.ToBaseResponseDTO(result);
                        if (response?.result != null && response.result.txn_type == 0)
                        {
                            response.result.txn_type = 5; //TOTAL
                        }
                        return response;
                    }
                }
            }
            catch (Exception exc)
            {
                logger?.Fatal("Exception occurred: " + exc.Message);

                var exceptioninfo = exc.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = exceptioninfo.ErrorCode,
                    error = exceptioninfo.ErrorMessage ?? "",
                    msg = exceptioninfo.ErrorDescription
                };
            }
        }

        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            return PrintBatchTotals(merchant_id);
        }

        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            try
            {
                TcpClient client = GetClient();
                using (CommandBlock block = client == null ? new CommandBlock(deviceDTO, needReconnect, logger) : new CommandBlock(deviceDTO, client, needReconnect, logger))

                {
                    using (Parameters parameters = new Parameters())
                    {
                        if (!String.IsNullOrWhiteSpace(merchant_id))
                            parameters.SetParameter(TAG.Merch_Id, merchant_id);

                        // DayClose (symbol 'L') closes the day on the terminal. A zero txn_type
                        // becomes 6.
                        Result result = block.RunCommand(OperationType.DayClose, parameters);

                        var response = ConvertData.ToBaseResponseDTO(result);
                        if (response?.result != null && response.result.txn_type == 0)
                        {
                            response.result.txn_type = 6; //SETTLMENT
                        }
                        return response;
                    }
                }
            }
            catch (Exception exc)
            {
                logger?.Fatal("Exception occurred: " + exc.Message);

                var exceptioninfo = exc.AdditionalData();
                return new BaseResponseDTO
                {
                    success = false,
                    code = exceptioninfo.ErrorCode,
                    error = exceptioninfo.ErrorMessage ?? "",
                    msg = exceptioninfo.ErrorDescription
                };
            }
        }
    }
}
