// Stand-in for the virtual serial port driver, not part of the product, with only the members that
// VirtualPort calls. Each port is a pseudo-terminal in raw mode whose client end is linked at
// /tmp/<port name, spaces as '_'> (e.g. /tmp/Radio_1), printed on the console, so any serial program
// can open it. A pseudo-terminal has no modem lines: this stand-in cannot report a client's RTS, and
// RtsChanged is never raised.
using System;
using System.Threading;
using Stubs;

namespace VirtualSerial
{
    class VirtualSerialPort
    {
        readonly PseudoTerminal terminal;
        readonly Thread reader;
        volatile bool open = true;

        /// <summary>
        /// Raised on the port's own thread with the bytes a client wrote.
        /// </summary>
        public event Action<byte[]> DataWritten;
        public event Action<bool> RtsChanged { add { } remove { } }

        public VirtualSerialPort(string name)
        {
            terminal = new PseudoTerminal("/tmp/" + name.Replace(' ', '_'));
            Console.WriteLine("Virtual port " + name + ": " + terminal.LinkPath);
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }
        void Read()
        {
            var buffer = new byte[4096];
            while (open)
            {
                int count = terminal.Read(buffer, 200);
                var handler = DataWritten;
                if (count > 0 && handler != null)
                {
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    handler(data);
                }
            }
        }
        public void Write(byte[] data)
        {
            terminal.Write(data);
        }
        public void Close()
        {
            open = false;
            reader.Join();
            terminal.Dispose();
        }
    }
}
