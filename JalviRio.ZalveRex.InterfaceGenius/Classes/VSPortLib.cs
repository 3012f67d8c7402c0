/*
 * Collects COM port names of FTDI USB serial adapters that sit on the same USB controller as a
 * device with vendor ID 0451 and product ID 2036. The constructor reads every controller-to-device
 * link from WMI's Win32_USBControllerDevice into a list, picks the links for the 0451/2036 device,
 * then finds an FTDI 0403/6001 device among links sharing that controller. For each match it reads
 * PortName from the device's registry parameters into Ports. RadioParameters is a separate holder
 * for baud, HS and type values of two radios.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using JalviRio.ZalveRex.InterfaceGenius.Classes;
using JalviRio.ZalveRex.InterfaceGenius;

namespace JalviRio.ZalveRex.InterfaceGenius.Classes
{
    public class RadioParameters
    {
        public int Radio1_Baud { get; set; }
        public int Radio1_HS { get; set; }
        public int Radio1_Type { get; set; }
        public int Radio2_Baud { get; set; }
        public int Radio2_HS { get; set; }
        public int Radio2_Type { get; set; }
    }
    internal class DeviceEnumerator
    {
        private List<USBController> Controllers { get; set; }
        public List<String> Ports { get; private set; }
        internal DeviceEnumerator()
        {
            Controllers = new List<USBController>();
            Ports = new List<string>();

            RegistryKey RootKey  = Registry.LocalMachine;
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice");
            var usbControllers = searcher.Get();
            foreach (var queryObj in usbControllers)
                Controllers.Add(new USBController { Antecedent = queryObj["Antecedent"].ToString(), Dependent = queryObj["Dependent"].ToString() });
            // The C# literal holds two backslashes because WMI object paths write backslashes
            // doubled.
            foreach (var controller in Controllers.Where(it => it.Dependent.Contains("USB\\\\VID_0451&PID_2036")).ToList())
            {
                // Links with the same Antecedent share one controller, so this lists every device
                // on the matched device's controller.
                var connectedDevices = Controllers.Where(it=> it.Antecedent== controller.Antecedent).ToList();
                // Only the first FTDI device on that controller is taken.
                var serialPort = connectedDevices.Where(it => it.Dependent.Contains("FTDIBUS\\\\VID_0403+PID_6001")).FirstOrDefault();
                if (serialPort != null)
                {
                    // Captures everything after DeviceID=, including any closing quote, which is
                    // trimmed below.
                    var match = Regex.Match(serialPort.Dependent, "DeviceID=(.*)");
                    if (match.Success)
                    {
                        try
                        {
                            // The WMI DeviceID has doubled backslashes and may carry quotes; the
                            // quotes are trimmed and the backslashes undoubled so the value can
                            // serve as a registry path under Enum.
                            var regKey = match.Groups[1].Value.Trim('\"').Replace(@"\\", @"\");
                            using (RegistryKey newKey = RootKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + regKey + @"\Device Parameters", false))
                                Ports.Add(newKey.GetValue("PortName").ToString());
                        }
                        catch
                        {
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Antecedent holds the WMI path of a USB controller and Dependent the path of a device
        /// attached to it.
        /// </summary>
        private class USBController
        {

            public String Antecedent { get; set; }
            public String Dependent { get; set; }
        }
    }

}
