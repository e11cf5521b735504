using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>Starts the Google stand-in of stubs/ on free loopback ports for one test class.</summary>
    public class StandIn : IDisposable
    {
        public const string User = "usuario@example.com", Password = "clave-app", Refused = "noexiste@example.com";
        /// <summary>
        /// Ports are chosen when the instance is built, before the process starts.
        /// </summary>
        public int Smtp = FreePort(), Smtps = FreePort(), Http = FreePort();
        /// <summary>
        /// The GUID keeps each run's output folder separate, and Arrived reads .eml files from it.
        /// </summary>
        public string OutDir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        private readonly Process proc;

        public StandIn()
        {
            string root = Root();
            string certs = Path.Combine(root, "stubs", "certs");
            string args = "--out \"" + OutDir + "\" --smtp " + Smtp + " --smtps " + Smtps + " --http " + Http +
                " --cert \"" + Path.Combine(certs, "localhost.pfx") + "\" --certpass standin --refuse " + Refused +
                " --user " + User + " --pass " + Password;
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(root, "stubs", "GoogleStandIn", "bin", "Debug", "net48", "GoogleStandIn.exe") + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            proc = Process.Start(psi);
            // ReadLine blocks until the program prints its first line; any other text, or null at
            // end of output, throws.
            if (proc.StandardOutput.ReadLine() != "stand-in ready") throw new InvalidOperationException("stand-in did not start");
        }

        public static string Root()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public static int FreePort()
        {
            // Port 0 lets the system assign a free port, which is read back and released before it
            // is returned.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>The .eml files that arrived, oldest first.</summary>
        public string[] Arrived()
        {
            string[] f = Directory.GetFiles(OutDir, "*.eml");
            Array.Sort(f);
            return f;
        }

        public void Dispose()
        {
            // Errors from Kill are ignored, for example when the process has already exited.
            try { proc.Kill(); } catch { }
        }
    }
}
