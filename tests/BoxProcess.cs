/*
 * Runs the Box program under mono as a child process, sends it commands on standard input and
 * keeps every output line in a list guarded by a lock. The constructor returns only after the Box
 * prints its ready line. WaitForLine and Wait poll until a condition holds or 15 seconds pass, and
 * disposal kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviRio.ZalveRex.Tests
{
    /// <summary>
    /// The box stand-in (stubs/Box) run as its own process; its output lines are kept for the tests.
    /// </summary>
    sealed class BoxProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public BoxProcess(string arguments)
        {
            // Box.exe is looked up next to the test assembly.
            var exe = Path.Combine(Path.GetDirectoryName(typeof(BoxProcess).Assembly.Location), "Box.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Output lines arrive on another thread, so both the handler and Lines take the lock;
            // the null Data at the end of output is skipped.
            process.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // Blocks until the Box reports it is ready, so no test reaches it before it listens.
            WaitForLine("Box ready");
        }
        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
        }
        public string WaitForLine(string start)
        {
            string line = null;
            // Matches a prefix against all lines so far and returns the first match, so a line
            // printed before the call already counts.
            Wait(() => (line = Lines.FirstOrDefault(it => it.StartsWith(start))) != null, "box line " + start);
            return line;
        }
        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }
        /// <summary>
        /// Polls every 20 ms; DoEvents pumps the calling thread's window messages, so work queued
        /// to a form on the test thread can run while waiting. Throws TimeoutException after
        /// timeout ms.
        /// </summary>
        public static void Wait(Func<bool> condition, string what, int timeout = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                    throw new TimeoutException("Timed out waiting for " + what);
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
        }
        public void Dispose()
        {
            // Kill throws if the process has already exited, as on a second Dispose; that is
            // ignored, and the wait is capped at 5 seconds.
            try { process.Kill(); }
            catch { }
            process.WaitForExit(5000);
        }
    }
}
