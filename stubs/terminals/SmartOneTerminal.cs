// Stand-in for a SmartOne payment terminal's HTTP API (JSON over POST): /terminals lists its terminals
// and merchants; /purchase and /refund start an operation by payId, whose outcome the cash register
// polls with /check {"payId":...} (the first poll finds it still in progress); /xreport and /zreport
// report a merchant's batch, the Z report also closes it. Every reply is
// {"status":"Success"|"Error","message":"...","data":{...}}.
// Replies are computed from the requests: the amount sent comes back, RRN and invoice numbers count up,
// reports are summed from its own journal and merchants are checked against its own list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Terminals
{
    public class SmartOneTerminal : IDisposable
    {
        private class Transaction
        {
            public string PayId;
            public string Operation;
            public long Amount;
            public int Merchant;
            public string OriginalRrn;
            public int Checks;
            public string Rrn;
            public string Pan;
            public long Refunded;
            public bool Settled;
            public JObject Data;
        }

        private readonly LoopbackListener _listener;
        private readonly List<Transaction> _journal = new List<Transaction>();
        private readonly Dictionary<int, string> _merchants;
        private ulong _rrn = 700000000000;
        private uint _invoice;

        public int Port => _listener.Port;

        public SmartOneTerminal(int port = 0, Dictionary<int, string> merchants = null)
        {
            _merchants = merchants ?? new Dictionary<int, string> { [1] = "Shop", [2] = "Cafe" };
            _listener = new LoopbackListener(port, Serve);
        }

        private static string TerminalIdOf(int merchant) => "S1" + merchant.ToString("D6");

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                JObject reply;
                lock (_journal)
                    reply = context.Request.HttpMethod == "POST" ? Answer(context.Request.Url.AbsolutePath.Trim('/'), string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body)) : null;
                if (reply == null)
                    context.Response.StatusCode = 404;
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes);
                }
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>
        /// The reply to one POST on route (without the leading "/"); null for an unknown route.
        /// </summary>
        private JObject Answer(string route, JObject request)
        {
            string payId = (string)request["payId"];
            int merchant = (int?)request["merchantId"] ?? 0;
            switch (route)
            {
                case "terminals":
                    return Reply("Success", "OK", new JArray(_merchants.Select(m => new JObject { ["terminal"] = m.Key.ToString(), ["terminalId"] = TerminalIdOf(m.Key), ["merchantId"] = m.Key, ["merchantName"] = m.Value })));
                case "purchase":
                case "refund":
                    if (!_merchants.ContainsKey(merchant))
                        return Reply("Error", $"Unknown merchant {merchant}", null);
                    if (string.IsNullOrEmpty(payId) || _journal.Any(t => t.PayId == payId))
                        return Reply("Error", $"payId '{payId}' is empty or already used", null);
                    long amount = (long?)request["amount"] ?? 0;
                    if (amount <= 0)
                        return Reply("Error", "Amount must be positive", null);
                    _journal.Add(new Transaction { PayId = payId, Operation = route == "purchase" ? "Purchase" : "Refund", Amount = amount, Merchant = merchant, OriginalRrn = (string)request["rrn"] });
                    return Reply("Success", "Transaction started", null);
                case "check":
                    Transaction txn = _journal.FirstOrDefault(t => t.PayId == payId);
                    if (txn == null)
                        return Reply("Error", "A transaction with the specified ID not found", null);
                    if (txn.Checks++ == 0)
                        return Reply("Success", "IN_PROGRESS", null);
                    string error = txn.Data == null ? Complete(txn) : (string)txn.Data["error"];
                    return Reply(error == null ? "Success" : "Error", error ?? "APPROVED", txn.Data);
                case "xreport":
                case "zreport":
                    if (!_merchants.ContainsKey(merchant))
                        return Reply("Error", $"Unknown merchant {merchant}", null);
                    var batch = _journal.Where(t => !t.Settled && t.Merchant == merchant && t.Rrn != null).ToList();
                    var sales = batch.Where(t => t.Operation == "Purchase").ToList();
                    var refunds = batch.Where(t => t.Operation == "Refund").ToList();
                    string operation = route == "xreport" ? "XReport" : "ZReport";
                    if (route == "zreport")
                        batch.ForEach(t => t.Settled = true);
                    return Reply("Success", "OK", new JObject
                    {
                        ["status"] = "SUCCESS",
                        ["operationType"] = operation,
                        ["merchantId"] = merchant,
                        ["terminalId"] = TerminalIdOf(merchant),
                        ["amount"] = sales.Sum(t => t.Amount) - refunds.Sum(t => t.Amount),
                        ["purchaseCount"] = sales.Count,
                        ["purchaseAmount"] = sales.Sum(t => t.Amount),
                        ["refundCount"] = refunds.Count,
                        ["refundAmount"] = refunds.Sum(t => t.Amount),
                        ["printData"] = $"{operation} {TerminalIdOf(merchant)} {_merchants[merchant]}: purchases {sales.Count} / {sales.Sum(t => t.Amount)}, refunds {refunds.Count} / {refunds.Sum(t => t.Amount)}"
                    });
                default:
                    return null;
            }
        }

        /// <summary>
        /// Authorises a started operation: books it, or for a refund whose original purchase is
        /// missing or smaller, declines it. Gives the error text or null.
        /// </summary>
        private string Complete(Transaction txn)
        {
            Transaction original = null;
            // Every purchase is approved here without any bank being asked, whereas a real payment
            // terminal can have a purchase declined by the card's bank; only a refund can fail, on
            // the journal checks below.
            txn.Data = new JObject { ["operationType"] = txn.Operation, ["amount"] = txn.Amount, ["merchantId"] = txn.Merchant, ["terminalId"] = TerminalIdOf(txn.Merchant) };
            if (txn.Operation == "Refund")
            {
                original = _journal.FirstOrDefault(t => t.Operation == "Purchase" && t.Rrn != null && t.Rrn == txn.OriginalRrn);
                string error = original == null ? "Original transaction not found" : txn.Amount > original.Amount - original.Refunded ? "Refund exceeds the purchase" : null;
                if (error != null)
                {
                    txn.Data["status"] = "DECLINED";
                    txn.Data["error"] = error;
                    return error;
                }
                original.Refunded += txn.Amount;
            }
            txn.Rrn = (++_rrn).ToString();
            uint invoice = ++_invoice;
            // The masked card number is built from the invoice counter (invoice 12 gives
            // 411111******0012), and a refund reuses its purchase's number; a real terminal
            // reports the masked number of the card presented.
            string pan = txn.Pan = original?.Pan ?? "411111******" + (invoice % 10000).ToString("D4");
            txn.Data["status"] = "APPROVED";
            txn.Data["txnResult"] = "OK";
            txn.Data["currency"] = new JObject { ["numericCode"] = "980", ["name"] = "UAH" };
            txn.Data["binName"] = "VISA";
            txn.Data["maskedPan"] = pan;
            // The expiry is fixed at 28/12 for every card, whereas a real terminal reports the
            // expiry of the card presented.
            txn.Data["expiryDateYear"] = "28";
            txn.Data["expiryDateMonth"] = "12";
            txn.Data["rrn"] = txn.Rrn;
            // The authorisation code is derived from the invoice number (invoice 2 gives 2 * 7919
            // = 15838, shown as 015838) rather than issued by the card's bank.
            txn.Data["authCode"] = (invoice * 7919 % 1000000).ToString("D6");
            txn.Data["invoice"] = invoice.ToString();
            txn.Data["terminalName"] = _merchants[txn.Merchant];
            txn.Data["txnTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            txn.Data["printData"] = $"{txn.Operation} {TerminalIdOf(txn.Merchant)} #{invoice} {pan} {txn.Amount}";
            return null;
        }

        private static JObject Reply(string status, string message, JToken data) => new JObject { ["status"] = status, ["message"] = message, ["data"] = data };

        public void Dispose() => _listener.Dispose();
    }
}
