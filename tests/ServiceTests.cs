/*
 * Runs the relay executable as a Windows service registered through sc.exe, then checks that it
 * forwards a locally sent message to the StandIn fixture's output folder and that an open MainForm
 * shows a stop made outside it. Stubs puts the programs of stubs/bin first on PATH and points
 * their state variables at one temporary folder for the test run, so sc.exe and netsh.exe resolve
 * there. The assembly attribute runs tests one at a time because they share PATH, environment
 * variables, ConfigStore.BaseDir and the installed service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using WorkspaceRelay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ServiceTests : IClassFixture<StandIn>
    {
        private readonly StandIn g;

        public ServiceTests(StandIn g)
        {
            this.g = g;
            Stubs.OnPath();
        }

        [Fact]
        public void RelayRunsAsAServiceThroughTheServiceControlManager()
        {
            // The exe path is built from the repository root that StandIn.Root finds, so the relay
            // project must already be built for Debug net48.
            string exe = Path.Combine(StandIn.Root(), "002_WorkspaceRelay", "bin", "Debug", "net48", "WorkspaceRelay.exe");
            Settings s = Relay.For(g);
            // The service reads the configuration from the relay's real base folder.
            ConfigStore.BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WorkspaceRelay");
            string cfg = Path.Combine(ConfigStore.BaseDir, "config.ini"), backup = cfg + ".test-backup";
            // Any existing config.ini is copied aside and restored in the finally block, because
            // ConfigStore.Save overwrites it.
            if (File.Exists(cfg)) File.Copy(cfg, backup, true);
            try
            {
                ConfigStore.Save(s);
                Assert.False(ServiceHelper.IsInstalled());
                // binPath holds the quoted exe path followed by /service, with the inner quotes
                // escaped so a path with spaces stays one argument; sc.exe must exit with 0.
                Assert.Equal(0, Stubs.Run("sc.exe", "create " + EventLogger.ServiceName + " binPath= \"\\\"" + exe + "\\\" /service\" start= auto"));
                Assert.True(ServiceHelper.IsInstalled());
                Assert.False(ServiceHelper.IsRunning());
                ServiceHelper.Start();
                Assert.True(ServiceHelper.IsRunning());

                int before = g.Arrived().Length;
                // Sending is retried until it stops throwing, because the service may not accept
                // connections right after Start returns.
                Relay.WaitFor(() => { try { Relay.SendLocal(s, "servicio@example.com", "Desde el servicio"); return true; } catch { return false; } });
                Relay.WaitFor(() => Spool.Count(s.SentDir()) == 1);
                // Arrived is sorted, so index before is the first file that came in after the
                // count was taken.
                Assert.Contains("To: servicio@example.com", File.ReadAllText(g.Arrived()[before]));

                // The window shows a stop made outside it, as from the services console.
                MainForm f = new MainForm();
                f.Show();
                try
                {
                    Assert.NotNull(Ui.Find<Label>(f, "● SERVICIO DE WINDOWS ACTIVO"));
                    ServiceHelper.Stop();
                    Relay.WaitFor(() => Ui.Find<Label>(f, "● SERVICIO DE WINDOWS DETENIDO") != null);
                }
                finally { f.Close(); }
                Assert.True(ServiceHelper.IsInstalled());
                Assert.False(ServiceHelper.IsRunning());
            }
            finally
            {
                // Errors are swallowed so that cleanup cannot replace the test's own failure, and
                // the service is removed even after a failed assertion.
                try { Stubs.Run("sc.exe", "delete " + EventLogger.ServiceName); } catch { }
                if (File.Exists(backup)) File.Copy(backup, cfg, true); else File.Delete(cfg);
                File.Delete(backup);
            }
        }
    }

    /// <summary>The stand-ins of stubs/bin first on PATH, with their state in a folder of this run.</summary>
    public static class Stubs
    {
        /// <summary>
        /// Created once per process by the static initializer, so every test class shares one state
        /// folder.
        /// </summary>
        public static readonly string State = Relay.TempDir();

        public static void OnPath()
        {
            string bin = Path.Combine(StandIn.Root(), "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The StartsWith check keeps PATH from growing each time a test constructor calls
            // this; the ':' separator is the one used under Mono.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Environment.SetEnvironmentVariable("SC_STATE_DIR", Path.Combine(State, "sc"));
            Environment.SetEnvironmentVariable("NETSH_STATE", Path.Combine(State, "netsh-rules.txt"));
            Environment.SetEnvironmentVariable("EXPLORER_LOG", Path.Combine(State, "explorer.log"));
        }

        public static int Run(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child process.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
