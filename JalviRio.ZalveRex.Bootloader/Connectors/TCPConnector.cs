/*
 * Carries the bootloader protocol over UDP to a fixed address and port, and opens a short-lived
 * TCP connection only to ask the running application to switch to its bootloader.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    class TCPConnector : IConnector
    {


        #region IConnector Members
        /// <summary>
        /// Never raised by this class, so callers over the network read replies with Receive.
        /// </summary>
        public event EventHandler DataReceived;
        #region UDP & TCP Hybrid
        UdpClient UDPClient { get; set; }
        TcpClient TCPClient { get; set; }
        string Address { get; set; }
        int Port { get; set; }

        /// <summary>
        /// Milliseconds on the UDP socket; a Receive that waits longer throws SocketException.
        /// </summary>
        public int ReceiveTimeout
        {
            get { return UDPClient.Client.ReceiveTimeout; }
            set { this.UDPClient.Client.ReceiveTimeout = value; }
        }

        private System.Net.IPEndPoint _client;
        public System.Net.IPEndPoint Client
        {
            get { return _client; }
            set { _client = value; }
        }

        /// <summary>
        /// The address must be an IP literal, because IPAddress.Parse does not resolve host names.
        /// Connecting the UDP socket fixes the destination for Send.
        /// </summary>
        public TCPConnector(string address, int port)
        {
            this.Address = address;
            this.Port = port;

            this.UDPClient = new UdpClient();
            this.UDPClient.Connect(new IPEndPoint(IPAddress.Parse(address), port));
        }
        public int Send(byte[] data, int length)
        {
            return this.UDPClient.Send(data, length);
        }
        public byte[] Receive()
        {
            // Client is reset before each receive and afterwards holds the sender of the datagram.
            Client = new IPEndPoint(IPAddress.Any, 0);
            return this.UDPClient.Receive(ref this._client);
        }
        /// <summary>
        /// Opens TCP to the given port, sends the bytes of "|U" and waits up to two seconds for up
        /// to three reply bytes. A timeout or refused connection propagates after both sockets are
        /// closed.
        /// </summary>
        public void GoToBootloader(int port)
        {
            this.TCPClient = new TcpClient();
            try
            {
                this.TCPClient.Connect(new IPEndPoint(IPAddress.Parse(Address), port));

                var data = Encoding.UTF8.GetBytes("|U");

                this.TCPClient.Client.Send(data);
                this.TCPClient.ReceiveTimeout = 2000;
                this.TCPClient.Client.Receive(new byte[3]);
            }
            finally
            {
                this.TCPClient.Client.Close();
                this.TCPClient.Close();
            }
        }
        public void Close()
        {
            try { this.UDPClient.Client.Close(); }
            catch { }
            try { this.UDPClient.Close(); }
            catch { }
        }

        /// <summary>
        /// Does nothing over UDP.
        /// </summary>
        public void DiscardInBuffer()
        {
        }
        #endregion
        #endregion
    }
}
