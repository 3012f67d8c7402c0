using System;
using System.Windows.Forms;
using VirtualSerial;

namespace JalviRio.ZalveRex.InterfaceGenius.Classes
{
    /// <summary>
    /// One virtual serial port that client software (logging, keying, radio control) opens.
    /// </summary>
    internal class VirtualPort
    {
        Form Parent { get; set; }
        VirtualPortType Type { get; set; }
        VirtualSerialPort Port { get; set; }

        /// <summary>
        /// Raised with the bytes a client wrote (a byte[]) as sender.
        /// </summary>
        public event EventHandler DataReceived;
        /// <summary>
        /// Raised with the client's RTS level (a bool) as sender.
        /// </summary>
        public event EventHandler RTSChanged;

        public VirtualPort(Form parent, VirtualPortType type)
        {
            Parent = parent;
            Type = type;
        }
        /// <summary>
        /// Opens the port once; a client keeps it open across later calls. The events start with no
        /// subscribers, since the device subscribes again after every call.
        /// </summary>
        public void InitializePort()
        {
            DataReceived = null;
            RTSChanged = null;
            if (Port != null)
                return;
            Port = new VirtualSerialPort(Helper.GetVirtualPortName(Type));
            Port.DataWritten += data =>
            {
                var handler = DataReceived;
                if (handler != null)
                    handler(data, new EventArgs());
            };
            Port.RtsChanged += rts =>
            {
                var handler = RTSChanged;
                if (handler != null)
                    handler(rts, new EventArgs());
            };
        }
        public void WriteData(byte[] data)
        {
            if (Port != null)
                Port.Write(data);
        }
        public void ClosePort()
        {
            if (Port != null)
                Port.Close();
            Port = null;
        }
    }
}
