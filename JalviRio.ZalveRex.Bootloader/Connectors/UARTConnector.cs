/*
 * A serial-port transport in which each message runs up to an EOT byte that no escaping DLE
 * precedes. Receive reads one such message and blocks while doing so. The first DataReceived
 * subscriber starts a background thread that polls the port and passes each message to the
 * handlers. That thread stops once no handlers remain or the port is closed. GoToBootloader
 * changes the baud rate, sends "|U" and discards three reply bytes.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    class UARTConnector : IConnector
    {
        const byte EOT = 0x04;
        const byte DLE = 0x10;

        SerialPort Port { get; set; }
        Thread ReadThread { get; set; }
        EventHandler dataReceived;

        /// <summary>
        /// Raised with each received message (a byte[]) as sender while it has a subscriber. The
        /// connector reads on its own thread, since SerialPort.DataReceived is not raised everywhere.
        /// </summary>
        public event EventHandler DataReceived
        {
            add
            {
                lock (this)
                {
                    dataReceived += value;
                    // A thread starts only when none is alive, so subscribing after the old thread
                    // has ended restarts reading.
                    if (ReadThread == null || !ReadThread.IsAlive)
                    {
                        ReadThread = new Thread(ReadMessages) { IsBackground = true };
                        ReadThread.Start();
                    }
                }
            }
            remove { lock (this) dataReceived -= value; }
        }

        public int ReceiveTimeout
        {
            get { return Port.ReadTimeout; }
            set { Port.ReadTimeout = value; }
        }

        public UARTConnector(string com, int baud)
        {
            Port = new SerialPort(com, baud);
            Port.Open();
        }
        public int Send(byte[] data, int length)
        {
            Port.Write(data, 0, length);
            return length;
        }
        /// <summary>
        /// Reads one message up to its unescaped EOT.
        /// </summary>
        public byte[] Receive()
        {
            var message = new List<byte>();
            // DLE escapes only the next byte. In 10 04, the 04 stays as data. In 10 10 04, the
            // second DLE is itself escaped, so the message ends at 04.
            bool escaping = false;
            while (true)
            {
                // ReadByte waits up to ReadTimeout and then throws TimeoutException, which drops
                // the partial message in this local list.
                byte b = (byte)Port.ReadByte();
                message.Add(b);
                if (b == EOT && !escaping)
                    return message.ToArray();
                escaping = b == DLE && !escaping;
            }
        }
        void ReadMessages()
        {
            while (dataReceived != null && Port.IsOpen)
            {
                // A timeout mid-message loses the bytes read so far and the loop continues; any
                // other exception ends the thread.
                try
                {
                    // Sleeping 10 ms when nothing is buffered keeps the loop re-checking its exit
                    // condition instead of blocking inside ReadByte.
                    if (Port.BytesToRead == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    var message = Receive();
                    // The delegate is copied so that a concurrent remove cannot leave it null
                    // between the check and the call.
                    var handler = dataReceived;
                    if (handler != null)
                        handler(message, new EventArgs());
                }
                catch (TimeoutException) { }
                catch { return; }
            }
        }
        public void GoToBootloader(int port)
        {
            // The port argument is applied as the new baud rate before "|U" is written.
            Port.BaudRate = port;
            var data = Encoding.UTF8.GetBytes("|U");
            Port.Write(data, 0, data.Length);

            int timeout = Port.ReadTimeout;
            // The three reply bytes are discarded under a 2000 ms timeout; if fewer arrive,
            // TimeoutException leaves this method, and finally restores the caller's timeout
            // either way.
            Port.ReadTimeout = 2000;
            try
            {
                for (int i = 0; i < 3; i++)
                    Port.ReadByte();
            }
            finally { Port.ReadTimeout = timeout; }
        }
        public void Close()
        {
            Port.Close();
        }
        public void DiscardInBuffer()
        {
            Port.DiscardInBuffer();
        }
    }
}
