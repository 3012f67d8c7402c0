/*
 * Bridges a serial-attached device to four virtual ports and to UI events, running all device I/O
 * on a BackgroundWorker. Connect creates the virtual ports and starts Worker_DoWork. That method
 * opens the port and repeats a status query until a reply arrives, then subscribes to event
 * streams. After that it reads frames made of '|', a port-type character, a length byte and that
 * many payload bytes. Each frame is forwarded to the matching virtual port, parsed into status
 * properties, or both, and changes reach Worker_ProgressChanged as numbered progress codes so
 * events fire on the worker's synchronization context. Every port write, whether from the worker,
 * the virtual ports or the public commands, is made under WriteLock, and any failure closes the
 * port, reports a disconnect and retries until the worker is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;

namespace JalviRio.ZalveRex.InterfaceGenius.Classes
{
    /// <summary>
    /// Properties with private setters are written both on the worker thread (status replies) and
    /// in Worker_ProgressChanged (RX, TX, PTT, speeds), and are read by callers for display.
    /// </summary>
    public class Device
    {
        #region Events
        /// <summary>
        /// Handlers get a value in the sender slot rather than always the Device:
        /// OnConnectedChanged gets the Connected flag, OnCW_WPMChanged the speed, OnModeChanged the
        /// mode, and the RX, TX and PTT events the parsed reply. ResetStates raises most of them
        /// with a null sender.
        /// </summary>
        internal event EventHandler OnConnectedChanged;
        internal event EventHandler OnConfigurationLoaded;
        internal event EventHandler OnCW_WPMChanged;
        internal event EventHandler OnRXChanged;
        internal event EventHandler OnTXChanged;
        internal event EventHandler OnPTTChanged;
        internal event EventHandler OnProfileChanged;
        internal event EventHandler OnFreqChanged;
        internal event EventHandler OnModeChanged;
        #endregion

        /// <summary>
        /// Runs Worker_DoWork; it is created once in the constructor and started by Connect, or
        /// again by Worker_RunWorkerCompleted when Restarting is set.
        /// </summary>
        BackgroundWorker Worker
        {
            get;
            set;
        }
        /// <summary>
        /// Handed to every VirtualPort built in CreateVirtualPorts.
        /// </summary>
        Form Parent
        {
            get;
            set;
        }
        /// <summary>
        /// The worker may replace this with the first port DeviceEnumerator finds when the
        /// configured name is not present; Restart also sets it.
        /// </summary>
        public string PortName { get; private set; }
        int BaudRate { get; set; }
        /// <summary>
        /// Time of the last frequency query. It stays null until the first status reply initializes
        /// the device; after that the read loop sends '?F' again once more than two seconds have
        /// passed.
        /// </summary>
        DateTime? FreqQueue { get; set; }
        /// <summary>
        /// Replaced by a new SerialPort on every pass of the reconnect loop.
        /// </summary>
        SerialPort Port { get; set; }
        /// <summary>
        /// Set true only on the worker thread once a frame arrives on a fresh connection, and false
        /// at the end of every pass.
        /// </summary>
        public bool Connected { get; private set; }

        public bool PTT { get; private set; }
        /// <summary>
        /// Active transmit side parsed from 'TX' event replies, 0 after ResetStates; it decides
        /// whether a speed update belongs to WK1 or WK2.
        /// </summary>
        public int TX { get; private set; }
        /// <summary>
        /// RX1, RX2 and RX_Invert are derived together from the RX reply string in case 41 of
        /// Worker_ProgressChanged.
        /// </summary>
        public bool RX1 { get; private set; }
        public bool RX2 { get; private set; }
        public bool RX_Invert { get; private set; }
        /// <summary>
        /// Local_IP, Local_Mask, Remote_IP and both port numbers come from the 'N' status reply.
        /// </summary>
        public IPAddress Local_IP
        {
            get;
            private set;
        }
        public IPAddress Local_Mask
        {
            get;
            private set;
        }
        public IPAddress Remote_IP
        {
            get;
            private set;
        }
        public int ControlPort
        {
            get;
            private set;
        }
        public int StreamPort
        {
            get;
            private set;
        }
        /// <summary>
        /// Filled from the 'C' status reply.
        /// </summary>
        public RadioParameters RadioParameters
        {
            get;
            private set;
        }
        /// <summary>
        /// Both frequencies are refreshed from each 'F' reply, both after the init queries and by
        /// the two-second polling.
        /// </summary>
        public decimal Radio1Freq
        {
            get;
            private set;
        }
        public decimal Radio2Freq
        {
            get;
            private set;
        }
        /// <summary>
        /// Speed values per transmit side, from the 'W' reply or WinKey speed bytes; ResetStates
        /// sets both to 0.
        /// </summary>
        public int WK1
        {
            get;
            private set;
        }
        public int WK2
        {
            get;
            private set;
        }

        /// <summary>
        /// Set to -1 by ResetStates; otherwise it comes from the 'P' reply or from SwitchProfile.
        /// </summary>
        public int Profile
        {
            get;
            private set;
        }
        public int Mode
        {
            get;
            private set;
        }
        /// <summary>
        /// Two big-endian bytes from the 'T' reply, e.g. 0x01 then 0x2C gives 300.
        /// </summary>
        public int PTTDelay
        {
            get;
            private set;
        }
        /// <summary>
        /// Set by Restart so that Worker_RunWorkerCompleted starts a new worker instead of leaving
        /// it stopped.
        /// </summary>
        bool Restarting { get; set; }
        /// <summary>
        /// One virtual port per VirtualPortType key, built once and kept across restarts.
        /// </summary>
        internal Dictionary<VirtualPortType, VirtualPort> VirtualPorts { get; set; }

        object ReadLock = new object();
        /// <summary>
        /// Every Port.Write in this class happens while this lock is held, and the reader also
        /// holds it while consuming a frame, so outgoing frames are never interleaved with each
        /// other or with a frame read.
        /// </summary>
        object WriteLock = new object();
        /// <summary>
        /// True once the subscription frames and the initial RX/TX queries have been sent for the
        /// current handshake.
        /// </summary>
        bool Subscribed = false;
        /// <summary>
        /// True after a port type '1' frame triggered the full set of status queries; while false,
        /// an idle reader sends '??' every 100 ms.
        /// </summary>
        bool Initialized = false;

        /// <summary>
        /// Only stores settings and wires the worker handlers; no port is opened until Connect.
        /// </summary>
        public Device(Form parent, string portName, int baudRate)
        {
            Parent = parent;
            PortName = portName;
            BaudRate = baudRate;

            Worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            Worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            Worker.ProgressChanged += new ProgressChangedEventHandler(Worker_ProgressChanged);
            Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);

        }
        /// <summary>
        /// The dictionary is built only on the first call, but InitializeVirtualPorts runs on every
        /// call, including the one made on restart.
        /// </summary>
        internal void CreateVirtualPorts()
        {
            if (VirtualPorts == null)
            {
                VirtualPorts = new Dictionary<VirtualPortType, VirtualPort>();
                VirtualPorts.Add(VirtualPortType.OTRSP, new VirtualPort(Parent, VirtualPortType.OTRSP));
                VirtualPorts.Add(VirtualPortType.WinKey, new VirtualPort(Parent, VirtualPortType.WinKey));
                VirtualPorts.Add(VirtualPortType.CAT1, new VirtualPort(Parent, VirtualPortType.CAT1));
                VirtualPorts.Add(VirtualPortType.CAT2, new VirtualPort(Parent, VirtualPortType.CAT2));
            }

            InitializeVirtualPorts();
        }
        /// <summary>
        /// DoEvents lets pending UI messages run after the virtual ports are set up and before the
        /// worker starts. RunWorkerAsync requires that the worker is not already busy.
        /// </summary>
        public void Connect()
        {
            CreateVirtualPorts();
            Application.DoEvents();
            Worker.RunWorkerAsync();
        }
        /// <summary>
        /// Only requests cancellation. The loops see CancellationPending, the finally block reports
        /// -1, and because Restarting stays false the completed handler does not start the worker
        /// again.
        /// </summary>
        public void Disconnect()
        {
            Worker.CancelAsync();
        }
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reconnect loop: each pass opens the port and runs the read loop until an exception
            // or cancellation ends it.
            while (!Worker.CancellationPending)
            {
                try
                {
                    #region init port
                    string[] devices = SerialPort.GetPortNames();
                    // When the configured port is missing, the next pass tries the first port from
                    // DeviceEnumerator, and the throw sends this pass to the two-second retry.
                    if (!devices.Contains(PortName))
                    {
                        var deviceEnum = new DeviceEnumerator();
                        PortName = deviceEnum.Ports.FirstOrDefault() ?? PortName;
                        throw new Exception("Device not connected...trying to reconnect on " + PortName + "!");
                    }
                    // A one-second ReadTimeout bounds each ReadByte while a frame is being read.
                    Port = new SerialPort(PortName, BaudRate) { ReadTimeout = 1000 };
                    Port.Open();

                    // On a fresh connection, stale bytes are discarded and the handshake flags are
                    // cleared so the status query is sent again.
                    if (!Connected)
                    {
                        Port.DiscardInBuffer();
                        Port.DiscardOutBuffer();
                        Initialized = false;
                        Subscribed = false;
                    }
                    Thread.Sleep(100);
                    byte[] data = new byte[] { };
                    #endregion
                    #region Read Loop
                    // portType and length keep the header of the last frame read, and data holds
                    // its payload for the parser below.
                    char portType = (char)0;
                    int length = 0;
                    while (!Worker.CancellationPending)
                    {
                        bool frameRead = false;
                        // Alternates a periodic send with reading at most one frame, until a
                        // complete frame is in data or cancellation is requested.
                        while (!frameRead && !Worker.CancellationPending)
                        {
                            #region Send Data

                            try
                            {
                                // Frequency polling runs only after initialization and never while
                                // PTT is on; e.g. with the last poll at t=0, the next '?F' goes
                                // out on the first pass after t=2 s.
                                if (Initialized && !PTT && FreqQueue.HasValue && (DateTime.Now - FreqQueue.Value).TotalSeconds > 2)
                                {

                                    FreqQueue = DateTime.Now;
                                    try
                                    {
                                        Monitor.Enter(WriteLock);
                                        // Outgoing frames use the incoming layout: '|', port type
                                        // '1', length byte 2, then the two payload characters
                                        // '?F'.
                                        Port.Write("|1" + (char)0x02 + "?F");
                                    }
                                    finally
                                    {
                                        Monitor.PulseAll(WriteLock);
                                        Monitor.Exit(WriteLock);
                                    }
                                    Thread.Sleep(1);
                                }
                            }
                            catch
                            {
                                throw new Exception("Not available");
                            }
                            #endregion
                            #region Read Data
                            try
                            {
                                // The lock is taken and a frame read only when bytes are waiting;
                                // otherwise the loop sleeps or sends the status query.
                                if (Port.BytesToRead > 0)
                                {
                                    try
                                    {
                                        Monitor.Enter(WriteLock);
                                        int buff = Port.ReadByte();
                                        switch (buff)
                                        {
                                            // A '|' starts a frame: next come the port type, the
                                            // length, then exactly that many payload bytes. E.g.
                                            // '|', '1', 0x02, 'P', 0x01 gives portType '1' and
                                            // data {0x50, 0x01}.
                                            case 0x7C://|
                                                portType = (char)Port.ReadByte();
                                                length = Port.ReadByte();
                                                // A length byte equal to '|' means the header is
                                                // treated as a resync marker. continue goes back to
                                                // the frame loop without setting frameRead, and the
                                                // finally still releases the lock.
                                                if (length == 0x7C)//|
                                                {
                                                    continue;
                                                }
                                                data = new byte[length];
                                                for (int i = 0; i < length; i++)
                                                    data[i] = (byte)Port.ReadByte();
                                                frameRead = true;
                                                break;
                                            // Bytes outside a frame are written to the console and
                                            // dropped, so the reader skips ahead to the next '|'.
                                            default:
                                                Console.Write(buff);
                                                break;

                                        }
                                    }
                                    catch (TimeoutException tex)
                                    {
                                        // A timeout inside a frame is swallowed unless
                                        // cancellation is pending; frameRead stays false, so the
                                        // partial frame is dropped and scanning resumes.
                                        if (Worker.CancellationPending)
                                            throw tex;
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                    finally
                                    {
                                        Monitor.PulseAll(WriteLock);
                                        Monitor.Exit(WriteLock);
                                    }
                                }
                                else
                                {
                                    // While idle and not yet initialized, the '??' status query
                                    // repeats every 100 ms until a port type '1' frame comes back.
                                    if (!Initialized)
                                    {
                                        try
                                        {
                                            Monitor.Enter(WriteLock);
                                            this.Port.Write("|1" + (char)0x02 + "??");
                                        }
                                        finally
                                        {
                                            Monitor.PulseAll(WriteLock);
                                            Monitor.Exit(WriteLock);
                                        }
                                        Thread.Sleep(100);
                                    }
                                    else
                                        Thread.Sleep(5);
                                }
                            }


                            catch
                            {
                                throw new Exception("Something went wrong");
                            }
                            #endregion
                        }
                        // Cancellation during the frame loop ends the read loop before data is
                        // parsed.
                        if (Worker.CancellationPending)
                        {
                            break;
                        }
                        #region Set PortStates
                        // The first status frame sends the queries N, C, M, T, F, W and P; the
                        // case '1' parser below handles replies that begin with the same letters.
                        // Setting FreqQueue starts the two-second frequency polling.
                        if (!Initialized && portType == '1') // init all settings
                        {
                            this.Initialized = true;
                            try
                            {
                                Monitor.Enter(WriteLock);
                                this.Port.Write("|1" + (char)0x02 + "?N");
                                Thread.Sleep(5);
                                this.Port.Write("|1" + (char)0x02 + "?C");
                                Thread.Sleep(5);
                                this.Port.Write("|1" + (char)0x02 + "?M");
                                Thread.Sleep(5);
                                this.Port.Write("|1" + (char)0x02 + "?T");
                                Thread.Sleep(5);
                                this.Port.Write("|1" + (char)0x02 + "?F");
                                Thread.Sleep(5);
                                this.Port.Write("|1" + (char)0x02 + "?W");
                                Thread.Sleep(5);
                                this.Port.Write("|1" + (char)0x02 + "?P");
                                Thread.Sleep(5);
                            }
                            finally
                            {
                                Monitor.Exit(WriteLock);
                            }
                            FreqQueue = DateTime.Now;
                        }
                        else if (!Connected)
                        {
                            // The first frame that does not trigger initialization marks the link
                            // live and reports code 0. Because it clears Initialized and
                            // Subscribed, the idle '??' poll and the next type '1' frame repeat
                            // the handshake for this connection.
                            Port.DiscardInBuffer();
                            Port.DiscardOutBuffer();
                            Connected = true;
                            Initialized = false;
                            Subscribed = false;
                            Worker.ReportProgress(0);
                        }
                        // Subscription runs once per handshake, right after the init branch or the
                        // connect branch above.
                        if (!Subscribed)
                        {
                            Subscribed = true;
                            try
                            {
                                Monitor.Enter(WriteLock);
                                // Two frames for port type '2', with payloads 0x00 0x02 and 0x07;
                                // the length byte again counts only the payload.
                                this.Port.Write("|2" + (char)0x02 + (char)0x00 + (char)0x02);
                                this.Port.Write("|2" + (char)0x01 + (char)0x07);
                                Thread.Sleep(5);
                                // subscribe to Ports
                                Port.Write("|4" + (char)0x05 + "ERX1\r");
                                Thread.Sleep(5);
                                Port.Write("|4" + (char)0x05 + "ETX1\r");
                                Thread.Sleep(5);
                                // Port type '4' commands end in a carriage return that the length
                                // byte includes, e.g. 'ECR01\r' is six bytes.
                                Port.Write("|4" + (char)0x06 + "ECR01\r");
                                Thread.Sleep(5);

                                // get Initial Values
                                Port.Write("|4" + (char)0x04 + "?RX\r");
                                Thread.Sleep(5);
                                Port.Write("|4" + (char)0x04 + "?TX\r");
                                Thread.Sleep(5);
                            }
                            finally
                            {
                                Monitor.Exit(WriteLock);
                            }
                        }
                        #endregion
                        #region Parse
                        // Dispatch on the frame's port type. Payloads for types '2', '3', '4' and
                        // '5' are forwarded to their virtual port; type '1' is parsed locally.
                        switch (portType)
                        {
                            #region WinKey
                            case '2'://Winkey
                                // A single byte from 128 to 168 is reported as a speed equal to
                                // the byte minus 108, e.g. 140 becomes 32. The byte is still
                                // passed on to the WinKey port.
                                if (data.Length == 1 && data[0] >= 128 && data[0] <= 168)
                                {
                                    Console.WriteLine("CW SPEED: " + data[0]);
                                    Worker.ReportProgress(2, data[0] - 108);
                                }
                                VirtualPorts[VirtualPortType.WinKey].WriteData(data);
                                break;
                            #endregion
                            #region CAT1
                            case '3':
                                VirtualPorts[VirtualPortType.CAT1].WriteData(data);
                                break;
                            #endregion
                            #region Events
                            case '4':
                                // The payload may start with '$' (36). The next two characters
                                // name the reply, and the rest, without its last byte, is the
                                // value. E.g. '$RX2\r' (5 bytes) gives offset 1, type 'RX' and
                                // Take(5 - 4) = 1, so the value is '2'.
                                int offset = data[0] == 36 ? 1 : 0;
                                string type = Encoding.Default.GetString(data.Skip(offset).Take(2).ToArray());
                                string returnValue = Encoding.Default.GetString(data.Skip(offset + 2).Take(data.Length - (offset + 3)).ToArray());
                                switch (type)
                                {
                                    case "RX":
                                        Console.WriteLine("RX " + returnValue);
                                        Worker.ReportProgress(41, returnValue);
                                        break;
                                    case "TX":
                                        Console.WriteLine("TX " + returnValue);
                                        Worker.ReportProgress(42, returnValue);
                                        break;
                                    case "CR":
                                        // A CR value of 1 means PTT on and any other number means
                                        // off; a non-numeric value throws into the outer retry
                                        // path.
                                        Console.WriteLine("PTT " + ((int.Parse(returnValue) == 1).ToString()));
                                        Worker.ReportProgress(43, int.Parse(returnValue) == 1);
                                        break;
                                    default:
                                        Console.WriteLine(Encoding.Default.GetString(data.ToArray()));
                                        break;
                                }
                                // Every event frame is also forwarded to the OTRSP port, whatever
                                // its type.
                                VirtualPorts[VirtualPortType.OTRSP].WriteData(data);
                                break;
                            #endregion
                            #region CAT2
                            case '5':
                                VirtualPorts[VirtualPortType.CAT2].WriteData(data);
                                break;
                            #endregion
                            #region Status Reply
                            // Status replies are keyed by their first payload byte; an empty
                            // payload makes data[0] throw and ends this connection pass.
                            case '1':  // Handle got status because we connect here
                                {
                                    if (data[0] == 0x3F)//?
                                    {
                                        // A '?' reply ends here without reporting configuration
                                        // loaded.
                                        break;
                                    }
                                    else if (data[0] == 0x4E) // N network            
                                    {
                                        // Bytes 1-12 hold three IPv4 addresses in order. The ports
                                        // are big-endian byte pairs, e.g. data[13]=0x1F and
                                        // data[14]=0x90 give 8080.
                                        Local_IP = new IPAddress(data.Skip(1).Take(4).ToArray());
                                        Local_Mask = new IPAddress(data.Skip(5).Take(4).ToArray());
                                        Remote_IP = new IPAddress(data.Skip(9).Take(4).ToArray());
                                        ControlPort = data[13] << 8 | data[14];
                                        StreamPort = data[15] << 8 | data[16];
                                    }
                                    else if (data[0] == 0x43)
                                    {
                                        // Baud rates are big-endian byte pairs, e.g. 0x25 0x80
                                        // gives 9600; the handshake and type fields are single
                                        // bytes.
                                        RadioParameters = new RadioParameters()
                                        {
                                            Radio1_Baud = data[1] << 8 | data[2],
                                            Radio1_HS = data[3],
                                            Radio1_Type = data[4],
                                            Radio2_Baud = data[5] << 8 | data[6],
                                            Radio2_HS = data[7],
                                            Radio2_Type = data[8]
                                        };
                                    }
                                    else if (data[0] == 0x4D) //M
                                    {
                                        Mode = data[1];
                                        Worker.ReportProgress(5, Mode);
                                    }
                                    else if (data[0] == 0x54) //T
                                    {
                                        PTTDelay = data[1] << 8 | data[2];
                                    }
                                    else if (data[0] == 0x46) // F
                                    {
                                        // Each radio frequency is built from its own three bytes
                                        // by Helper.Bytes2Int.
                                        Radio1Freq = Helper.Bytes2Int(data[1], data[2], data[3]);
                                        Radio2Freq = Helper.Bytes2Int(data[4], data[5], data[6]);
                                        Worker.ReportProgress(4);

                                    }
                                    else if (data[0] == 0x57) // W
                                    {
                                        WK1 = data[1];
                                        WK2 = data[2];
                                        // Reports the speed of the active side: WK1 when TX is 1,
                                        // otherwise WK2. Case 2 of the progress handler then
                                        // stores the value again for that side.
                                        Worker.ReportProgress(2, TX == 1 ? WK1 : WK2);
                                    }
                                    else if (data[0] == 0x50) // P
                                    {
                                        Profile = data[1];
                                        Worker.ReportProgress(3);
                                    }
                                    // Every status reply except '?' also raises
                                    // OnConfigurationLoaded through code 1, after its own progress
                                    // code.
                                    Worker.ReportProgress(1);
                                    break;
                                }

                            #endregion
                            default:
                                // Frames of an unknown port type are only logged.
                                Console.WriteLine(Encoding.Default.GetString(data.ToArray()));

                                break;
                        }
                        #endregion
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any failure waits two seconds, closes the port and logs the message; the
                    // outer loop then retries unless cancelled.
                    Thread.Sleep(2000);
                    try
                    {
                        if (Port != null)
                            Port.Close();
                    }
                    catch { }
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    // Runs after every pass, including a normal exit on cancellation, so each pass
                    // ends with a -1 report that triggers ResetStates on the handler side.
                    Connected = false;
                    Worker.ReportProgress(-1);
                    try
                    {
                        if (Port != null)
                            Port.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Opens each virtual port and connects its data and RTS callbacks to the device port.
        /// </summary>
        private void InitializeVirtualPorts()
        {
            foreach (KeyValuePair<VirtualPortType, VirtualPort> item in VirtualPorts)
            {
                item.Value.InitializePort();
                // Virtual port data arrives as the sender byte array and is wrapped as '|', the
                // key's enum value as the port-type character, a one-byte length and the bytes;
                // e.g. 3 bytes become '|', key, 0x03, b0, b1, b2. Data is sent only while the
                // device port is open.
                item.Value.DataReceived += delegate(object ss, EventArgs ee)
                {
                    if (Port != null && Port.IsOpen)
                    {
                        byte[] buffer = ss as byte[];
                        List<byte> data = new List<byte>();
                        data.AddRange(Encoding.ASCII.GetBytes("|" + (char)item.Key));
                        data.Add((byte)buffer.Length);
                        data.AddRange(buffer);
                        if (item.Key == VirtualPortType.OTRSP || item.Key == VirtualPortType.WinKey)
                        {
                            string strData = Encoding.Default.GetString(buffer);
                            Console.WriteLine(item.Key.ToString() + " " + buffer.Length + " < " + strData);
                        }
                        else
                        {
                            // CAT data is dropped while PTT is on; OTRSP and WinKey data are
                            // logged and forwarded regardless of PTT.
                            if (PTT)
                                return;
                        }
                        try
                        {
                            Monitor.Enter(WriteLock);
                            Port.Write(data.ToArray(), 0, data.Count);
                        }
                        catch { }
                        finally
                        {
                            Monitor.PulseAll(WriteLock);
                            Monitor.Exit(WriteLock);
                        }
                    }
                };

                // An RTS change arrives with the new level as a bool sender and is applied to the
                // device port's RTS line under the same lock; any error is ignored.
                item.Value.RTSChanged += delegate(object ss, EventArgs ee)
                {
                    try
                    {
                        Monitor.Enter(WriteLock);
                        Port.RtsEnable = (bool)ss;
                        Console.WriteLine("RTS PIN SET: " + (bool)ss);
                    }
                    catch { }
                    finally
                    {
                        Monitor.PulseAll(WriteLock);
                        Monitor.Exit(WriteLock);
                    }
                };
            }
        }
        private void CloseVirtualPort()
        {
            foreach (KeyValuePair<VirtualPortType, VirtualPort> item in VirtualPorts)
                item.Value.ClosePort();
        }
        /// <summary>
        /// Runs on the synchronization context captured when the worker started, so events raised
        /// here reach UI handlers. Codes: -1 disconnect, 0 connect, 1 configuration, 2 speed, 3
        /// profile, 4 frequency, 5 mode, 41 RX, 42 TX, 43 PTT. Any exception from a handler or
        /// parse is swallowed by the catch at the end.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                switch (e.ProgressPercentage)
                {
                    case -1:
                        ResetStates();
                        if (OnConnectedChanged != null)
                            OnConnectedChanged(this.Connected, new EventArgs());
                        break;
                    case 0:
                        if (OnConnectedChanged != null)
                            OnConnectedChanged(this.Connected, new EventArgs());
                        break;
                    case 1:
                        if (OnConfigurationLoaded != null)
                            OnConfigurationLoaded(this, new EventArgs());
                        break;
                    case 2:
                        // A speed is stored only for the active side: TX 1 updates WK1, TX 2
                        // updates WK2, and TX 0 leaves both unchanged.
                        if (e.UserState != null)
                        {
                            if (TX == 1)
                                WK1 = (int)e.UserState;
                            else if (TX == 2)
                                WK2 = (int)e.UserState;
                        }
                        if (OnCW_WPMChanged != null)
                            OnCW_WPMChanged(e.UserState, new EventArgs());
                        break;
                    case 3:
                        if (OnProfileChanged != null)
                            OnProfileChanged(this, new EventArgs());
                        break;
                    case 4:
                        if (OnFreqChanged != null)
                            OnFreqChanged(this, new EventArgs());
                        break;
                    case 5:
                        if (OnModeChanged != null)
                            OnModeChanged(this.Mode, new EventArgs());
                        break;
                    case 41:
                        string active = e.UserState.ToString();
                        // '1' sets only RX1 and '2' sets only RX2. Any value containing 'S' sets
                        // both, and only '2S' also sets RX_Invert.
                        this.RX1 = active == "1" || active.Contains('S');
                        this.RX2 = active == "2" || active.Contains('S');
                        this.RX_Invert = active == "2S";
                        if (OnRXChanged != null)
                            OnRXChanged(e.UserState, new EventArgs());
                        break;
                    case 42:
                        // A non-numeric TX value throws before the assignment, so TX and the event
                        // stay unchanged.
                        this.TX = int.Parse(e.UserState.ToString());
                        if (OnTXChanged != null)
                            OnTXChanged(e.UserState, new EventArgs());
                        break;
                    case 43:
                        this.PTT = (bool)e.UserState;
                        if (OnPTTChanged != null)
                            OnPTTChanged(e.UserState, new EventArgs());
                        break;
                }
            }
            catch { }
        }
        /// <summary>
        /// Clears the handshake flags for the next start. Only a Restart-triggered stop resets
        /// state and starts the worker again with the current PortName and BaudRate, which is
        /// possible here because the worker is no longer busy.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Initialized = this.Subscribed = false;
            if (Restarting)
            {
                ResetStates();
                Restarting = Connected = false;
                Application.DoEvents();
                CreateVirtualPorts();
                Application.DoEvents();
                Worker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Clears all link state and raises the change events with a null sender so listeners can
        /// clear their display. Profile -1 makes the next SwitchProfile choose 0.
        /// </summary>
        private void ResetStates()
        {
            PTT = RX_Invert = RX2 = RX1 = false;
            TX = 0;
            this.Profile = -1;
            this.WK1 = this.WK2 = 0;
            if (OnTXChanged != null)
                OnTXChanged(null, new EventArgs());
            if (OnRXChanged != null)
                OnRXChanged(null, new EventArgs());
            if (OnPTTChanged != null)
                OnPTTChanged(null, new EventArgs());
            if (OnProfileChanged != null)
                OnProfileChanged(null, new EventArgs());
            if (OnCW_WPMChanged != null)
                OnCW_WPMChanged(null, new EventArgs());
            if (OnConnectedChanged != null)
                OnConnectedChanged(Connected, new EventArgs());
        }
        /// <summary>
        /// Builds a port type '4' frame 'RX' + mode + '\r' whose length byte is 3 plus the mode
        /// length; e.g. '1S' gives length 5 and payload 'RX1S\r'. Nothing is sent if the port is
        /// closed, and write errors are ignored.
        /// </summary>
        public void SwitchRX(string RXMode)
        {
            if (Port != null && Port.IsOpen)
            {
                try
                {
                    Monitor.Enter(WriteLock);
                    string cmd = "|4" + (char)(3 + RXMode.Length) + "RX" + RXMode + "\r";
                    Console.WriteLine(cmd);
                    Port.Write(cmd);
                }
                catch { }
                finally
                {
                    Monitor.PulseAll(WriteLock);
                    Monitor.Exit(WriteLock);
                }
            }
        }
        /// <summary>
        /// The new settings take effect when Worker_RunWorkerCompleted starts the next worker.
        /// </summary>
        public void Restart(string portName, int baudRate)
        {
            this.PortName = portName;
            this.BaudRate = baudRate;
            Restart();
        }
        /// <summary>
        /// Cancels the worker with Restarting set; the new worker starts only after the current one
        /// has completed.
        /// </summary>
        public void Restart()
        {
            this.Restarting = true;
            Worker.CancelAsync();
        }
        /// <summary>
        /// Sends raw bytes unframed under the write lock and does nothing while the port is closed.
        /// Unlike the other commands, a write error reaches the caller.
        /// </summary>
        public void Write(byte[] data)
        {
            try
            {
                Monitor.Enter(WriteLock);
                if (Port != null && Port.IsOpen)
                    Port.Write(data, 0, data.Length);
            }
            finally
            {
                Monitor.Pulse(WriteLock);
                Monitor.Exit(WriteLock);
            }
        }
        /// <summary>
        /// Cycles through 0, 1, 2, 3 and back to 0, so after a reset (-1) it picks 0. The profile
        /// number is sent as a raw byte after 'P', and Profile is updated and announced through
        /// code 3 without waiting for the device's reply.
        /// </summary>
        public void SwitchProfile()
        {
            int newProfile = Profile + 1;
            if (newProfile > 3)
                newProfile = 0;

            if (Port != null && Port.IsOpen)
            {
                try
                {
                    Monitor.Enter(WriteLock);
                    string cmd = "|1" + (char)0x02 + "P" + (char)newProfile;
                    Console.WriteLine(cmd);
                    Port.Write(cmd);
                    Profile = newProfile;
                    Worker.ReportProgress(3);
                }
                catch { }
                finally
                {
                    Monitor.PulseAll(WriteLock);
                    Monitor.Exit(WriteLock);
                }
            }
        }
    }
}
