/*
 * Opens the window on the port and baud given as arguments, defaulting to COM1 and 115200; a
 * non-numeric baud throws.
 */
using System;
using System.Windows.Forms;

namespace JalviRio.ZalveRex.InterfaceGenius
{
    static class Program
    {
        /// <summary>
        /// Usage: JalviRio.ZalveRex.InterfaceGenius.exe [PORTNAME [BAUDRATE]]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args.Length > 0 ? args[0] : "COM1", args.Length > 1 ? int.Parse(args[1]) : 115200));
        }
    }
}
