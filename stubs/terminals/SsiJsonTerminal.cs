// Stand-in for an SSI payment terminal speaking its JSON protocol on TCP. Every frame, both ways, is
// 02 66 01, the big-endian length of the JSON, the UTF-8 JSON and an LRC byte (XOR of the JSON bytes).
// Purchases, refunds, voids and reports are only acknowledged; their outcome is fetched afterwards
// with GetStatus and GetLastResult / GetLastReport. A purchase in two steps first reads the card
// (step 1 answers the pan and leaves the terminal in status S08) and then authorises it (step 2).
// Replies are computed from the requests: the amount sent comes back, RRN and invoice numbers count
// up, reports are summed from its own journal and merchants are checked against its own list.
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
    public class SsiJsonTerminal : IDisposable
    {
        private class Transaction
        {
            public string Type;
            public string Uid;
            public uint Invoice;
            public string Rrn;
            public long Amount;
            public string Merchant;
            public string Pan;
            public long Refunded;
            public bool Voided;
            public bool Settled;
            public JObject Result;
        }

        private static readonly byte[] Stx = { 0x02, 0x66, 0x01 };
        private readonly LoopbackListener _listener;
        private readonly List<Transaction> _journal = new List<Transaction>();
        private readonly Dictionary<string, string> _merchants;
        private ulong _rrn = 500000000000;
        private uint _invoice;
        private uint _cards;
        private string _status = "S00";
        private Transaction _cardRead;
        private JObject _lastResult;
        private JObject _lastReport;
        private string _lastZReceipt;

        public int Port => _listener.Port;
        public string TerminalId { get; } = "SS" + Environment.ProcessId.ToString("D6");

        public SsiJsonTerminal(int port = 0, Dictionary<string, string> merchants = null)
        {
            _merchants = merchants ?? new Dictionary<string, string> { ["1"] = "Shop", ["2"] = "Cafe" };
            _listener = new LoopbackListener(port, Serve);
        }

        private void Serve(Stream stream)
        {
            try
            {
                while (true)
                {
                    var header = new byte[5];
                    stream.ReadExactly(header);
                    int length = header[3] << 8 | header[4];
                    var body = new byte[length + 1];
                    stream.ReadExactly(body);
                    string reply = header.Take(3).SequenceEqual(Stx) && Lrc(body, length) == body[length]
                        ? Answer(Encoding.UTF8.GetString(body, 0, length))
                        : Error("E02", "Checksum error").ToString(Formatting.None);
                    byte[] json = Encoding.UTF8.GetBytes(reply);
                    stream.Write(Stx.Concat(new[] { (byte)(json.Length >> 8), (byte)json.Length }).Concat(json).Append(Lrc(json, json.Length)).ToArray());
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }

        private static byte Lrc(byte[] bytes, int length) => bytes.Take(length).Aggregate((byte)0, (x, b) => (byte)(x ^ b));

        /// <summary>
        /// The reply to one request (the JSON inside a frame).
        /// </summary>
        public string Answer(string requestJson)
        {
            JObject request = JObject.Parse(requestJson);
            string method = (string)request["method"];
            JObject p = request["params"] as JObject ?? new JObject();
            lock (_journal)
                return Handle(method, (string)request["step"], p).ToString(Formatting.None);
        }

        private JObject Handle(string method, string step, JObject p)
        {
            string merchant = (string)p["merchantId"];
            bool knownMerchant = string.IsNullOrEmpty(merchant) || _merchants.ContainsKey(merchant);
            switch (method)
            {
                case "GetStatus":
                    return Ok(new JObject());
                case "GetLastResult":
                    return _lastResult == null ? Error("E05", "No transaction yet") : Ok(_lastResult);
                case "GetLastReport":
                    return _lastReport == null ? Error("E05", "No report yet") : Ok(_lastReport);
                case "GetLastReportReceipt":
                    return _lastZReceipt == null ? Error("E05", "No Z report yet") : Ok(new JObject { ["receipt"] = _lastZReceipt, ["originalTrnName"] = "ZReport" });
                case "GetResultByUid":
                    Transaction found = _journal.LastOrDefault(t => t.Uid != null && t.Uid == (string)p["transactionUid"]);
                    return found == null ? Error("E05", "Transaction not found") : Ok(found.Result);
                case "GetTerminalInfo":
                    // The model name is fixed, and the serial number is this process's id padded
                    // to eight digits, instead of values read from a device.
                    return Ok(new JObject { ["terminalId"] = TerminalId, ["terminalModel"] = "SSI stand-in", ["terminalSerialNumber"] = Environment.ProcessId.ToString("D8"), ["merchants"] = string.Join(",", _merchants.Keys) });
                case "Interrupt":
                    if (_cardRead == null)
                        return Error("E08", "Nothing to interrupt");
                    _cardRead = null;
                    _status = "S00";
                    return Ok(new JObject());
                case "Purchase":
                    if (!knownMerchant)
                        return Error("E07", $"Unknown merchant {merchant}");
                    long amount = Amount(p);
                    if (amount <= 0)
                        return Error("E09", "Amount must be positive");
                    if (step == "1")
                    {
                        // Step 1 reads the card and waits for the confirmation of step 2.
                        _cardRead = new Transaction { Uid = (string)p["transactionUid"], Amount = amount, Merchant = merchant, Pan = NextPan() };
                        _status = "S08";
                        _lastResult = new JObject { ["transactionUid"] = _cardRead.Uid, ["pan"] = _cardRead.Pan, ["transAmount"] = Minor(amount), ["merchantId"] = MerchantOf(merchant), ["originalTrnName"] = "Purchase" };
                        return Ok(new JObject());
                    }
                    // A purchase always ends up booked as approved with response code 00, whereas
                    // a real terminal can have it declined by the card's bank.
                    string pan = _cardRead?.Pan ?? NextPan();
                    _cardRead = null;
                    Book("Purchase", (string)p["transactionUid"], amount, merchant, pan);
                    return Ok(new JObject());
                case "Refund":
                    if (!knownMerchant)
                        return Error("E07", $"Unknown merchant {merchant}");
                    Transaction original = _journal.FirstOrDefault(t => t.Type == "Purchase" && t.Rrn == (string)p["rrn"] && !t.Voided);
                    if (original == null)
                        return Error("E05", "Original transaction not found");
                    long refund = Amount(p);
                    if (refund <= 0 || refund > original.Amount - original.Refunded)
                        return Error("E09", $"Refund amount must be 0.01..{Minor(original.Amount - original.Refunded)}");
                    original.Refunded += refund;
                    Book("Refund", (string)p["transactionUid"], refund, original.Merchant, original.Pan);
                    return Ok(new JObject());
                case "Void":
                    Transaction voided = _journal.FirstOrDefault(t => !t.Settled && !t.Voided && t.Type != "Void" && t.Invoice.ToString() == (string)p["invoiceNum"]);
                    if (voided == null)
                        return Error("E05", "Transaction not found in the open batch");
                    voided.Voided = true;
                    Book("Void", null, voided.Amount, voided.Merchant, voided.Pan);
                    return Ok(new JObject());
                case "XReport":
                case "ZReport":
                    if (!knownMerchant)
                        return Error("E07", $"Unknown merchant {merchant}");
                    var batch = _journal.Where(t => !t.Settled && (string.IsNullOrEmpty(merchant) || t.Merchant == merchant)).ToList();
                    var sales = batch.Where(t => t.Type == "Purchase" && !t.Voided).ToList();
                    var refunds = batch.Where(t => t.Type == "Refund" && !t.Voided).ToList();
                    string receipt = $"{method} {TerminalId} merchant {(string.IsNullOrEmpty(merchant) ? "all" : merchant)}: sales {sales.Count} / {Minor(sales.Sum(t => t.Amount))}, refunds {refunds.Count} / {Minor(refunds.Sum(t => t.Amount))}";
                    _lastReport = new JObject
                    {
                        ["merchantId"] = merchant ?? "",
                        ["totalSaleCount"] = sales.Count.ToString(),
                        ["totalSaleAmount"] = Minor(sales.Sum(t => t.Amount)),
                        ["totalRefundCount"] = refunds.Count.ToString(),
                        ["totalRefundAmount"] = Minor(refunds.Sum(t => t.Amount)),
                        ["receipt"] = receipt,
                        ["originalTrnName"] = method
                    };
                    if (method == "ZReport")
                    {
                        batch.ForEach(t => t.Settled = true);
                        _lastZReceipt = receipt;
                    }
                    _status = "S00";
                    return Ok(new JObject());
                default:
                    return Error("E05", $"Unknown method {method}");
            }
        }

        private JObject Ok(JObject @params) => new JObject { ["error"] = false, ["errorCode"] = "", ["errorDescription"] = "", ["status"] = _status, ["params"] = @params };

        private JObject Error(string code, string description) => new JObject { ["error"] = true, ["errorCode"] = code, ["errorDescription"] = description, ["status"] = _status, ["params"] = new JObject() };

        private void Book(string type, string uid, long amount, string merchant, string pan)
        {
            var txn = new Transaction { Type = type, Uid = uid, Invoice = ++_invoice, Rrn = (++_rrn).ToString(), Amount = amount, Merchant = MerchantOf(merchant), Pan = pan };
            DateTime now = DateTime.Now;
            // Every booked result has the fixed entry mode CONTACTLESS and an authCode derived
            // from the invoice number (invoice 3 gives 3 * 7919 = 23757, shown as 023757), whereas
            // a real terminal reports how the card was read and the code the bank returned.
            txn.Result = new JObject
            {
                ["transactionUid"] = uid ?? "",
                ["pan"] = pan,
                ["transAmount"] = Minor(amount),
                ["transCurrency"] = "980",
                ["merchantId"] = txn.Merchant,
                ["terminalId"] = TerminalId,
                ["invoiceNum"] = txn.Invoice.ToString(),
                ["rrn"] = txn.Rrn,
                ["authCode"] = (txn.Invoice * 7919 % 1000000).ToString("D6"),
                ["responseCode"] = "00",
                ["originalTrnName"] = type,
                ["posEntryMode"] = "CONTACTLESS",
                ["date"] = now.ToString("dd.MM.yyyy"),
                ["time"] = now.ToString("HH:mm:ss"),
                ["receipt"] = $"{type} {TerminalId} #{txn.Invoice} {pan} {Minor(amount)}"
            };
            _journal.Add(txn);
            _lastResult = txn.Result;
            _status = "S00";
        }

        private string MerchantOf(string merchant) => string.IsNullOrEmpty(merchant) ? _merchants.Keys.First() : merchant;

        private string NextPan() => "411111******" + (++_cards % 10000).ToString("D4");

        /// <summary>
        /// transAmount in minor units ("1250"), or in major units when it has a separator ("12.50").
        /// </summary>
        private static long Amount(JObject p)
        {
            string text = ((string)p["transAmount"] ?? "0").Replace(',', '.');
            decimal value = decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0;
            return (long)(text.Contains('.') ? value * 100 : value);
        }

        private static string Minor(long amount) => amount.ToString(CultureInfo.InvariantCulture);

        public void Dispose() => _listener.Dispose();
    }
}
