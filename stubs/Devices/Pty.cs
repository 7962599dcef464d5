// Pseudo-terminal for the device stand-ins (bill validator, coin acceptor, modem): the stand-in holds
// the master side, the driver opens the slave path as its serial port.
#if NET
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs.Devices
{
    /// <summary>A device on a pseudo-terminal: reads what the driver writes, answers through Reply.</summary>
    public abstract class PtyDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, IntPtr len);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private readonly FileStream _master;
        private readonly int _slaveFd;
        private readonly Thread _reader;

        protected PtyDevice()
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("pty: errno " + Marshal.GetLastWin32Error());
            var name = new byte[128];
            ptsname_r(fd, name, (IntPtr)name.Length);
            SlavePath = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // The slave stays open here, raw, so the master never reads EIO between the driver's opens.
            _slaveFd = open(SlavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slaveFd, termios);
            cfmakeraw(termios);
            tcsetattr(_slaveFd, 0, termios);
            _master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = GetType().Name };
            _reader.Start();
        }

        /// <summary>The path the driver opens, e.g. /dev/pts/3.</summary>
        public string SlavePath { get; }

        /// <summary>Called with every chunk the driver wrote.</summary>
        protected abstract void Received(byte[] data);

        protected void Reply(byte[] data)
        {
            _master.Write(data, 0, data.Length);
            _master.Flush();
        }

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            try
            {
                int n;
                while ((n = _master.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var chunk = new byte[n];
                    Array.Copy(buffer, chunk, n);
                    lock (this)
                        Received(chunk);
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            close(_slaveFd);
            _master.Dispose();
        }
    }
}
#endif
