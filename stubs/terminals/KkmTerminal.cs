// Stand-in for a KKM 2.0 payment terminal: the length-prefixed tag protocol in cp1251. Every frame is
// a big-endian length, a type byte (STX 02, EOT 04, ACK 06, DC4 14) and, for STX, fields "code=value"
// separated by FS (1C). The cash register opens a session with DC4; the terminal answers ACK and an
// init frame "00=<session>" FS "03=?"; the register ACKs it and sends the command frame (tag 03 holds
// the operation: S payment, R refund, X short report, L day close, T terminal id); the terminal ACKs
// it and sends the result frame of the same session, host code in tag 06 ("000" approves).
// It is reached both ways a real one is: listening for the register (Listen) or dialling in to the
// register's TCP listener and serving the protocol on that socket (DialIn).
// Replies are computed from the commands: the amount sent comes back, RRN, receipt and session numbers
// count up, totals are summed from its own journal and merchants are checked against its own list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Terminals
{
    public class KkmTerminal : IDisposable
    {
        private const byte STX = 0x02, EOT = 0x04, ACK = 0x06, DC4 = 0x14, FS = 0x1C;

        private class Transaction
        {
            public char Operation;
            public string Rrn;
            public uint Cheque;
            public long Amount;
            public string Merchant;
            public string Pan;
            public long Refunded;
            public bool Settled;
        }

        private static readonly Encoding Cp1251;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<Transaction> _journal = new List<Transaction>();
        private readonly Dictionary<string, string> _merchants;
        private LoopbackListener _listener;
        private TcpClient _dialled;
        private uint _session;
        private uint _cheque;
        private ulong _rrn = 600000000000;

        public int Port => _listener.Port;
        public string TerminalId { get; } = "KK" + Environment.ProcessId.ToString("D6");

        static KkmTerminal()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp1251 = Encoding.GetEncoding(1251);
        }

        public KkmTerminal(Dictionary<string, string> merchants = null)
        {
            _merchants = merchants ?? new Dictionary<string, string> { ["1"] = "Магазин", ["2"] = "Кафе" };
        }

        /// <summary>
        /// Waits for the cash register to connect (the driver's own TCP connection).
        /// </summary>
        public KkmTerminal Listen(int port = 0)
        {
            _listener = new LoopbackListener(port, Serve);
            return this;
        }

        /// <summary>
        /// Connects to the register's TCP listener and serves the protocol on that socket; dials
        /// again a second after the register drops it.
        /// </summary>
        public KkmTerminal DialIn(string host, int port)
        {
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    try
                    {
                        using (_dialled = new TcpClient())
                        {
                            await _dialled.ConnectAsync(host, port, _stop.Token);
                            Serve(_dialled.GetStream());
                        }
                    }
                    catch (Exception) { }
                    try { await Task.Delay(1000, _stop.Token); }
                    catch (OperationCanceledException) { return; }
                }
            });
            return this;
        }

        private void Serve(Stream stream)
        {
            string session = null;
            try
            {
                while (true)
                {
                    byte[] frame = ReadFrame(stream);
                    switch (frame.Length > 0 ? frame[0] : (byte)0)
                    {
                        case DC4:
                            lock (_journal) session = (++_session % 1000000).ToString("D6");
                            WriteFrame(stream, ACK);
                            WriteFrame(stream, STX, "00=" + session, "03=?");
                            break;
                        case STX:
                            if (session == null)
                            {
                                WriteFrame(stream, EOT);
                                break;
                            }
                            var fields = Cp1251.GetString(frame, 1, frame.Length - 1).Split((char)FS)
                                .Where(f => f.Contains('=')).ToDictionary(f => f.Substring(0, f.IndexOf('=')), f => f.Substring(f.IndexOf('=') + 1));
                            WriteFrame(stream, ACK);
                            string op = fields.TryGetValue("03", out string o) ? o : "";
                            if (op != "O")
                            {
                                List<string> result;
                                lock (_journal) result = Answer(op, fields);
                                WriteFrame(stream, STX, new[] { "00=" + session }.Concat(result).ToArray());
                            }
                            session = null;
                            break;
                        case EOT:
                            session = null;
                            break;
                    }
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The result fields of one command (after the session tag).
        /// </summary>
        private List<string> Answer(string op, Dictionary<string, string> f)
        {
            string merchant = f.TryGetValue("51", out string m) && m.Length > 0 ? m : _merchants.Keys.First();
            long.TryParse(f.TryGetValue("05", out string a) ? a : "", out long amount);
            switch (op)
            {
                case "S":
                case "R":
                    if (!_merchants.ContainsKey(merchant))
                        return new List<string> { "06=109", "51=" + merchant };
                    if (amount <= 0)
                        return new List<string> { "06=110", "05=" + a };
                    Transaction original = null;
                    if (op == "R")
                    {
                        original = _journal.LastOrDefault(t => t.Operation == 'S' && t.Rrn == (f.TryGetValue("43", out string r) ? r : null));
                        if (original == null)
                            return new List<string> { "06=914", "05=" + amount };
                        if (amount > original.Amount - original.Refunded)
                            return new List<string> { "06=110", "05=" + amount };
                        original.Refunded += amount;
                        merchant = original.Merchant;
                    }
                    var txn = new Transaction { Operation = op[0], Rrn = (++_rrn).ToString(), Cheque = ++_cheque, Amount = amount, Merchant = merchant };
                    string pan = txn.Pan = original?.Pan ?? "411111******" + (txn.Cheque % 10000).ToString("D4");
                    _journal.Add(txn);
                    string receipt = $"{(op == "S" ? "ОПЛАТА" : "ПОВЕРНЕННЯ")}\n{_merchants[merchant]}\nTID {TerminalId}\nЧек {txn.Cheque}\nRRN {txn.Rrn}\nСума {amount / 100}.{amount % 100:D2} UAH";
                    return new List<string>
                    {
                        "06=000", "05=" + amount, "01=" + pan, "44=" + pan, "04=VISA", "07=" + (txn.Cheque * 7919 % 1000000).ToString("D6"),
                        "17=" + txn.Cheque, "58=" + txn.Rrn, "50=" + TerminalId, "51=" + merchant, "52=980", "53=UAH",
                        "59=" + DateTime.Now.ToString("yyyyMMddHHmmss"), "60=2812", "BLV02=Y", "BLV03=N", $"RCPT:{receipt.Length}={receipt}"
                    };
                case "X":
                case "L":
                    if (f.ContainsKey("51") && !_merchants.ContainsKey(merchant))
                        return new List<string> { "06=109", "51=" + merchant };
                    var batch = _journal.Where(t => !t.Settled && (!f.ContainsKey("51") || t.Merchant == merchant)).ToList();
                    var debit = batch.Where(t => t.Operation == 'S').ToList();
                    var credit = batch.Where(t => t.Operation == 'R').ToList();
                    string totals = $"D/{debit.Count}/{debit.Sum(t => t.Amount)}/C/{credit.Count}/{credit.Sum(t => t.Amount)}";
                    string report = $"{(op == "X" ? "X-ЗВІТ" : "ЗАКРИТТЯ ДНЯ")}\nTID {TerminalId}\nОплати {debit.Count}: {debit.Sum(t => t.Amount)}\nПовернення {credit.Count}: {credit.Sum(t => t.Amount)}";
                    if (op == "L")
                        batch.ForEach(t => t.Settled = true);
                    return new List<string> { "06=000", "50=" + TerminalId, "BLV04=" + totals, $"RCPT:{report.Length}={report}" };
                case "T":
                    return new List<string> { "06=000", "50=" + TerminalId, "65=" + Environment.ProcessId.ToString("D6"), "67=" + (Environment.ProcessId % 1000000).ToString("D6"), "66=" + TerminalId };
                default:
                    return new List<string> { "06=115" };
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            var length = new byte[2];
            stream.ReadExactly(length);
            var payload = new byte[length[0] << 8 | length[1]];
            stream.ReadExactly(payload);
            return payload;
        }

        private static void WriteFrame(Stream stream, byte type, params string[] fields)
        {
            var payload = new List<byte> { type };
            payload.AddRange(Cp1251.GetBytes(string.Join((char)FS, fields)));
            stream.Write(new[] { (byte)(payload.Count >> 8), (byte)payload.Count }.Concat(payload).ToArray());
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Dispose();
            _dialled?.Dispose();
        }
    }
}
