/*
 * A command-line tool that opens a Bootloader on an address and port, or with "uart" on a serial
 * port and baud rate. It then runs one command and returns an exit code: 0 on success, 1 on
 * failure and 2 on bad usage. Upload attaches handlers to the bootloader's three upload events and
 * starts the upload. It then blocks on a ManualResetEvent, which the completed or refused handler
 * sets. The application is started only if no refusal was seen.
 */
using System;
using System.IO;
using System.Threading;
using JalviRio.ZalveRex.Bootloader;

namespace JalviRio.ZalveRex.Bootloader.Example
{
    /// <summary>
    /// Usage: BootloaderExample.exe ADDRESS|SERIALPORT PORT|BAUD [uart] version|erase|run|upload FILE.hex
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // "uart" counts only as the third argument and moves the command from index 2 to 3;
            // for "COM3 115200 uart version", command is 3 and four arguments pass the check
            // below.
            bool uart = args.Length > 2 && args[2] == "uart";
            int command = uart ? 3 : 2;
            if (args.Length <= command)
            {
                Console.WriteLine("Usage: BootloaderExample.exe ADDRESS|SERIALPORT PORT|BAUD [uart] version|erase|run|upload FILE.hex");
                return 2;
            }
            // int.Parse throws FormatException for a non-numeric second argument, before any
            // Bootloader exists.
            using (var bootloader = new Bootloader(args[0], int.Parse(args[1]), uart))
            {
                switch (args[command])
                {
                    case "version":
                        // A false result from Connect exits with 1 before DeviceType or Version is
                        // read.
                        if (!bootloader.Connect())
                            return Fail("No bootloader found");
                        Console.WriteLine("{0} {1}.{2}", Helper.GetDeviceName(bootloader.DeviceType),
                            bootloader.Version.MajorVersion, bootloader.Version.MinorVersion);
                        return 0;
                    case "erase":
                        return bootloader.EraseProgram() ? Succeed("Erased") : Fail("Erase failed");
                    case "run":
                        bootloader.RunApplication();
                        return Succeed("Application started");
                    case "upload":
                        return Upload(bootloader, File.ReadAllLines(args[command + 1]));
                    default:
                        return Fail("Unknown command " + args[command]);
                }
            }
        }
        static int Upload(Bootloader bootloader, string[] hexLines)
        {
            var done = new ManualResetEvent(false);
            Exception error = null;
            // Handlers are attached before UploadApplication runs, so events raised during that
            // call still reach them. A sender that is an Exception marks a refused upload: the
            // error is kept and the wait is released at once. Any other sender is printed as a
            // line count.
            bootloader.UploadStarted += (sender, e) =>
            {
                error = sender as Exception;
                Console.WriteLine(error != null ? "Upload refused: " + error.Message : "Upload started: " + sender + " lines");
                if (error != null)
                    done.Set();
            };
            bootloader.UploadProcess += (sender, e) => Console.WriteLine("Uploaded " + sender + " lines");
            bootloader.UploadCompleted += (sender, e) =>
            {
                Console.WriteLine("Upload completed");
                done.Set();
            };
            bootloader.UploadApplication(hexLines);
            // WaitOne returns false when 120000 ms (two minutes) pass and neither the completed
            // handler nor the refusal handler has set the event.
            if (!done.WaitOne(120000))
                return Fail("Upload timed out");
            // A refusal returns 1 with no further message, since the UploadStarted handler has
            // already printed it.
            if (error != null)
                return 1;
            bootloader.RunApplication();
            return Succeed("Application started");
        }
        static int Succeed(string message)
        {
            Console.WriteLine(message);
            return 0;
        }
        static int Fail(string message)
        {
            Console.WriteLine(message);
            return 1;
        }
    }
}
