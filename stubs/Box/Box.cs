// Stand-in for the interface box, not part of the product. It plays the box's application (the
// serial box protocol, and the TCP "|U" jump to the bootloader) and its bootloader (messages as UDP
// datagrams on 127.0.0.1:6234, and on the serial side), so that the Bootloader library and the
// Interface Genius program run against it.
// Usage: Box.exe [--tcp PORT] [--serial PATH] [--type N] [--version MAJOR.MINOR]
// Standard input: "ptt on", "ptt off", "f1 N", "f2 N" (raw frequency values), "quit".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    static class Box
    {
        const byte SOH = 0x01, EOT = 0x04, DLE = 0x10;
        const int BOOTLOADER_PORT = 6234;

        static readonly object Sync = new object();
        static bool InBootloader;
        static byte DeviceType = 1, Major = 1, Minor = 0;
        static int ControlPort = 5000;
        static readonly List<byte[]> Flash = new List<byte[]>();
        static PseudoTerminal Serial;
        static readonly byte[] SerialBuffer = new byte[4096];
        static int SerialCount, SerialPosition;

        // The application's settings and state, with their defaults.
        static readonly byte[] LocalIP = { 192, 168, 1, 170 }, LocalMask = { 255, 255, 255, 0 }, RemoteIP = { 192, 168, 1, 10 };
        static byte Profile = 0, Mode = 1, WK1 = 25, WK2 = 30;
        static int PttDelay = 30, Freq1 = 1402500, Freq2 = 702000, TX = 1;
        static string RX = "1";
        static bool PTT, EventsRX, EventsTX, EventsPTT;

        static void Main(string[] args)
        {
            string serialPath = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--tcp": ControlPort = int.Parse(args[i + 1]); break;
                    case "--serial": serialPath = args[i + 1]; break;
                    case "--type": DeviceType = byte.Parse(args[i + 1]); break;
                    case "--version":
                        var parts = args[i + 1].Split('.');
                        Major = byte.Parse(parts[0]);
                        Minor = byte.Parse(parts[1]);
                        break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, BOOTLOADER_PORT));
            var tcp = new TcpListener(IPAddress.Loopback, ControlPort);
            tcp.Start();
            Start(() => ServeUdp(udp));
            Start(() => ServeTcp(tcp));
            if (serialPath != null)
            {
                Serial = new PseudoTerminal(serialPath);
                Start(ServeSerial);
            }
            Console.WriteLine("Box ready: type {0}, version {1}.{2}, TCP 127.0.0.1:{3}, UDP 127.0.0.1:{4}{5}",
                DeviceType, Major, Minor, ControlPort, BOOTLOADER_PORT, serialPath == null ? "" : ", serial " + serialPath);

            string line;
            while ((line = Console.ReadLine()) != null)
                Command(line.Trim().Split(' '));
            Thread.Sleep(Timeout.Infinite);
        }
        static void Start(ThreadStart work)
        {
            new Thread(() =>
            {
                try { work(); }
                catch (Exception ex) { Console.WriteLine("Stopped: " + ex.Message); }
            }) { IsBackground = true }.Start();
        }
        static void Command(string[] words)
        {
            lock (Sync)
            {
                switch (words[0])
                {
                    case "ptt":
                        PTT = words[1] == "on";
                        if (EventsPTT)
                            SendFrame('4', "$CR" + (PTT ? "1" : "0") + "\r");
                        break;
                    case "f1": Freq1 = int.Parse(words[1]); break;
                    case "f2": Freq2 = int.Parse(words[1]); break;
                    case "quit":
                        if (Serial != null)
                            Serial.Dispose();
                        Environment.Exit(0);
                        break;
                    default:
                        Console.WriteLine("Commands: ptt on|off, f1 N, f2 N, quit");
                        return;
                }
                Console.WriteLine("OK PTT {0}, F1 {1}, F2 {2}", PTT ? "on" : "off", Freq1, Freq2);
            }
        }

        #region Bootloader
        static void ServeUdp(UdpClient udp)
        {
            while (true)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                var request = udp.Receive(ref sender);
                byte[] reply;
                lock (Sync)
                {
                    if (!InBootloader)
                    {
                        Console.WriteLine("UDP message ignored in application mode");
                        continue;
                    }
                    reply = Bootloader(Unframe(request));
                }
                if (reply != null)
                {
                    var message = Frame(reply);
                    udp.Send(message, message.Length, sender);
                }
            }
        }
        static void ServeTcp(TcpListener tcp)
        {
            while (true)
            {
                using (var client = tcp.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 2000;
                    var request = new byte[2];
                    int count = client.GetStream().Read(request, 0, 2);
                    if (count == 2 && request[0] == '|' && request[1] == 'U')
                        JumpToBootloader(data => client.GetStream().Write(data, 0, data.Length), "TCP");
                }
            }
        }
        static void JumpToBootloader(Action<byte[]> reply, string side)
        {
            lock (Sync)
            {
                if (InBootloader)
                    return;
                reply(new byte[] { (byte)'|', (byte)'U', 0 });
                InBootloader = true;
                Console.WriteLine(side + " |U: bootloader mode");
            }
        }
        static byte[] Bootloader(byte[] request)
        {
            if (request == null || request.Length == 0)
            {
                Console.WriteLine("Message with a bad CRC ignored");
                return null;
            }
            switch (request[0])
            {
                case 0xF0:
                    Console.WriteLine("VERSION");
                    return new byte[] { 0xF0, DeviceType, Major, Minor };
                case 0xF1:
                    Console.WriteLine("ERASE");
                    Flash.Clear();
                    return new byte[] { 0xF1 };
                case 0xF2:
                    return Program(request.Skip(1).ToArray());
                case 0xF4:
                    InBootloader = false;
                    var data = Flash.SelectMany(record => record.Skip(4).Take(record[0])).ToArray();
                    Console.WriteLine("RUN: application mode, {0} records, {1} data bytes, CRC {2:X4}", Flash.Count, data.Length, Crc(data));
                    return null;
                default:
                    Console.WriteLine("Unknown command {0:X2}", request[0]);
                    return null;
            }
        }
        /// <summary>
        /// Stores whole Intel-HEX records (length, address, type, data, checksum) whose checksum holds.
        /// </summary>
        static byte[] Program(byte[] data)
        {
            var records = new List<byte[]>();
            for (int at = 0; at < data.Length; at += data[at] + 5)
            {
                var record = data.Skip(at).Take(data[at] + 5).ToArray();
                if (record.Length != data[at] + 5 || record.Sum(b => b) % 256 != 0)
                {
                    Console.WriteLine("PROGRAM refused: bad record at byte {0}", at);
                    return new byte[] { 0xFF };
                }
                records.Add(record);
            }
            Flash.AddRange(records);
            Console.WriteLine("PROGRAM {0} records, {1} held", records.Count, Flash.Count);
            return new byte[] { 0xF2 };
        }
        static ushort Crc(IEnumerable<byte> data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = ((crc & 0x8000) == 0 ? crc << 1 : (crc << 1) ^ 0x1021) & 0xFFFF;
            }
            return (ushort)crc;
        }
        static byte[] Frame(byte[] payload)
        {
            ushort crc = Crc(payload);
            var message = new List<byte> { SOH };
            foreach (byte b in payload.Concat(new[] { (byte)crc, (byte)(crc >> 8) }))
            {
                if (b == SOH || b == EOT || b == DLE)
                    message.Add(DLE);
                message.Add(b);
            }
            message.Add(EOT);
            return message.ToArray();
        }
        /// <summary>
        /// The payload of one message, or null when its CRC is wrong.
        /// </summary>
        static byte[] Unframe(IList<byte> message)
        {
            var bytes = new List<byte>();
            for (int i = 1; i < message.Count && !(message[i] == EOT); i++)
            {
                if (message[i] == DLE)
                    i++;
                bytes.Add(message[i]);
            }
            if (bytes.Count < 3)
                return null;
            var payload = bytes.Take(bytes.Count - 2).ToArray();
            return Crc(payload) == (bytes[bytes.Count - 2] | bytes[bytes.Count - 1] << 8) ? payload : null;
        }
        #endregion

        #region Serial side
        static byte ReadSerial()
        {
            while (SerialPosition >= SerialCount)
            {
                SerialCount = Serial.Read(SerialBuffer, 1000);
                SerialPosition = 0;
            }
            return SerialBuffer[SerialPosition++];
        }
        static void ServeSerial()
        {
            while (true)
            {
                byte b = ReadSerial();
                if (InBootloader)
                {
                    if (b != SOH)
                        continue;
                    var message = new List<byte> { b };
                    for (bool escaping = false; ; escaping = !escaping && b == DLE)
                    {
                        b = ReadSerial();
                        message.Add(b);
                        if (b == EOT && !escaping)
                            break;
                    }
                    byte[] reply;
                    lock (Sync)
                        reply = Bootloader(Unframe(message));
                    if (reply != null)
                        Serial.Write(Frame(reply));
                }
                else if (b == '|')
                {
                    char channel = (char)ReadSerial();
                    if (channel == 'U')
                    {
                        JumpToBootloader(Serial.Write, "Serial");
                        continue;
                    }
                    var payload = new byte[ReadSerial()];
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] = ReadSerial();
                    lock (Sync)
                        Application(channel, payload);
                }
            }
        }
        static void SendFrame(char channel, params byte[] payload)
        {
            if (Serial != null)
                Serial.Write(new[] { (byte)'|', (byte)channel, (byte)payload.Length }.Concat(payload).ToArray());
        }
        static void SendFrame(char channel, string payload)
        {
            SendFrame(channel, Encoding.ASCII.GetBytes(payload));
        }
        static byte[] Big(int value, int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(value >> (8 * (length - 1 - i)))).ToArray();
        }
        static void Application(char channel, byte[] payload)
        {
            string text = Encoding.ASCII.GetString(payload);
            if (text != "??" && text != "?F")
                Console.WriteLine("Channel {0}: {1}", channel, BitConverter.ToString(payload));
            switch (channel)
            {
                case '1':
                    Status(text, payload);
                    break;
                case '2':
                    if (payload.Length > 0 && payload[0] == 0x07)
                        SendFrame('2', (byte)(108 + (TX == 2 ? WK2 : WK1)));
                    break;
                case '3':
                case '5':
                    SendFrame(channel, payload);
                    break;
                case '4':
                    Events(text.TrimEnd('\r'));
                    break;
            }
        }
        static void Status(string text, byte[] payload)
        {
            var reply = new List<byte> { (byte)(text.Length > 1 ? text[1] : '?') };
            switch (text)
            {
                case "??": break;
                case "?N":
                    reply.AddRange(LocalIP.Concat(LocalMask).Concat(RemoteIP).Concat(Big(ControlPort, 2)).Concat(Big(ControlPort + 1, 2)));
                    break;
                case "?C": reply.AddRange(Big(9600, 2).Concat(new byte[] { 0, 1 }).Concat(Big(4800, 2)).Concat(new byte[] { 1, 2 })); break;
                case "?M": reply.Add(Mode); break;
                case "?T": reply.AddRange(Big(PttDelay, 2)); break;
                case "?F": reply.AddRange(Big(Freq1, 3).Concat(Big(Freq2, 3))); break;
                case "?W": reply.Add(WK1); reply.Add(WK2); break;
                case "?P": reply.Add(Profile); break;
                default:
                    if (payload.Length == 2 && payload[0] == 'P')
                        Profile = payload[1];
                    return;
            }
            SendFrame('1', reply.ToArray());
        }
        static void Events(string text)
        {
            if (text == "ERX1") EventsRX = true;
            else if (text == "ETX1") EventsTX = true;
            else if (text.StartsWith("ECR")) EventsPTT = true;
            else if (text == "?RX") SendFrame('4', "RX" + RX + "\r");
            else if (text == "?TX") SendFrame('4', "TX" + TX + "\r");
            else if (text.StartsWith("RX"))
            {
                RX = text.Substring(2);
                if (EventsRX)
                    SendFrame('4', "$RX" + RX + "\r");
            }
            else if (text.StartsWith("TX"))
            {
                TX = int.Parse(text.Substring(2));
                if (EventsTX)
                    SendFrame('4', "$TX" + TX + "\r");
            }
        }
        #endregion
    }
}
