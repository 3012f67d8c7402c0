/*
 * Tests the bootloader client against the Box process over TCP and serial, and against a bare
 * socket or pseudo-terminal that answers only part of the protocol or nothing at all. Firmware
 * builds signed hex files whose records and checksums a test controls. Summary predicts the line
 * the Box prints on RUN for such a file. Upload turns the upload events into a list of strings and
 * blocks until the upload ends, whether it succeeds or fails. Each test creates its own Box and
 * Bootloader in using blocks, so the Box process is killed before the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalviRio.ZalveRex.Bootloader;
using Xunit;

namespace JalviRio.ZalveRex.Tests
{
    using Bootloader = JalviRio.ZalveRex.Bootloader.Bootloader;

    public class BootloaderTests
    {
        /// <summary>
        /// TCP port of the Box's control channel, shared by every test here, so tests cannot run
        /// side by side; the assembly turns off parallel test runs.
        /// </summary>
        const int ControlPort = 15000;
        /// <summary>
        /// Serial path that the Box serves with --serial and that the serial Bootloader opens; it
        /// equals DeviceTests.SerialPath.
        /// </summary>
        const string SerialPath = "/dev/ttyUSB8";

        /// <summary>
        /// A signed firmware file: header, records of 16 data bytes, end record. The record
        /// badRecord, if any, has a wrong checksum.
        /// </summary>
        internal static string[] Firmware(int records, string type = "INTERFACE_GENIUS", int badRecord = -1)
        {
            var lines = new List<string>();
            for (int i = 0; i < records; i++)
            {
                // Record i loads 16 bytes at address i * 16: i >> 4 is the address's high byte and
                // the truncated i << 4 its low byte, and the final 0 is the data record type. For
                // i = 1 the prefix is 16, 0, 16, 0.
                var record = new List<byte> { 16, (byte)(i >> 4), (byte)(i << 4), 0 };
                // Data bytes are i*31 + j, truncated to a byte, so each record differs; record 1
                // holds 31 to 46.
                record.AddRange(Enumerable.Range(0, 16).Select(j => (byte)(i * 31 + j)));
                // The checksum is the two's complement of the sum of all earlier bytes, so the
                // record adds to zero modulo 256; only badRecord gets one more, which breaks that
                // record alone.
                record.Add((byte)(-record.Sum(b => b) + (i == badRecord ? 1 : 0)));
                // The line is ':' plus uppercase hex digits, which is BitConverter's output with
                // its dashes removed.
                lines.Add(":" + BitConverter.ToString(record.ToArray()).Replace("-", ""));
            }
            // The end record has length zero: Summary counts it as a record, but it adds no data.
            lines.Add(":00000001FF");
            // The hash is computed before Insert runs, over the records and the end record only,
            // so a record built with a bad checksum is still correctly signed and only the
            // receiver can spot it.
            lines.Insert(0, "#" + type + ":2.5:" + Helper.ComputeHash(lines.ToArray()));
            return lines.ToArray();
        }
        /// <summary>
        /// Converts every line after the header back to bytes. The record count includes the end
        /// record, and only the data bytes (the four-byte prefix skipped, the checksum dropped)
        /// feed the length and the CRC; Firmware(20) gives 21 records and 320 data bytes.
        /// </summary>
        static string Summary(string[] firmware)
        {
            var records = firmware.Skip(1).Select(line => Helper.ConvertFromHex(line.Substring(1))).ToArray();
            var data = records.SelectMany(record => record.Skip(4).Take(record[0])).ToArray();
            return string.Format("RUN: application mode, {0} records, {1} data bytes, CRC {2:X4}", records.Length, data.Length, Helper.ComputeCRC(data));
        }
        /// <summary>
        /// An Exception passed as sender to UploadStarted counts as failure and ends the wait; any
        /// other sender is logged as the start. UploadCompleted also ends the wait. The handlers
        /// stay attached to the bootloader after this returns.
        /// </summary>
        static void Upload(Bootloader bootloader, string[] firmware, List<string> events)
        {
            var done = new ManualResetEvent(false);
            bootloader.UploadStarted += (s, e) =>
            {
                events.Add(s is Exception ? "failed" : "started " + s);
                if (s is Exception)
                    done.Set();
            };
            bootloader.UploadProcess += (s, e) => events.Add("process " + s);
            bootloader.UploadCompleted += (s, e) => { events.Add("completed " + s); done.Set(); };
            bootloader.UploadApplication(firmware);
            // Both failure and completion release the wait, so callers tell them apart through
            // events; 60 seconds at most.
            Assert.True(done.WaitOne(60000), "upload ended");
        }

        [Fact]
        public void ConnectJumpsFromApplicationToBootloaderAndReadsVersion()
        {
            // The Box starts in application mode with version 3.16. Connect has to jump to
            // bootloader mode, which the Box logs, and then read the device type and version.
            using (var box = new BoxProcess("--tcp " + ControlPort + " --version 3.16"))
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
            {
                Assert.True(bootloader.Connect());
                Assert.Equal(DeviceType.INTERFACE_GENIUS, bootloader.DeviceType);
                Assert.Equal(3, bootloader.Version.MajorVersion);
                Assert.Equal(16, bootloader.Version.MinorVersion);
                box.WaitForLine("TCP |U: bootloader mode");
            }
        }

        [Fact]
        public void ConnectWithNothingListeningReturnsFalse()
        {
            // Nothing listens on the port, so Connect must return false rather than throw.
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
                Assert.False(bootloader.Connect());
        }

        [Fact]
        public void ConnectAfterABootloaderThatNeverAnsweredJumpsAgain()
        {
            // an application that answers the jump to its bootloader, which then stays silent
            var application = new TcpListener(IPAddress.Loopback, ControlPort);
            application.Start();
            // Accepts one client, reads the two-byte jump request, replies with '|', 'U' and a
            // zero byte, and closes, so the bootloader that should follow never answers.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                using (var client = application.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[2], 0, 2);
                    client.GetStream().Write(new byte[] { (byte)'|', (byte)'U', 0 }, 0, 3);
                }
            });
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
            {
                Assert.False(bootloader.Connect());
                // Stopping the listener frees the port before the Box binds it; the same
                // Bootloader object must then connect from scratch.
                application.Stop();
                using (var box = new BoxProcess("--tcp " + ControlPort))
                    Assert.True(bootloader.Connect());
            }
        }

        [Fact]
        public void CheckApplicationReturnsVersionOfSignedFile()
        {
            // No Box runs: CheckApplication only checks the file and returns the version field of
            // its header.
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
                Assert.Equal("2.5", bootloader.CheckApplication(DeviceType.INTERFACE_GENIUS, Firmware(3)));
        }

        /// <summary>
        /// Each case breaks one check and keeps the rest intact, paired with the text its exception
        /// must contain: no header, a header without hash, another device type, a dropped record
        /// under the old signature, and lines without colons.
        /// </summary>
        public static IEnumerable<object[]> InvalidFiles()
        {
            var signed = Firmware(3);
            yield return new object[] { signed.Skip(1).ToArray(), "not valid Genius series firmware" };
            yield return new object[] { new[] { "#INTERFACE_GENIUS:2.5" }.Concat(signed.Skip(1)).ToArray(), "not signed" };
            yield return new object[] { Firmware(3, "UNKNOWN"), "not valid firmware for Interface Genius" };
            // Drops signed[2], the second record, while the header still carries the hash of the
            // full file.
            yield return new object[] { signed.Take(2).Concat(signed.Skip(3)).ToArray(), "invalid firmware signature" };
            var noColon = signed.Skip(1).Select(line => line.TrimStart(':')).ToArray();
            // The hash is recomputed over the stripped lines, so the signature holds and only the
            // hex parsing can fail.
            yield return new object[] { new[] { "#INTERFACE_GENIUS:2.5:" + Helper.ComputeHash(noColon) }.Concat(noColon).ToArray(), "not valid hex firmware" };
        }

        [Theory]
        [MemberData(nameof(InvalidFiles))]
        public void CheckApplicationRefusesInvalidFiles(string[] lines, string message)
        {
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
            {
                var error = Assert.Throws<InvalidDataException>(() => bootloader.CheckApplication(DeviceType.INTERFACE_GENIUS, lines));
                // Contains matches a substring, so the message may carry more text.
                Assert.Contains(message, error.Message);
            }
        }

        [Fact]
        public void UploadRaisesEventsInOrderAndRunLeavesEveryRecordOnTheBox()
        {
            var firmware = Firmware(20);
            var events = new List<string>();
            using (var box = new BoxProcess("--tcp " + ControlPort))
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
            {
                Upload(bootloader, firmware, events);
                bootloader.RunApplication();
                Assert.Equal(new[] { "started 21", "process 12", "process 21", "completed True" }, events);
                // The Box must print the record count, data length and CRC that Summary derives
                // from the file, which holds only if every record arrived intact.
                box.WaitForLine(Summary(firmware));
            }
        }

        [Theory]
        [InlineData(false, "box stops before erase")]
        [InlineData(false, "box stops after a chunk")]
        [InlineData(true, "box stops after a chunk")]
        [InlineData(false, "box refuses a record")]
        [InlineData(true, "box refuses a record")]
        public void UploadThatTheBoxDoesNotTakeReportsTheErrorThroughUploadStarted(bool uart, string fault)
        {
            // Every case has to end with a failure reported through UploadStarted: the Box killed
            // when the upload starts, killed at the first progress report, or sent record 50 of 80
            // with a wrong checksum; the last two also run over serial.
            var events = new List<string>();
            using (var box = new BoxProcess("--tcp " + ControlPort + " --serial " + SerialPath))
            using (var bootloader = uart ? new Bootloader(SerialPath, 115200, true) : new Bootloader("127.0.0.1", ControlPort))
            {
                // This handler also runs when UploadStarted is raised again with the failure, and
                // the using block disposes the Box once more; BoxProcess.Dispose ignores a failing
                // Kill, so these repeats do not throw.
                if (fault == "box stops before erase")
                    bootloader.UploadStarted += (s, e) => box.Dispose();
                if (fault == "box stops after a chunk")
                    bootloader.UploadProcess += (s, e) => box.Dispose();
                // The bad record still carries a valid signature (see Firmware), so the file
                // passes the local checks and the error must come from the Box.
                Upload(bootloader, Firmware(80, badRecord: fault == "box refuses a record" ? 50 : -1), events);
                Assert.Equal("failed", events.Last());
                Assert.DoesNotContain("completed True", events);
            }
        }

        [Fact]
        public void UploadOfAnUnsignedFileReportsTheErrorThroughUploadStarted()
        {
            var firmware = Firmware(2);
            // A wrong hash makes the signature check fail before any data is sent.
            firmware[0] = "#INTERFACE_GENIUS:2.5:0000";
            Exception error = null;
            using (var box = new BoxProcess("--tcp " + ControlPort))
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
            {
                bootloader.UploadStarted += (s, e) => error = s as Exception;
                bootloader.UploadApplication(firmware);
                // Checked right after UploadApplication returns, with no wait, so the error must
                // be raised through UploadStarted before the call returns.
                Assert.IsType<InvalidDataException>(error);
            }
        }

        [Fact]
        public void EraseProgramClearsTheBox()
        {
            using (var box = new BoxProcess("--tcp " + ControlPort))
            using (var bootloader = new Bootloader("127.0.0.1", ControlPort))
            {
                // EraseProgram must return true, and RUN afterwards must find no records on the
                // Box.
                Assert.True(bootloader.EraseProgram());
                bootloader.RunApplication();
                box.WaitForLine("RUN: application mode, 0 records");
            }
        }

        [Fact]
        public void SerialConnectJumpsFromApplicationToBootloader()
        {
            // The Box serves the same protocol on SerialPath and logs the jump with a Serial
            // prefix.
            using (var box = new BoxProcess("--tcp " + ControlPort + " --serial " + SerialPath + " --version 1.2"))
            using (var bootloader = new Bootloader(SerialPath, 115200, true))
            {
                Assert.True(bootloader.Connect());
                Assert.Equal(2, bootloader.Version.MinorVersion);
                box.WaitForLine("Serial |U: bootloader mode");
            }
        }

        [Fact]
        public void SerialUploadHandshakesThroughSeveralMessages()
        {
            var firmware = Firmware(80);
            var events = new List<string>();
            using (var box = new BoxProcess("--tcp " + ControlPort + " --serial " + SerialPath))
            using (var bootloader = new Bootloader(SerialPath, 115200, true))
            {
                Upload(bootloader, firmware, events);
                bootloader.RunApplication();
                Assert.Equal(new[] { "started 81", "process 43", "process 81", "completed True" }, events);
                box.WaitForLine(Summary(firmware));
            }
        }

        [Fact]
        public void SerialConnectWhereNothingAnswersReturnsFalse()
        {
            // A pseudo-terminal at the path that nobody reads or answers, so the port opens but
            // Connect must give up and return false.
            using (new Stubs.PseudoTerminal("/dev/ttyUSB9"))
            using (var bootloader = new Bootloader("/dev/ttyUSB9", 115200, true))
                Assert.False(bootloader.Connect());
        }
    }
}
