// Stand-in for the vendor payment API CardPay.PosApi (the managed face of the Verifone Printec terminal library
// posnet.dll) that the Verifone Printec driver talks to. No terminal is reached: each connect path ("host:port" or
// "COMn") is one terminal with its own host table, transaction counters and batch, kept for the life of the process.
// It answers from what it receives: the amount sent comes back, transaction id, receipt number and RRN count up,
// refunds and voids look up the original in the batch, a payment sent with a signature check waits for
// ResumePayment on the same connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CardPay
{
    public class PosApi
    {
        public enum Action
        {
            Ping,
            GetTerminalInfo,
            GetHostTableEntry,
            GetNumberofHostEntries,
            TransactionStatus,
            PurchaseCommand,
            ResumePayment,
            RefundCommand,
            VoidCommand,
            DisplayBatchReportCommand,
            DisplayCurrentBatchCommand,
        }

        // Names of request and response fields.
        public const string POS_HOST_RECORD = "HostRecord";
        public const string POS_HOST_NAME = "HostName";
        public const string POS_DATA = "Data";
        public const string POS_TRANS_ID = "TransId";
        public const string POS_AMOUNT = "Amount";
        public const string POS_CURRENCY = "Currency";
        public const string POS_MERCHANT_ID = "MerchantId";
        public const string POS_CONFIRM_SIGN = "ConfirmSign";
        public const string POS_TRANS_CODE = "TransCode";
        public const string POS_TRANS_RECEIPT = "TransReceipt";
        public const string POS_REPORT = "Report";

        // Result codes of Connect and Execute.
        public const int POS_OK = 0;
        public const int POS_ERROR_CONNECT = 1;
        public const int POS_ERROR_TIMEOUT = 2;
        public const int POS_ERROR_DECLINED = 3;
        public const int POS_ERROR_NOT_FOUND = 4;
        public const int POS_ERROR_PARAMETER = 5;

        class Transaction
        {
            public Action Type;
            public uint Id;
            public uint Receipt;
            public string Rrn;
            public uint Amount;
            public uint Refunded;
            public string Currency;
            public string MerchantId;
            public bool Voided;
        }

        class Terminal
        {
            public readonly (string merchantId, string name)[] Hosts = { ("1", "Host 1"), ("2", "Host 2") };
            public uint LastId;
            public uint LastReceipt;
            public ulong LastRrn;
            public readonly List<Transaction> Batch = new List<Transaction>();
            public Transaction Pending;
        }

        static readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();

        Terminal terminal;
        string path;
        string logFile;

        public bool Connected => terminal != null;

        public int Connect(string path, string logFile = null)
        {
            Disconnect();
            if (!IsValidPath(path))
                return POS_ERROR_CONNECT;
            lock (terminals)
            {
                if (!terminals.TryGetValue(path, out terminal))
                    terminals[path] = terminal = new Terminal();
            }
            this.path = path;
            this.logFile = logFile;
            Trace($"connect {path}");
            return POS_OK;
        }

        public void Disconnect()
        {
            if (terminal == null)
                return;
            // A payment held for a signature decision does not outlive the connection.
            lock (terminal)
                terminal.Pending = null;
            Trace($"disconnect {path}");
            terminal = null;
        }

        public int Execute(Action action, IDictionary<string, string> request, IDictionary<string, string> response)
        {
            if (terminal == null)
                return POS_ERROR_CONNECT;
            Trace($"> {action} {string.Join(";", request.Select(p => p.Key + "=" + p.Value))}");
            int code;
            lock (terminal)
                code = Run(action, request, response);
            Trace($"< {code} {string.Join(";", response.Select(p => p.Key + "=" + p.Value))}");
            return code;
        }

        int Run(Action action, IDictionary<string, string> request, IDictionary<string, string> response)
        {
            request.TryGetValue(POS_MERCHANT_ID, out string merchantId);
            if (string.IsNullOrWhiteSpace(merchantId))
                merchantId = terminal.Hosts[0].merchantId;
            request.TryGetValue(POS_CURRENCY, out string currency);
            uint amount = 0;
            if (request.TryGetValue(POS_AMOUNT, out string amountText) && !uint.TryParse(amountText, out amount))
                return POS_ERROR_PARAMETER;

            switch (action)
            {
                case Action.Ping:
                    return POS_OK;

                case Action.GetTerminalInfo:
                    response[POS_DATA] = $"Terminal {path}; hosts {terminal.Hosts.Length}; batch {terminal.Batch.Count}; last receipt {terminal.LastReceipt}";
                    return POS_OK;

                case Action.GetNumberofHostEntries:
                    response[POS_DATA] = terminal.Hosts.Length.ToString();
                    return POS_OK;

                case Action.GetHostTableEntry:
                    if (!request.TryGetValue(POS_HOST_RECORD, out string record) || !int.TryParse(record, out int index) || index < 1 || index > terminal.Hosts.Length)
                        return POS_ERROR_NOT_FOUND;
                    response[POS_MERCHANT_ID] = terminal.Hosts[index - 1].merchantId;
                    response[POS_HOST_NAME] = terminal.Hosts[index - 1].name;
                    return POS_OK;

                case Action.TransactionStatus:
                    {
                        var txn = request.TryGetValue(POS_TRANS_ID, out string id) ? terminal.Batch.FirstOrDefault(t => t.Id.ToString() == id) : null;
                        if (txn == null)
                            return POS_ERROR_NOT_FOUND;
                        Answer(txn, response);
                        return POS_OK;
                    }

                case Action.PurchaseCommand:
                    {
                        if (amount == 0 || !terminal.Hosts.Any(h => h.merchantId == merchantId))
                            return POS_ERROR_PARAMETER;
                        var txn = new Transaction { Type = action, Id = ++terminal.LastId, Amount = amount, Currency = currency, MerchantId = merchantId };
                        if (request.TryGetValue(POS_CONFIRM_SIGN, out string sign) && sign == "1")
                        {
                            // Held until ResumePayment says whether the signature is accepted.
                            terminal.Pending = txn;
                            Answer(txn, response);
                            response[POS_CONFIRM_SIGN] = "1";
                            return POS_OK;
                        }
                        Approve(txn, response);
                        return POS_OK;
                    }

                case Action.ResumePayment:
                    {
                        var txn = terminal.Pending;
                        terminal.Pending = null;
                        if (txn == null)
                            return POS_ERROR_NOT_FOUND;
                        if (!request.TryGetValue("status_code", out string status) || status != "1")
                        {
                            Answer(txn, response);
                            return POS_ERROR_DECLINED;
                        }
                        Approve(txn, response);
                        return POS_OK;
                    }

                case Action.RefundCommand:
                    {
                        request.TryGetValue(POS_TRANS_CODE, out string rrn);
                        var original = terminal.Batch.FirstOrDefault(t => t.Type == Action.PurchaseCommand && !t.Voided && t.Rrn == rrn);
                        if (original == null)
                            return POS_ERROR_NOT_FOUND;
                        if (amount == 0 || original.Refunded + amount > original.Amount)
                            return POS_ERROR_PARAMETER;
                        original.Refunded += amount;
                        Approve(new Transaction { Type = action, Id = ++terminal.LastId, Amount = amount, Currency = currency ?? original.Currency, MerchantId = original.MerchantId }, response);
                        return POS_OK;
                    }

                case Action.VoidCommand:
                    {
                        request.TryGetValue(POS_TRANS_RECEIPT, out string receipt);
                        var original = terminal.Batch.FirstOrDefault(t => t.Type != Action.VoidCommand && !t.Voided && t.Receipt.ToString() == receipt);
                        if (original == null)
                            return POS_ERROR_NOT_FOUND;
                        original.Voided = true;
                        Approve(new Transaction { Type = action, Id = ++terminal.LastId, Amount = original.Amount, Currency = original.Currency, MerchantId = original.MerchantId }, response);
                        return POS_OK;
                    }

                case Action.DisplayBatchReportCommand:
                    response[POS_REPORT] = Totals(terminal.Batch);
                    return POS_OK;

                case Action.DisplayCurrentBatchCommand:
                    {
                        bool byMerchant = request.TryGetValue(POS_MERCHANT_ID, out string selected) && !string.IsNullOrWhiteSpace(selected);
                        response[POS_REPORT] = Totals(terminal.Batch.Where(t => !byMerchant || t.MerchantId == selected));
                        return POS_OK;
                    }
            }
            return POS_ERROR_PARAMETER;
        }

        void Approve(Transaction txn, IDictionary<string, string> response)
        {
            txn.Receipt = ++terminal.LastReceipt;
            txn.Rrn = (++terminal.LastRrn).ToString("D12");
            terminal.Batch.Add(txn);
            Answer(txn, response);
        }

        static void Answer(Transaction txn, IDictionary<string, string> response)
        {
            response[POS_TRANS_ID] = txn.Id.ToString();
            response[POS_AMOUNT] = txn.Amount.ToString();
            response[POS_MERCHANT_ID] = txn.MerchantId;
            if (txn.Currency != null)
                response[POS_CURRENCY] = txn.Currency;
            if (txn.Rrn != null)
            {
                response[POS_TRANS_CODE] = txn.Rrn;
                response[POS_TRANS_RECEIPT] = txn.Receipt.ToString();
            }
        }

        static string Totals(IEnumerable<Transaction> batch)
        {
            var lines = batch.Where(t => !t.Voided).GroupBy(t => t.Type)
                .Select(g => $"{g.Key}: {g.Count()} / {g.Sum(t => (long)t.Amount)}");
            return string.Join(Environment.NewLine, lines);
        }

        static bool IsValidPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (path.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(path.Substring(3), out uint port) && port > 0;
            var parts = path.Split(':');
            return parts.Length <= 2 && parts[0].Length > 0 && (parts.Length == 1 || (ushort.TryParse(parts[1], out ushort p) && p > 0));
        }

        void Trace(string line)
        {
            if (string.IsNullOrWhiteSpace(logFile))
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
