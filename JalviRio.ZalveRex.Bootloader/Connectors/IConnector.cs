/*
 * Transport contract: sending bytes, receiving messages by call or event, receive timeout, buffer
 * discard, bootloader entry and closing.
 */
using System;

namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    interface IConnector
    {
        event EventHandler DataReceived;
        int ReceiveTimeout { get; set; }
        int Send(byte[] data, int length);
        byte[] Receive();
        void GoToBootloader(int port);
        void Close();
        void DiscardInBuffer();
    }
}
