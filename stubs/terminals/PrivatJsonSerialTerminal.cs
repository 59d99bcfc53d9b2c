// Stand-in for the serial cable of a PrivatBank JSON payment terminal: a pseudo-terminal pair stands in
// for the port. The driver opens the slave side (SlavePath, e.g. /dev/pts/3) as its serial port; this
// side holds the master and answers each NUL-terminated request with PrivatJsonTerminal.Answer, so the
// terminal behind the cable is the same as on the network (Linux only).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Terminals
{
    public class PrivatJsonSerialTerminal : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, IntPtr buflen);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);

        private readonly PrivatJsonTerminal _terminal;
        private readonly bool _ownsTerminal;
        private readonly int _master;
        private readonly int _slave;
        private volatile bool _stop;

        /// <summary>
        /// The port name the driver opens.
        /// </summary>
        public string SlavePath { get; }

        public PrivatJsonSerialTerminal(PrivatJsonTerminal terminal = null)
        {
            _ownsTerminal = terminal == null;
            _terminal = terminal ?? new PrivatJsonTerminal();
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException($"No pseudo-terminal: errno {Marshal.GetLastWin32Error()}");
            var name = new byte[128];
            ptsname_r(_master, name, (IntPtr)name.Length);
            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // The slave stays open here as well: the line keeps its raw settings and the master does
            // not see a hang-up each time the driver closes the port.
            _slave = open(SlavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, TCSANOW, termios);
            Task.Run(Serve);
        }

        private void Serve()
        {
            var request = new MemoryStream();
            var buffer = new byte[4096];
            var fd = new PollFd { fd = _master, events = POLLIN };
            while (!_stop)
            {
                fd.revents = 0;
                if (poll(ref fd, 1, 200) <= 0 || (fd.revents & POLLIN) == 0)
                    continue;
                int count = (int)read(_master, buffer, (IntPtr)buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != 0)
                    {
                        request.WriteByte(buffer[i]);
                        continue;
                    }
                    if (request.Length == 0)
                        continue;
                    byte[] reply = Encoding.UTF8.GetBytes(_terminal.Answer(Encoding.UTF8.GetString(request.ToArray())) + "\0");
                    write(_master, reply, (IntPtr)reply.Length);
                    request.SetLength(0);
                }
            }
        }

        public void Dispose()
        {
            _stop = true;
            Thread.Sleep(250);
            close(_slave);
            close(_master);
            if (_ownsTerminal)
                _terminal.Dispose();
        }
    }
}
