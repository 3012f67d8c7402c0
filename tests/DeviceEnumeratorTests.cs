/*
 * Tests which serial ports DeviceEnumerator lists. An environment variable names a temp file of
 * controller-to-device rows, and Given writes those rows and, if asked, the registry key holding
 * the serial chip's port name. A port is expected only when the hub and the Ftdi device share a
 * controller and that key exists. xUnit creates a new instance for each test, so each test gets a
 * fresh file, and Dispose removes the variable, the file and the key.
 */
using System;
using System.IO;
using JalviRio.ZalveRex.InterfaceGenius.Classes;
using Microsoft.Win32;
using Xunit;

namespace JalviRio.ZalveRex.Tests
{
    /// <summary>
    /// Rows of Win32_USBControllerDevice, in WMI's own form, for the WMI stand-in, and the registry
    /// entry of the box's serial chip.
    /// </summary>
    public class DeviceEnumeratorTests : IDisposable
    {
        /// <summary>
        /// Left open: each row completes the DeviceID with a suffix and a closing quote ('A0' or
        /// 'B0'), so two rows can name the same controller or different ones.
        /// </summary>
        const string Controller = @"\\PC\root\cimv2:Win32_USBController.DeviceID=""PCI\\VEN_8086&DEV_A36D\\3&11583659&0&";
        /// <summary>
        /// Dependent half of a row, after the tab that separates it from the controller.
        /// </summary>
        const string Hub = "\t" + @"\\PC\root\cimv2:Win32_PnPEntity.DeviceID=""USB\\VID_0451&PID_2036\\5&2A5F3B2&0&1""";
        const string Ftdi = "\t" + @"\\PC\root\cimv2:Win32_PnPEntity.DeviceID=""FTDIBUS\\VID_0403+PID_6001+IG0001A\\0000""";
        /// <summary>
        /// Matches the Ftdi DeviceID; Given adds its 0000 instance subkey with PortName.
        /// </summary>
        const string FtdiKey = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_0403+PID_6001+IG0001A";
        readonly string rows = Path.GetTempFileName();

        public DeviceEnumeratorTests()
        {
            Environment.SetEnvironmentVariable("ZALVEREX_USB_CONTROLLER_DEVICES", rows);
        }
        void Given(bool registered, params string[] lines)
        {
            File.WriteAllLines(rows, lines);
            if (registered)
                Registry.LocalMachine.CreateSubKey(FtdiKey + @"\0000\Device Parameters").SetValue("PortName", DeviceTests.SerialPath);
        }
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZALVEREX_USB_CONTROLLER_DEVICES", null);
            File.Delete(rows);
            // false: no exception when the key was never created.
            Registry.LocalMachine.DeleteSubKeyTree(FtdiKey, false);
        }

        /// <summary>
        /// Cases: same controller with the key, different controllers, and same controller without
        /// the key; only the first lists SerialPath.
        /// </summary>
        [Theory]
        [InlineData(true, Controller + "A0\"" + Hub, Controller + "A0\"" + Ftdi, DeviceTests.SerialPath)]
        [InlineData(true, Controller + "A0\"" + Hub, Controller + "B0\"" + Ftdi, null)]
        [InlineData(false, Controller + "A0\"" + Hub, Controller + "A0\"" + Ftdi, null)]
        public void ListsTheSerialPortOfAHubWithAnFtdiDeviceOnItsController(bool registered, string hub, string ftdi, string port)
        {
            Given(registered, hub, ftdi);
            Assert.Equal(port == null ? new string[0] : new[] { port }, new DeviceEnumerator().Ports);
        }

        [Fact]
        public void DeviceOnAnAbsentPortConnectsOnTheEnumeratedPort()
        {
            Given(true, Controller + "A0\"" + Hub, Controller + "A0\"" + Ftdi);
            // The requested port does not exist, so the Connection finishes only if the device
            // falls back to the enumerated port, which the Box serves.
            using (new BoxProcess("--serial " + DeviceTests.SerialPath))
            using (var connection = new DeviceTests.Connection("/dev/ttyUSB_absent"))
                Assert.Equal(DeviceTests.SerialPath, connection.Device.PortName);
        }
    }
}
