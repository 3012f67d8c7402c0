/*
 * Drives a device bootloader over a serial link or UDP. Connect sends a version request, and if no
 * valid reply comes back it asks the running application to jump into its bootloader and tries
 * again with more retries. EraseProgram and RunApplication each reconnect before sending their
 * single command. UploadApplication checks a signed hex file, then hands its records to a
 * background thread that erases the device and streams them in chunks. Every request and reply is
 * a SOH…EOT frame holding a command byte, a payload and two CRC bytes, with DLE escaping;
 * PrepareMessage builds these frames and ExtractData parses them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.IO;

namespace JalviRio.ZalveRex.Bootloader
{
    public class Bootloader : IDisposable
    {
        /// <summary>
        /// Frame markers: SOH opens a frame and EOT closes it. DLE goes before any content or CRC
        /// byte that equals one of these three.
        /// </summary>
        const byte SOH = 0x01;
        const byte EOT = 0x04;
        const byte DLE = 0x10;
        /// <summary>
        /// Over the network the bootloader protocol always uses this port. The port given to the
        /// constructor is passed only to GoToBootloader.
        /// </summary>
        const int BOOTLOADER_PORT = 6234;

        string Address { get; set; }
        int Port { get; set; }
        bool Uart { get; set; }

        public DeviceType DeviceType { get; private set; }
        public VersionInfo Version { get; private set; }

        Connectors.IConnector Device { get; set; }
        /// <summary>
        /// Number of extra attempts Connect makes after its first send: 0 before any Connect, 1
        /// after Reset, and 10 while retrying after the jump to the bootloader.
        /// </summary>
        int Retry { get; set; }
        /// <summary>
        /// Set once Connect has tried the jump to the bootloader, so a reconnect that fails returns
        /// false instead of recursing again.
        /// </summary>
        bool HasRetried { get; set; }
        Thread UploadThread { get; set; }

        public Bootloader(string addressOrCom, int portOrBaud, bool isUart = false)
        {
            this.Address = addressOrCom;
            this.Port = portOrBaud;
            this.Uart = isUart;
            this.Version = new VersionInfo() { MajorVersion = 0, MinorVersion = 0 };
        }

        /// <summary>
        /// Builds the connector only when none exists, so commands issued after Connect reuse the
        /// same link.
        /// </summary>
        void CreateClient()
        {
            if (this.Device == null)
                this.Device = this.Uart ? (Connectors.IConnector)new Connectors.UARTConnector(this.Address, this.Port) :
                    new Connectors.TCPConnector(this.Address, BOOTLOADER_PORT);
        }

        /// <summary>
        /// Restores retry state when a connect attempt finishes, so the next Connect allows one
        /// retry and may try the jump again.
        /// </summary>
        void Reset()
        {
            this.Retry = 1;
            this.HasRetried = false;
        }

        /// <summary>
        /// Returns true once a valid version reply is parsed. After unframing, that reply must hold
        /// six bytes, four data bytes plus two CRC bytes, with byte 1 the device type and bytes 2
        /// and 3 the major and minor version. If there is no reply, it sends the jump request once,
        /// waits 500 ms and recurses with ten retries. If that also fails, the connector is closed
        /// and dropped and false is returned. A malformed reply throws InvalidProgramException.
        /// </summary>
        public bool Connect()
        {
            CreateClient();

            // send version command to find device 
            var cmdBytes = this.PrepareMessage(CommandType.VERSION);
            try
            {
                var dataArr = new byte[] { };
                // Each attempt waits 200 ms, and only the failure of the last attempt is rethrown.
                for (int i = 0; i <= Retry; i++) // handles re-try until timeout 
                {
                    try
                    {
                        this.Device.Send(cmdBytes, cmdBytes.Length);
                        this.Device.ReceiveTimeout = 200;
                        dataArr = this.Device.Receive();
                        break;
                    }
                    catch (Exception ex) { if (i == this.Retry) throw ex; }
                }

                // extract data from incoming message, extract version
                var dataBytes = ExtractData(dataArr);

                // ExtractData yields an empty array when no frame passes its CRC check, and that
                // case also ends here. The device name in the message comes from any earlier
                // connect, because this reply has not been parsed yet.
                if (dataBytes.Length != 6)
                    throw new InvalidProgramException("Device is not valid " + Helper.GetDeviceName(this.DeviceType));

                this.DeviceType = (DeviceType)dataBytes[1];
                this.Version = new VersionInfo() { MajorVersion = dataBytes[2], MinorVersion = dataBytes[3] };

                this.Reset();
                return true;
            }
            catch (InvalidProgramException nex)
            {
                this.Reset();
                throw nex;
            }
            catch
            {
                // Any other failure, such as a receive timeout, triggers the jump to the
                // bootloader once.
                if (!HasRetried)
                {
                    this.HasRetried = true;
                    try
                    {
                        this.Device.GoToBootloader(this.Port);
                        System.Threading.Thread.Sleep(500);
                        this.Retry = 10;
                        // The recursive call sees HasRetried set, so if it fails it cleans up and
                        // returns false without another jump.
                        return this.Connect();
                    }
                    catch (InvalidProgramException nex)
                    {
                        this.Reset();
                        throw nex;
                    }
                    catch
                    {
                        this.Reset();
                    }
                }
            }

            // a later connect starts over: a new client, and the jump to the bootloader is tried again
            this.Reset();
            this.Device.Close();
            this.Device = null;
            return false;
        }

        /// <summary>
        /// Reconnects, sends the erase command and waits up to 15 s for the reply. Returns true
        /// only when the reply's first byte echoes the erase command 0xF1; any send or receive
        /// error gives false.
        /// </summary>
        public bool EraseProgram()
        {
            if (this.Connect())
            {
                if (Device == null || this.DeviceType == DeviceType.UNKNOWN)
                    throw new InvalidOperationException("Not connected to bootloader or device does not have Genius Series bootloader");

                try
                {
                    // send erase command to target device
                    var cmdBytes = this.PrepareMessage(CommandType.ERASE);
                    this.Device.Send(cmdBytes, cmdBytes.Length);
                    this.Device.ReceiveTimeout = 15000;
                    var dataArr = this.Device.Receive();

                    // process response
                    var dataBytes = ExtractData(dataArr);
                    // An empty result from ExtractData makes this index throw, and the catch turns
                    // that into false.
                    return dataBytes[0] == 0xF1;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
        public string CheckApplication(DeviceType type, string[] hexLines)
        {
            // check hex lines
            if (hexLines.Length <= 1 || !hexLines[0].StartsWith("#"))
                throw new System.IO.InvalidDataException("Hex file is not valid Genius series firmware");

            // RemoveEmptyEntries drops empty fields, so a header such as '#X::h' gives only two
            // tokens and fails the count check.
            var tokens = hexLines[0].Substring(1).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 3)
                throw new System.IO.InvalidDataException("Hex file is not signed for Genius Series device");
            if (tokens[0] != type.ToString())
                throw new System.IO.InvalidDataException("Hex file is not valid firmware for " + Helper.GetDeviceName(type));

            var hash = Helper.ComputeHash(hexLines.Skip(1).ToArray());
            if (tokens[2] != hash)
                throw new System.IO.InvalidDataException("Hex file has invalid firmware signature");

            if (hexLines.Skip(1).Any(it => !it.StartsWith(":")))
                throw new System.IO.InvalidDataException("File is not valid hex firmware");

            return tokens[1];
        }
        /// <summary>
        /// Each sender carries the data: UploadStarted gets the record count, or an Exception on
        /// failure; UploadProcess gets the number of records sent so far; UploadCompleted gets
        /// true.
        /// </summary>
        public event EventHandler UploadStarted;
        public event EventHandler UploadProcess;
        public event EventHandler UploadCompleted;

        /// <summary>
        /// Returns as soon as the upload thread starts. The header line is dropped, so only the
        /// records go to the thread. Failures before or during the upload are both reported through
        /// UploadStarted, with the exception as sender.
        /// </summary>
        public void UploadApplication(string[] hexLines)
        {
            try
            {
                if (this.Connect())
                {
                    CheckApplication(this.DeviceType, hexLines);

                    if (Device == null || this.DeviceType == DeviceType.UNKNOWN)
                        throw new InvalidOperationException("Not connected to bootloader or device does not have Genius Series bootloader");

                    UploadThread = new Thread(new ParameterizedThreadStart(hex =>
                    {
                        try { ProcessUpload(hex); }
                        catch (Exception ex)
                        {
                            // a failure on the upload thread is reported as one before it, through UploadStarted
                            if (this.UploadStarted != null)
                                this.UploadStarted(ex, new EventArgs());
                            // Clearing all three events means subscribers must attach again before
                            // the next upload.
                            this.UploadStarted = this.UploadProcess = this.UploadCompleted = null;
                        }
                    }));
                    UploadThread.Start(hexLines.Skip(1).ToArray());
                }
                else
                    throw new InvalidOperationException("Could not connect to botloader");
            }
            catch (Exception ex)
            {
                if (this.UploadStarted != null)
                    this.UploadStarted(ex, new EventArgs());
                this.UploadStarted = this.UploadProcess = this.UploadCompleted = null;
            }
        }

        /// <summary>
        /// Record count, used to turn the remaining queue length into progress.
        /// </summary>
        int UploadLength = 0;
        /// <summary>
        /// Set by the data handler when the last chunk is acknowledged and read by the polling loop
        /// on the upload thread, hence volatile.
        /// </summary>
        volatile bool Uploaded = false;
        Queue<byte[]> UploadQueue { get; set; }
        /// <summary>
        /// Runs on the upload thread. It converts each record, minus its leading ':', to bytes and
        /// queues it, announces the start, then erases the device and streams the data. Over
        /// serial, each acknowledged chunk triggers the next one from Device_DataReceived. Over the
        /// network, every chunk waits synchronously for its reply. Exceptions propagate to the
        /// thread's catch in UploadApplication.
        /// </summary>
        void ProcessUpload(object HEX)
        {
            string[] hexLines = (string[])HEX;
            UploadLength = hexLines.Length;
            UploadQueue = new Queue<byte[]>();

            // read the firmware hex to queue
            foreach (var line in hexLines)
                UploadQueue.Enqueue(Helper.ConvertFromHex(line.Substring(1)));
            Uploaded = false;

            // update upload progress to client
            if (UploadStarted != null)
                UploadStarted(hexLines.Length, new EventArgs());

            // EraseProgram calls Connect again, which reuses the existing connector.
            if (this.EraseProgram())
            {
                // erase successful, start uploading program
                Device.DiscardInBuffer();
                // Timeout for each program reply. The serial path also uses it as the allowed
                // silence between acknowledged chunks.
                Device.ReceiveTimeout = 1000;

                    // use handshake in receive data 
                if (Device is Connectors.UARTConnector)
                {
                    Device.DataReceived += new EventHandler(Device_DataReceived);

                    // Only the first chunk is sent here; Device_DataReceived sends the rest as
                    // acknowledgements arrive.
                    var data = TakeChunk(900);
                    var msg = this.PrepareMessage(CommandType.PROGRAM, data);
                    Device.Send(msg, msg.Length);


                    // wait until upload process is completed, or until a chunk stays unanswered for the receive timeout
                    int waited = 0, left = UploadQueue.Count;
                    // waited grows by 10 ms per pass while the queue length stays the same and
                    // drops to 0 when a chunk is taken. For example, a chunk acknowledged every
                    // 300 ms keeps waited below 1000. Once the last chunk is taken the queue no
                    // longer changes, so its acknowledgement must arrive within one second.
                    while (Uploaded == false && waited < Device.ReceiveTimeout)
                    {
                        Thread.Sleep(10);
                        waited = left == UploadQueue.Count ? waited + 10 : 0;
                        left = UploadQueue.Count;
                    }

                    Device.DiscardInBuffer();
                    // Removal with a new delegate works because delegates to the same method and
                    // target compare equal.
                    Device.DataReceived -= new EventHandler(Device_DataReceived);
                    if (Uploaded == false)
                        throw new TimeoutException("Device did not take program data");

                    // clean up and invoke completed event
                    if (UploadCompleted != null)
                        UploadCompleted(true, new EventArgs());
                    this.UploadStarted = this.UploadProcess = this.UploadCompleted = null;
                }
                else
                {
                    // Each pass takes about 250 bytes of whole records, sends them and blocks on
                    // Receive. A timeout exception ends the upload through the thread's catch.
                    while (UploadQueue.Count > 0)
                    {
                        var data = TakeChunk(250);
                        var msg = this.PrepareMessage(CommandType.PROGRAM, data);
                        Device.Send(msg, msg.Length);

                        // get response from device if success 
                        byte[] dataBytes = this.Device.Receive();
                        var dataArr = ExtractData(dataBytes);

                        Console.WriteLine(dataBytes.Length + (dataBytes.Length != 5 ? " ---------------------------------" : ""));
                        // FirstOrDefault gives 0 for an empty reply, so a frame that failed its
                        // CRC check also counts as refused.
                        if (dataArr.FirstOrDefault() != 0xF2)
                            throw new InvalidDataException("Device refused program data");

                        // update upload progress to client
                        if (UploadProcess != null)
                            UploadProcess(UploadLength - UploadQueue.Count, new EventArgs());
                    }

                    Device.DiscardInBuffer();
                    // clean up and invoke completed event
                    if (UploadCompleted != null)
                        UploadCompleted(true, new EventArgs());
                    this.UploadStarted = this.UploadProcess = this.UploadCompleted = null;
                }
            }
            else
                throw new InvalidOperationException("Could not erase program");
        }

        // event handler to continue upload process with handshake
        void Device_DataReceived(object sender, EventArgs e)
        {
            // The connector passes the received bytes as the sender. Each acknowledged chunk
            // reports progress and sends the next chunk; the final acknowledgement, with the queue
            // already empty, sets Uploaded.
            byte[] dataBytes = sender as byte[];
            var dataArr = this.ExtractData(dataBytes);

            Console.WriteLine(dataBytes.Length + (dataBytes.Length != 5 ? " ---------------------------------" : ""));
            if (dataArr.FirstOrDefault() != 0xF2)
                return; // refused: no further chunk is sent, and the upload thread times out

            if (UploadProcess != null)
                UploadProcess(UploadLength - UploadQueue.Count, new EventArgs());

            if (UploadQueue.Count > 0)
            {
                var data = TakeChunk(900);
                var msg = this.PrepareMessage(CommandType.PROGRAM, data);
                Device.Send(msg, msg.Length);
            }
            else
                Uploaded = true;
        }
        /// <summary>
        /// Dequeues whole records until the total reaches maxLen, so records are never split and a
        /// chunk can overshoot by less than one record. With 16-byte records and maxLen 900, 56
        /// records give 896 bytes, still below the limit, so a 57th is added for 912. An empty
        /// queue gives an empty array.
        /// </summary>
        byte[] TakeChunk(int maxLen = 900)
        {
            List<byte> data = new List<byte>();
            while (UploadQueue.Count > 0 && data.Count < maxLen)
            {
                var lineData = UploadQueue.Dequeue();
                data.AddRange(lineData);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Reconnects, sends the run command without waiting for a reply, and closes the link while
        /// ignoring close errors.
        /// </summary>
        public void RunApplication()
        {
            if (this.Connect())
            {
                if (Device == null || this.DeviceType == DeviceType.UNKNOWN)
                    throw new InvalidOperationException("Not connected to bootloader or device does not have Genius Series bootloader");

                var msg = this.PrepareMessage(CommandType.RUN);
                Device.Send(msg, msg.Length);
                try { Device.Close(); }
                catch { }
            }
            else
                throw new InvalidOperationException("Could not connect to botloader");
        }

        /// <summary>
        /// Builds a frame from the command byte (0xF0 version, 0xF1 erase, 0xF2 program followed by
        /// the byte array in args[0], 0xF4 run) and the CRC of those bytes, low byte first. All of
        /// it is escaped and wrapped in SOH and EOT.
        /// </summary>
        private byte[] PrepareMessage(CommandType commandType, params object[] args)
        {
            List<byte> bytes = new List<byte>();

            switch (commandType)
            {
                case CommandType.VERSION:
                    bytes.Add(0xF0);
                    break;
                case CommandType.ERASE:
                    bytes.Add(0xF1);
                    break;
                case CommandType.PROGRAM:
                    bytes.Add(0xF2);
                    bytes.AddRange((byte[])args[0]);
                    break;
                case CommandType.RUN:
                    bytes.Add(0xF4);
                    break;
                default:
                    throw new Exception("Command not implemented");
            }

            var crc = Helper.ComputeCRC(bytes.ToArray());

            bytes.Add((byte)crc);
            bytes.Add((byte)(crc >> 8));

            // add escapes for special characters to the message
            List<byte> dataBytes = new List<byte>();
            dataBytes.Add(SOH);
            foreach (var b in bytes)
            {
                // The CRC bytes are escaped too; for example, a low CRC byte of 0x04 goes out as
                // 0x10 0x04.
                if (b == EOT || b == SOH || b == DLE)
                    dataBytes.Add(DLE); // add escape before 
                dataBytes.Add(b);
            }
            dataBytes.Add(EOT);
            return dataBytes.ToArray();
        }
        /// <summary>
        /// Scans a received buffer for the first frame whose last two bytes, low byte first, equal
        /// the CRC of the bytes before them. It returns that frame's content including the two CRC
        /// bytes, which the callers' length checks count. An unescaped SOH discards what was
        /// collected, so a later start takes over.
        /// </summary>
        private byte[] ExtractData(byte[] dataArr)
        {
            List<byte> data = new List<byte>();
            bool escaping = false;

            foreach (var b in dataArr)
            {
                switch (b)
                {
                    case SOH: // start 
                        if (escaping)
                        {
                            data.Add(b);
                            escaping = false;
                        }
                        else
                            data = new List<byte>();
                        break;
                    case EOT: // end 
                        if (escaping)
                        {
                            data.Add(b);
                            escaping = false;
                        }
                        else
                        {
                            if (data.Count > 1)
                            {
                                ushort crc = (ushort)(data[data.Count - 2] & 0xff);
                                crc = (ushort)(crc | ((ushort)(data[data.Count - 1] << 8) & 0xff00));

                                // data.Count > 2 requires at least one byte ahead of the CRC.
                                if (Helper.ComputeCRC(data.ToArray(), data.Count - 2) == crc && data.Count > 2)
                                {
                                    return data.ToArray();
                                }
                            }
                        }
                        break;
                    case DLE: // escape flag
                        if (escaping == true)
                        {
                            data.Add(b);
                            escaping = false;
                        }
                        else
                            escaping = true;
                        break;
                    default:
                        data.Add(b);
                        // A DLE followed by an ordinary byte yields just that byte.
                        escaping = false;
                        break;
                }
            }

            // no message with a valid CRC
            return new byte[0];
        }

        /// <summary>
        /// Can be called repeatedly; after the first call Device is null and nothing happens.
        /// </summary>
        public void Dispose()
        {
            if (this.Device != null)
            {
                try
                {
                    this.Device.Close();
                }
                catch { }
                this.Device = null;
            }
        }
    }
}
