/*
 * Tests Device end to end against the Box on SerialPath: reading the box state, switching
 * receivers, transmitter, PTT and profile, relaying bytes between virtual serial ports and the
 * box, and reconnecting after restarts and lost links. Connection wraps a Device and its parent
 * form and waits until the state is read. Client opens a virtual port the way serial software
 * does, and Read, Ends and Count turn port bytes, blocking calls and Box output into values to
 * assert on. All waits go through BoxProcess.Wait, which keeps window messages pumped for the
 * form.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalviRio.ZalveRex.InterfaceGenius.Classes;
using Xunit;

namespace JalviRio.ZalveRex.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// DeviceEnumeratorTests also uses this as the registered port name.
        /// </summary>
        internal const string SerialPath = "/dev/ttyUSB8";
        const string BoxArguments = "--tcp 15000 --serial " + SerialPath;

        /// <summary>
        /// A device of the program, with a form as its parent, connected to the box stand-in.
        /// </summary>
        internal sealed class Connection : IDisposable
        {
            public readonly Device Device;
            /// <summary>
            /// Records each OnConnectedChanged sender as a bool, in order; tests read the last
            /// entry or clear the list first.
            /// </summary>
            public readonly List<bool> ConnectedChanges = new List<bool>();
            readonly Form form = new Form();

            public Connection(string portName = SerialPath, int baudRate = 115200)
            {
                Device = new Device(form, portName, baudRate);
                Device.OnConnectedChanged += (sender, e) => ConnectedChanges.Add((bool)sender);
                Device.Connect();
                // Connect returns before the state is read, so this waits until the device is
                // connected, has radio parameters and a WK1 above zero.
                Wait(() => Device.Connected && Device.RadioParameters != null && Device.WK1 > 0, "connection");
            }
            public void Dispose()
            {
                Device.Disconnect();
                Wait(() => !Device.Connected, "disconnection");
                foreach (var port in Device.VirtualPorts.Values)
                    port.ClosePort();
                form.Dispose();
            }
        }
        internal static void Wait(Func<bool> condition, string what)
        {
            BoxProcess.Wait(condition, what);
        }
        /// <summary>
        /// A client of a virtual port, as serial software opens it.
        /// </summary>
        static SerialPort Client(string path)
        {
            // ReadTimeout makes Read throw after 5 seconds without data; DiscardInBuffer drops
            // bytes that arrived before the test writes.
            var client = new SerialPort(path, 115200) { ReadTimeout = 5000 };
            client.Open();
            client.DiscardInBuffer();
            return client;
        }
        static string Read(SerialPort client, int count)
        {
            var data = new byte[count];
            // SerialPort.Read may return fewer bytes than requested, so this loops until count
            // bytes have arrived.
            for (int done = 0; done < count;)
                done += client.Read(data, done, count - done);
            return Encoding.ASCII.GetString(data);
        }
        /// <summary>
        /// Whether action, run on another thread, ends within 5 seconds.
        /// </summary>
        static bool Ends(Action action)
        {
            // Wait returns false if the action still runs after 5 seconds; an exception thrown by
            // the action comes out of Wait as an AggregateException.
            return Task.Run(action).Wait(5000);
        }
        static int Count(BoxProcess box, string line)
        {
            // Counts exact matches over all output so far, unlike the prefix match of WaitForLine.
            return box.Lines.Count(it => it == line);
        }

        [Fact]
        public void ConnectReadsTheBoxStateAndPollsFrequencies()
        {
            using (var box = new BoxProcess(BoxArguments))
            {
                // Sent before connecting, so the -2 has to be read during the connection.
                box.Send("f2 -2");
                using (var connection = new Connection())
                {
                    var device = connection.Device;
                    Assert.True(connection.ConnectedChanges.Last());
                    Assert.Equal(IPAddress.Parse("192.168.1.170"), device.Local_IP);
                    Assert.Equal(IPAddress.Parse("255.255.255.0"), device.Local_Mask);
                    Assert.Equal(IPAddress.Parse("192.168.1.10"), device.Remote_IP);
                    Assert.Equal(15000, device.ControlPort);
                    Assert.Equal(15001, device.StreamPort);
                    var radios = device.RadioParameters;
                    Assert.Equal(new[] { 9600, 0, 1, 4800, 1, 2 },
                        new[] { radios.Radio1_Baud, radios.Radio1_HS, radios.Radio1_Type, radios.Radio2_Baud, radios.Radio2_HS, radios.Radio2_Type });
                    // These settings may arrive after the Connection is ready, so the test waits
                    // for them.
                    Wait(() => device.PTTDelay == 30 && device.Mode == 1 && device.Profile == 0 && device.Radio1Freq == 1402500, "settings");
                    Assert.Equal(-2m, device.Radio2Freq);
                    Assert.Equal(25, device.WK1);
                    Assert.Equal(30, device.WK2);

                    // Changed only on the Box: the device has to pick it up by polling.
                    box.Send("f1 -1500");
                    Wait(() => device.Radio1Freq == -1500, "polled frequency");
                }
            }
        }

        [Fact]
        public void BoxEventsAndSwitchesChangeRxTxPttAndProfile()
        {
            using (var box = new BoxProcess(BoxArguments))
            using (var connection = new Connection())
            {
                var device = connection.Device;
                Wait(() => device.RX1 && !device.RX2 && device.TX == 1, "initial RX and TX");

                // '2S' turns on both receivers with inversion; '2' turns on only the second,
                // without inversion.
                device.SwitchRX("2S");
                Wait(() => device.RX1 && device.RX2 && device.RX_Invert, "RX 2S");
                device.SwitchRX("2");
                Wait(() => !device.RX1 && device.RX2 && !device.RX_Invert, "RX 2");

                // The OTRSP Port is linked at /tmp/OTRSP_Port, with spaces turned to underscores;
                // TX2 must switch the transmitter and send five bytes back to the client.
                using (var otrsp = Client("/tmp/OTRSP_Port"))
                {
                    otrsp.Write("TX2\r");
                    Wait(() => device.TX == 2, "TX 2");
                    Assert.Equal("$TX2\r", Read(otrsp, 5));
                }

                box.Send("ptt on");
                Wait(() => device.PTT, "PTT on");
                box.Send("ptt off");
                Wait(() => !device.PTT, "PTT off");

                // Profile is asserted without a wait, so SwitchProfile sets it before returning;
                // the Box logs the command on channel 1.
                device.SwitchProfile();
                Assert.Equal(1, device.Profile);
                box.WaitForLine("Channel 1: 50-01");
                // After Restart the profile reads -1 first and then 1 again, so the value is read
                // back from the box.
                device.Restart();
                Wait(() => device.Profile == -1, "reset");
                Wait(() => device.Profile == 1, "profile read back");
            }
        }

        [Fact]
        public void CatBytesReachTheBoxAndItsAnswerTheClientButNotWhilePttIsOn()
        {
            using (var box = new BoxProcess(BoxArguments))
            using (var connection = new Connection())
            using (var radio = Client("/tmp/Radio_1"))
            {
                // Bytes written on Radio_1 reach the Box on channel 3, and the Box's answer comes
                // back to the client.
                radio.Write("FA;");
                Assert.Equal("FA;", Read(radio, 3));
                box.WaitForLine("Channel 3: 46-41-3B");

                box.Send("ptt on");
                Wait(() => connection.Device.PTT, "PTT on");
                radio.Write("IF;");
                // With PTT on, nothing may reach the box; the fixed sleep gives forwarded bytes
                // time to appear before counting.
                Thread.Sleep(500);
                Assert.Equal(0, Count(box, "Channel 3: 49-46-3B"));
            }
        }

        [Fact]
        public void RestartReconnectsAndRelaysClientBytesOnce()
        {
            using (var box = new BoxProcess(BoxArguments))
            using (var connection = new Connection())
            using (var radio = Client("/tmp/Radio_2"))
            {
                // Cleared so that only changes from the restart count; the radio client stays open
                // across it.
                connection.ConnectedChanges.Clear();
                connection.Device.Restart(SerialPath, 9600);
                Wait(() => connection.ConnectedChanges.Contains(false) && connection.Device.Connected, "reconnection");

                radio.Write("ID;");
                Assert.Equal("ID;", Read(radio, 3));
                Thread.Sleep(500);
                // Exactly one channel 5 line: after the reconnect the client's bytes must be
                // relayed once, not repeated.
                Assert.Equal(1, Count(box, "Channel 5: 49-44-3B"));
            }
        }

        [Fact]
        public void WriteSendsRawBytes()
        {
            using (var box = new BoxProcess(BoxArguments))
            using (var connection = new Connection())
            {
                // Write sends the bytes unchanged; the Box parses them as a frame for channel 5
                // and logs its payload.
                connection.Device.Write(Encoding.ASCII.GetBytes("|5\u0002OK"));
                box.WaitForLine("Channel 5: 4F-4B");
            }
        }

        [Fact]
        public void LosingTheBoxClearsConnectedAndItsReturnReconnects()
        {
            // Declared outside so the connection outlives the first Box; disposing that Box
            // removes the link from under the device.
            Connection connection;
            using (new BoxProcess(BoxArguments))
                connection = new Connection();
            using (connection)
            {
                // Connected must turn false on its own, then true again once a new Box serves the
                // port, with no call to Connect.
                Wait(() => !connection.Device.Connected, "lost box");
                using (new BoxProcess(BoxArguments))
                    Wait(() => connection.Device.Connected, "reconnection");
            }
        }

        [Fact]
        public void WritesThatFailOnAVanishedPortLeaveTheOthersWriting()
        {
            using (var form = new Form())
            {
                // No Connection wrapper here: the port is a silent pseudo-terminal, so the device
                // never finishes connecting.
                var device = new Device(form, "/dev/ttyUSB9", 115200);
                using (var silent = new Stubs.PseudoTerminal("/dev/ttyUSB9"))
                {
                    device.Connect();
                    // A byte from the device shows that it opened the port; disposing the terminal
                    // then breaks the link.
                    Wait(() => silent.Read(new byte[64], 10) > 0, "status request");
                }
                // the link fails now, and so does a write while the port is not yet closed
                Thread.Sleep(300);
                // The write must throw within 5 seconds rather than hang; if it does not throw,
                // ThrowsAny fails, and that failure surfaces through Wait.
                Assert.True(Ends(() => Assert.ThrowsAny<Exception>(() => device.Write(new byte[] { 0 }))), "failed write");
                using (var box = new BoxProcess("--tcp 15000 --serial /dev/ttyUSB9"))
                {
                    Wait(() => device.Connected, "connection");
                    // Once the Box takes over the path and the device reconnects, writes must work
                    // again and reach the Box.
                    Assert.True(Ends(() => device.Write(Encoding.ASCII.GetBytes("|5\u0002OK"))), "write");
                    box.WaitForLine("Channel 5: 4F-4B");
                    device.Disconnect();
                    Wait(() => !device.Connected, "disconnection");
                }
                // Closed by hand, as Connection.Dispose does for the other tests.
                foreach (var port in device.VirtualPorts.Values)
                    port.ClosePort();
            }
        }

        [Fact]
        public void ParseAddressReadsBackFormatAddress()
        {
            var address = IPAddress.Parse("10.0.100.7");
            // FormatAddress pads each octet to three digits, and ParseAddress must return the same
            // address.
            Assert.Equal("010.000.100.007", Helper.FormatAddress(address));
            Assert.Equal(address, Helper.ParseAddress(Helper.FormatAddress(address)));
        }
    }
}
