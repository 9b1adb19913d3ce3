using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLVEDEX.Tests
{
    /// <summary>A player process started as the README starts it: the player stand-in with the program's arguments.</summary>
    public sealed class PlayerProcess : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public PlayerProcess(string arguments, IDictionary<string, string> environment = null,
            string playerDirectory = null)
        {
            string player = Path.Combine(playerDirectory ?? AppContext.BaseDirectory, "UnityPlayer.dll");
            var start = new ProcessStartInfo("dotnet", "\"" + player + "\" " + arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment) start.Environment[pair.Key] = pair.Value;
            }
            process = new Process { StartInfo = start };
            // Both streams land in one buffer. The handlers run on other threads, so every access
            // takes the lock.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Standard output and error, as printed so far.</summary>
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Waits for the process to end and returns its exit code; kills it past the timeout.</summary>
        public int WaitForExit(int timeoutMs = 60000)
        {
            if (!process.WaitForExit(timeoutMs))
            {
                // Kill(true) ends the whole process tree, not just the player.
                process.Kill(true);
                throw new TimeoutException("player did not exit in time:\n" + Output);
            }
            // Once the timed wait returns true, this untimed wait lets the redirected output
            // finish reaching the handlers before Output is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // A player left running by a failed test is killed here.
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }

        /// <summary>A UDP and TCP port free on 127.0.0.1 at the time of the call.</summary>
        public static int FreePort()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Port 0 lets the system pick a free UDP port. The same port is then checked as
                // free for TCP. Both are released on return, so another process can take the port
                // before it is used.
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                var tcp = new TcpListener(IPAddress.Loopback, port);
                tcp.Start();
                tcp.Stop();
                return port;
            }
        }
    }
}
