/*
 * Drives the relay's Windows service through sc.exe by EventLogger.ServiceName, and holds
 * RelayService, which runs Engine with the saved settings. State parses sc query output,
 * IsInstalled and IsRunning read it, and Run issues a verb and then polls State until the wanted
 * state shows up.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace WorkspaceRelay
{
    /// <summary>Consulta, inicia y detiene el servicio de Windows del relay mediante sc.exe.</summary>
    public static class ServiceHelper
    {
        private static string Sc(string args, out int exit)
        {
            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exit = p.ExitCode;
                return o;
            }
        }

        private static string State()
        {
            try
            {
                int exit;
                string o = Sc("query " + EventLogger.ServiceName, out exit);
                // Any nonzero exit, as for a service that does not exist, counts as not installed
                // (null); output with no STATE line gives an empty string, which means installed
                // but not running.
                if (exit != 0) return null;
                foreach (string line in o.Split('\n'))
                    if (line.Trim().StartsWith("STATE")) return line.ToUpperInvariant();
                return "";
            }
            catch { return null; }   // sin sc.exe: no hay servicio
        }

        public static bool IsInstalled() { return State() != null; }

        public static bool IsRunning()
        {
            string st = State();
            return st != null && st.Contains("RUNNING");
        }

        private static void Run(string verb, string wanted)
        {
            int exit;
            string o = Sc(verb + " " + EventLogger.ServiceName, out exit);
            // Fails at once when sc.exe refuses the verb, using its output as the message.
            if (exit != 0) throw new InvalidOperationException(o.Trim());
            // Polls up to 60 times, 500 ms apart, so a start or stop waits about 30 seconds before
            // timing out.
            for (int i = 0; i < 60; i++)
            {
                string st = State();
                if (st != null && st.Contains(wanted)) return;
                Thread.Sleep(500);
            }
            throw new System.TimeoutException("El servicio no respondió a tiempo.");
        }

        public static void Start() { Run("start", "RUNNING"); }

        public static void Stop() { Run("stop", "STOPPED"); }
    }

    /// <summary>El relay como servicio de Windows (WorkspaceRelay.exe /service).</summary>
    public class RelayService : ServiceBase
    {
        private readonly Engine engine = new Engine();

        public RelayService() { ServiceName = EventLogger.ServiceName; }

        protected override void OnStart(string[] args) { engine.Start(ConfigStore.Load()); }

        protected override void OnStop() { engine.Stop(); }
    }
}
