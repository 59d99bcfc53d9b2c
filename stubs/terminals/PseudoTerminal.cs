// A pseudo-terminal pair standing in for a serial cable: the driver opens the slave side, the stand-in reads and writes the master (Linux only).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Terminals
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;
        private const short POLLIN = 1;
        private const ulong TIOCNXCL = 0x540D;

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
        [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);

        private readonly int _master;
        private readonly int _slave;
        private volatile bool _stop;

        /// <summary>
        /// The slave side the driver opens (e.g. /dev/pts/3).
        /// </summary>
        public string SlavePath { get; }

        /// <param name="receive">Gets each read from the master: the buffer and the count of bytes read into it.</param>
        public PseudoTerminal(Action<byte[], int> receive)
        {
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
            Task.Run(() => Serve(receive));
        }

        private void Serve(Action<byte[], int> receive)
        {
            var buffer = new byte[4096];
            var fd = new PollFd { fd = _master, events = POLLIN };
            while (!_stop)
            {
                fd.revents = 0;
                if (poll(ref fd, 1, 200) <= 0 || (fd.revents & POLLIN) == 0)
                    continue;
                int count = (int)read(_master, buffer, (IntPtr)buffer.Length);
                if (count > 0)
                    receive(buffer, count);
            }
        }

        public void Write(byte[] bytes) => write(_master, bytes, (IntPtr)bytes.Length);

        /// <summary>
        /// Clears the exclusive flag (TIOCEXCL) the driver's open set on the slave.
        /// </summary>
        public void Release() => ioctl(_slave, TIOCNXCL);

        public void Dispose()
        {
            _stop = true;
            Thread.Sleep(250);
            close(_slave);
            close(_master);
        }
    }
}
