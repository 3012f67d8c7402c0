// Stand-in helper, not part of the product: a pseudo-terminal in raw mode whose client end is linked
// at a path, so that serial programs can open it. The box stand-in serves its serial side on one,
// and the virtual serial port driver stand-in makes each virtual port one. Linux only (libc).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Stubs
{
    class PseudoTerminal : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string path);

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int Fd; public short Events; public short Revents; }

        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
        readonly int master, client;
        readonly object writeLock = new object();
        public string LinkPath { get; private set; }

        public PseudoTerminal(string linkPath)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string clientName = Marshal.PtrToStringAnsi(ptsname(master));
            // The client end stays open here too, so the master never sees a hang-up between clients.
            client = open(clientName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(client, termios);
            cfmakeraw(termios);
            tcsetattr(client, 0, termios);

            LinkPath = linkPath;
            File.Delete(linkPath);
            if (symlink(clientName, linkPath) != 0)
                throw new IOException("Cannot link " + linkPath + ": errno " + Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// Reads what a client wrote, waiting up to timeout ms; 0 when nothing came.
        /// </summary>
        public int Read(byte[] buffer, int timeout)
        {
            var fd = new PollFd { Fd = master, Events = POLLIN };
            if (poll(ref fd, 1, timeout) <= 0)
                return 0;
            int count = (int)read(master, buffer, (IntPtr)buffer.Length);
            if (count < 0)
                throw new IOException("Read failed: errno " + Marshal.GetLastWin32Error());
            return count;
        }
        public void Write(byte[] data)
        {
            lock (writeLock)
            {
                for (int done = 0; done < data.Length;)
                {
                    var rest = new byte[data.Length - done];
                    Array.Copy(data, done, rest, 0, rest.Length);
                    int count = (int)write(master, rest, (IntPtr)rest.Length);
                    if (count < 0)
                        throw new IOException("Write failed: errno " + Marshal.GetLastWin32Error());
                    done += count;
                }
            }
        }
        public void Dispose()
        {
            try { File.Delete(LinkPath); }
            catch { }
            close(client);
            close(master);
        }
    }
}
