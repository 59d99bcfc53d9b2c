// Stand-in for a PrivatBank JSON payment terminal on TCP: it reads NUL-terminated JSON requests and
// answers each with one NUL-terminated JSON reply computed from the request (the amount sent comes
// back, RRN and invoice numbers count up, batch totals are summed from its own journal).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Terminals
{
    public class PrivatJsonTerminal : IDisposable
    {
        private class Transaction
        {
            public uint Invoice;
            public string Rrn;
            public decimal Amount;
            public string Merchant;
            public string Type;
        }

        private readonly LoopbackListener _listener;
        private readonly List<Transaction> _journal = new List<Transaction>();
        private readonly Dictionary<string, string> _merchants;
        private ulong _rrn = 400000000000;
        private uint _invoice;
        private string _lastSettlement = "";

        public int Port => _listener.Port;
        public string TerminalId { get; } = "PB" + Environment.ProcessId.ToString("D6");

        public PrivatJsonTerminal(int port = 0, Dictionary<string, string> merchants = null)
        {
            _merchants = merchants ?? new Dictionary<string, string> { ["1"] = "Shop", ["2"] = "Cafe" };
            _listener = new LoopbackListener(port, Serve);
        }

        private void Serve(Stream stream)
        {
            var request = new MemoryStream();
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    Receive(request, buffer, read, reply => stream.Write(reply, 0, reply.Length));
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Adds count bytes of buffer to request and answers each request it completes (NUL-terminated) through write.
        /// </summary>
        public void Receive(MemoryStream request, byte[] buffer, int count, Action<byte[]> write)
        {
            for (int i = 0; i < count; i++)
            {
                if (buffer[i] != 0)
                {
                    request.WriteByte(buffer[i]);
                    continue;
                }
                if (request.Length == 0)
                    continue;
                write(Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(request.ToArray())) + "\0"));
                request.SetLength(0);
            }
        }

        /// <summary>
        /// The reply to one request.
        /// </summary>
        public string Answer(string requestJson)
        {
            JObject request = JObject.Parse(requestJson);
            string method = (string)request["method"];
            JObject p = request["params"] as JObject ?? new JObject();
            var reply = new Dictionary<string, string>();
            string error = null;

            lock (_journal)
            {
                switch (method)
                {
                    case "PingDevice":
                        reply["responseCode"] = "0";
                        break;
                    case "Purchase":
                    case "ServiceGeneric":
                        Book("1", Money(p, "amount"), (string)p["merchantId"], reply);
                        if (method == "ServiceGeneric")
                            reply["param"] = (string)p["param"];
                        break;
                    case "Refund":
                        Book("2", Money(p, "amount"), (string)p["merchantId"], reply);
                        reply["originalRrn"] = (string)p["rrn"];
                        break;
                    case "Withdrawal":
                    case "WithdrawalPartly":
                        Transaction original = _journal.FirstOrDefault(t => t.Type == "1" && t.Invoice.ToString() == (string)p["invoiceNumber"]);
                        if (original == null)
                        {
                            reply["responseCode"] = "1001";
                            error = "Transaction not found";
                            break;
                        }
                        Book("3", method == "Withdrawal" ? original.Amount : Money(p, "amount"), original.Merchant, reply);
                        break;
                    case "GetTerminalInfo":
                        reply["responseCode"] = "0";
                        reply["terminalId"] = TerminalId;
                        // A fixed version string, where a real terminal reports its own software
                        // version.
                        reply["version"] = "stand-in 1.0";
                        break;
                    case "Audit":
                    case "PrintBatchJournal":
                    case "Verify":
                        string merchant = (string)p["merchantId"];
                        var batch = _journal.Where(t => merchant == "0" || string.IsNullOrEmpty(merchant) || t.Merchant == merchant).ToList();
                        decimal debit = batch.Where(t => t.Type == "1").Sum(t => t.Amount);
                        decimal credit = batch.Where(t => t.Type != "1").Sum(t => t.Amount);
                        reply["responseCode"] = "0";
                        reply["amount"] = (debit - credit).ToString("F2", CultureInfo.InvariantCulture);
                        reply["receipt"] = $"{method} {TerminalId}: {batch.Count} txn, debit {debit:F2}, credit {credit:F2}";
                        if (method == "Verify")
                        {
                            _lastSettlement = reply["receipt"];
                            _journal.RemoveAll(batch.Contains);
                        }
                        break;
                    case "VerifyCopy":
                        reply["responseCode"] = "0";
                        reply["receipt"] = _lastSettlement;
                        break;
                    case "ServiceMessage":
                        string msgType = (string)p["msgType"];
                        reply["msgType"] = msgType;
                        if (msgType == "getMerchantList" || msgType == "getMaskList")
                            foreach (var m in _merchants)
                                reply[m.Key] = m.Value;
                        else
                            reply["terminalId"] = TerminalId;
                        break;
                    default:
                        reply["responseCode"] = "1000";
                        error = $"Unknown method {method}";
                        break;
                }
            }

            return JsonConvert.SerializeObject(new { method, step = (int?)request["step"] ?? 0, @params = reply, error = error != null, errorDescription = error ?? "" });
        }

        private static decimal Money(JObject p, string key)
        {
            string text = ((string)p[key] ?? "0").Replace(',', '.');
            return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        private void Book(string type, decimal amount, string merchant, Dictionary<string, string> reply)
        {
            var txn = new Transaction { Invoice = ++_invoice, Rrn = (++_rrn).ToString(), Amount = amount, Merchant = string.IsNullOrEmpty(merchant) ? "1" : merchant, Type = type };
            _journal.Add(txn);
            DateTime now = DateTime.Now;
            reply["responseCode"] = "0";
            reply["amount"] = amount.ToString("F2", CultureInfo.InvariantCulture);
            reply["rrn"] = txn.Rrn;
            reply["invoiceNumber"] = txn.Invoice.ToString();
            // The approval code is the low 24 bits of the RRN string's hash written as six hex
            // digits, not a code from an issuer; .NET randomizes string hashes per process, so the
            // same RRN gives a different code after a restart.
            reply["approvalCode"] = (txn.Rrn.GetHashCode() & 0xFFFFFF).ToString("X6");
            reply["merchant"] = txn.Merchant;
            reply["terminalId"] = TerminalId;
            // The masked card number is built from the invoice number rather than read from a
            // card: invoice 1 gives XXXXXXXXXXXX1001, and invoice 9000 wraps back to
            // XXXXXXXXXXXX1000.
            reply["pan"] = "XXXXXXXXXXXX" + (1000 + txn.Invoice % 9000);
            reply["date"] = now.ToString("dd.MM.yyyy");
            reply["time"] = now.ToString("HH:mm:ss");
            reply["txnType"] = type;
            reply["receipt"] = $"{TerminalId} #{txn.Invoice} {reply["amount"]}";
        }

        public void Dispose() => _listener.Dispose();
    }
}
