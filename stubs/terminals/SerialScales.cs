// Stand-ins for serial weighing scales: a CAS AP scale (CasApScale) and a Mettler Toledo Tiger E
// (MettlerToledoTigerEScale). A pseudo-terminal pair stands in for the cable. The scale drivers open
// "COM{port}", which on Linux is a path in the server's working directory, so each stand-in links
// COM{Port} there to its slave side. Each answers the frames its driver sends with the weight it was
// set to and the price it holds; the Tiger E takes the price its driver sends (Linux only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Stubs.Terminals
{
    public abstract class SerialScale : IDisposable
    {
        private readonly PseudoTerminal _pty;
        private readonly List<byte> _input = new List<byte>();

        /// <summary>
        /// The port number to register the scale with ("port" of its properties).
        /// </summary>
        public uint Port { get; }

        /// <summary>
        /// The link COM{Port} the driver opens.
        /// </summary>
        public string PortLink { get; }

        /// <summary>
        /// Weight on the platform, in grams.
        /// </summary>
        public int Weight { get; set; }

        /// <summary>
        /// Price per kilogram, in kopecks.
        /// </summary>
        public uint Price { get; set; }

        /// <param name="port">COM number; 0 takes the first free one from 100.</param>
        /// <param name="directory">Where the driver resolves COM{port}: the server's working directory.</param>
        protected SerialScale(uint port, string directory)
        {
            directory ??= Directory.GetCurrentDirectory();
            Port = port > 0 ? port : Enumerable.Range(100, 1000).Select(n => (uint)n).First(n => !File.Exists(Path.Combine(directory, $"COM{n}")));
            PortLink = Path.Combine(directory, $"COM{Port}");

            _pty = new PseudoTerminal((buffer, count) =>
            {
                _input.AddRange(buffer.Take(count));
                Answer(_input);
            });
            File.Delete(PortLink);
            File.CreateSymbolicLink(PortLink, _pty.SlavePath);
        }

        /// <summary>
        /// Takes the complete frames from the front of input and answers them with Send.
        /// </summary>
        protected abstract void Answer(List<byte> input);

        protected void Send(byte[] reply)
        {
            // A serial port opened by .NET is taken exclusively (TIOCEXCL); the flag is cleared so the
            // driver can open the port again for its next weighing (not needed for root).
            _pty.Release();
            _pty.Write(reply);
        }

        public void Dispose()
        {
            _pty.Dispose();
            File.Delete(PortLink);
        }
    }

    /// <summary>
    /// CAS AP: ENQ is acknowledged, DC2 is answered with price, weight and price blocks, each with its BCC.
    /// </summary>
    public class CasApScale : SerialScale
    {
        private const byte SOH = 0x01, STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, DC2 = 0x12;

        public CasApScale(uint port = 0, string directory = null) : base(port, directory)
        {
        }

        protected override void Answer(List<byte> input)
        {
            foreach (byte b in input)
            {
                if (b == ENQ)
                    Send(new[] { ACK });
                else if (b == DC2)
                    Send(Frame());
            }
            input.Clear();
        }

        private byte[] Frame()
        {
            int weight = Weight;
            // The weight in kilograms with 3 decimals ("01.234"); the price with 2 decimals ("00012.50").
            string price = $"{Price / 100:00000}.{Price % 100:00}";
            string weighing = $"S{(weight < 0 ? '-' : ' ')}{Math.Abs(weight) / 1000:00}.{Math.Abs(weight) % 1000:000}kg";
            var frame = new List<byte> { SOH };
            foreach (string block in new[] { price, weighing, price })
            {
                byte[] data = Encoding.ASCII.GetBytes(block);
                frame.Add(STX);
                frame.AddRange(data);
                frame.Add(data.Aggregate((byte)0, (bcc, d) => (byte)(bcc ^ d)));
                frame.Add(ETX);
            }
            frame.Add(EOT);
            return frame.ToArray();
        }
    }

    /// <summary>
    /// Mettler Toledo Tiger E: 00 00 02 and six reversed ASCII digits set the price; 00 00 03 is answered
    /// with weight, price and amount (weight times price per kilogram, rounded), six reversed ASCII digits each.
    /// </summary>
    public class MettlerToledoTigerEScale : SerialScale
    {
        public MettlerToledoTigerEScale(uint port = 0, string directory = null) : base(port, directory)
        {
        }

        private static string Digits(long value) => new string(value.ToString("D6").Reverse().ToArray());

        protected override void Answer(List<byte> input)
        {
            while (input.Count >= 3)
            {
                if (input[0] != 0 || input[1] != 0)
                {
                    input.RemoveAt(0);
                    continue;
                }
                if (input[2] == 0x02)
                {
                    if (input.Count < 9)
                        return;
                    Price = uint.Parse(new string(Encoding.ASCII.GetString(input.GetRange(3, 6).ToArray()).Reverse().ToArray()));
                    input.RemoveRange(0, 9);
                    continue;
                }
                if (input[2] == 0x03)
                {
                    long amount = (long)Math.Round(Math.Abs(Weight) * (double)Price / 1000, MidpointRounding.AwayFromZero);
                    Send(Encoding.ASCII.GetBytes(Digits(Math.Abs(Weight)) + Digits(Price) + Digits(amount)));
                }
                input.RemoveRange(0, 3);
            }
        }
    }
}
