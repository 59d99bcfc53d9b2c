// Stand-in for the serial cable of a PrivatBank JSON payment terminal: a pseudo-terminal pair stands in
// for the port. The driver opens the slave side (SlavePath, e.g. /dev/pts/3) as its serial port; this
// side holds the master and answers each NUL-terminated request with PrivatJsonTerminal.Answer, so the
// terminal behind the cable is the same as on the network (Linux only).
using System;
using System.IO;

namespace Stubs.Terminals
{
    public class PrivatJsonSerialTerminal : IDisposable
    {
        private readonly PrivatJsonTerminal _terminal;
        private readonly bool _ownsTerminal;
        private readonly PseudoTerminal _pty;

        /// <summary>
        /// The port name the driver opens.
        /// </summary>
        public string SlavePath => _pty.SlavePath;

        public PrivatJsonSerialTerminal(PrivatJsonTerminal terminal = null)
        {
            _ownsTerminal = terminal == null;
            _terminal = terminal ?? new PrivatJsonTerminal();
            var request = new MemoryStream();
            _pty = new PseudoTerminal((buffer, count) => _terminal.Receive(request, buffer, count, _pty.Write));
        }

        public void Dispose()
        {
            _pty.Dispose();
            if (_ownsTerminal)
                _terminal.Dispose();
        }
    }
}
