/*
 * Drives the installer, its wizard and the uninstaller against a scratch folder, with the programs
 * from stubs/bin on PATH. Each step checks files, shortcuts, the registry key, the service and the
 * firewall rule. The constructor moves any existing data folder aside and writes a config.ini with
 * a free listen port. Dispose uninstalls whatever a test left, restores the working folder and
 * moves the saved data back. Shortcuts are looked up in the scratch folder because it becomes the
 * working folder.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DorreTro;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// These values are taken when the instance is built, and xUnit builds one instance per
        /// test, so each test gets its own scratch folder.
        /// </summary>
        private readonly string scratch = Relay.TempDir(), oldDir = Environment.CurrentDirectory;
        private readonly string dataBackup;

        public SetupTests()
        {
            Stubs.OnPath();
            // Under Mono the Start menu and desktop folders are "": shortcuts land in the working folder.
            Environment.CurrentDirectory = scratch;
            dataBackup = Suite.DataDir() + ".test-backup";
            // A backup that already exists is left untouched, so its contents are not replaced by
            // this run's data.
            if (Directory.Exists(Suite.DataDir()) && !Directory.Exists(dataBackup)) Directory.Move(Suite.DataDir(), dataBackup);
            Directory.CreateDirectory(Suite.DataDir());
            // A free port keeps the installed relay from clashing with anything already listening
            // on its default port.
            File.WriteAllText(Path.Combine(Suite.DataDir(), "config.ini"), "ListenPort=" + StandIn.FreePort() + "\n");
        }

        public void Dispose()
        {
            // Uninstalls without purging and ignores errors for the case where the test has
            // already uninstalled or never installed.
            try { new Uninstaller(Path.Combine(scratch, "JalneRio"), false).Run(); } catch { }
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(scratch, true);
            // Data is restored only when the constructor moved some aside; otherwise the data
            // folder the test created stays in place.
            if (Directory.Exists(dataBackup))
            {
                if (Directory.Exists(Suite.DataDir())) Directory.Delete(Suite.DataDir(), true);
                Directory.Move(dataBackup, Suite.DataDir());
            }
        }

        private InstallOptions Options()
        {
            InstallOptions o = new InstallOptions();
            o.InstallDir = Path.Combine(scratch, "JalneRio");
            o.RelayAsService = o.StartService = o.Firewall = o.DesktopIcons = true;
            return o;
        }

        /// <summary>
        /// An exit code of 0 is read as the named rule being present; any other code counts as
        /// absent.
        /// </summary>
        private static bool RuleExists() { return Stubs.Run("netsh.exe", "advfirewall firewall show rule \"name=JalneRio WorkSpace Mail Relay\"") == 0; }

        private static string SuiteKey()
        {
            // Returns null when the key is missing, which is how the tests check that uninstall or
            // rollback removed it.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JalneRio\\Suite"))
                return k == null ? null : (string)k.GetValue("InstallDir");
        }

        [Fact]
        public void InstallUpgradeAndUninstallKeepingData()
        {
            InstallOptions o = Options();
            new Installer(o).Run();
            foreach (string f in new string[] { o.RelayExe(), o.EnviadorExe(), o.EnviadorExe() + ".config", o.RelayManual(), o.EnviadorManual(),
                Path.Combine(o.InstallDir, "JalneRio.ico"), Path.Combine(o.InstallDir, "Desinstalar.exe"), Path.Combine(o.InstallDir, "unins.dat") })
                Assert.True(File.Exists(f), f);
            // The installed contract is the one the licence page shows.
            Assert.Equal(Texts.Contract.Replace("\r\n", "\n"), File.ReadAllText(Path.Combine(o.InstallDir, "Contrato_de_Uso.txt")).Replace("\r\n", "\n"));
            // The Start menu group folder resolves under the working folder, which here is the
            // same path as InstallDir; 0x4C is the header size that opens every shell link file.
            byte[] lnk = File.ReadAllBytes(Path.Combine(scratch, "JalneRio", "JalneRio WorkSpace Mail Relay.lnk"));
            Assert.Equal(0x4C, lnk[0]);
            // The target path must appear followed by a NUL in the raw bytes, so a longer path
            // that merely begins with it does not match.
            Assert.Contains(o.RelayExe() + "\0", Encoding.Default.GetString(lnk));
            Assert.True(File.Exists(Path.Combine(scratch, "JalneRio Enviador de Correo.lnk")));
            Assert.Equal(o.InstallDir, SuiteKey());
            Assert.True(Sys.ServiceExists());
            Assert.True(WorkspaceRelay.ServiceHelper.IsRunning());
            Assert.True(RuleExists());

            // The Enviador's exe, which no process runs: overwriting the running service's exe would crash it.
            File.WriteAllText(o.EnviadorExe(), "viejo");
            // A second run over an existing install is logged as an upgrade and must replace the
            // exe marked with "viejo".
            new Installer(o).Run();
            Assert.Contains("(actualizacion)", File.ReadAllText(SetupLog.FilePath));
            Assert.NotEqual("viejo", File.ReadAllText(o.EnviadorExe()));

            // Passing false keeps the data folder, as the last assertion checks, while the files,
            // shortcuts, key, service and rule are removed.
            new Uninstaller(o.InstallDir, false).Run();
            Assert.False(Directory.Exists(o.InstallDir));
            Assert.False(File.Exists(Path.Combine(scratch, "JalneRio Enviador de Correo.lnk")));
            Assert.False(Directory.Exists(Path.Combine(scratch, "JalneRio")));
            Assert.Null(SuiteKey());
            Assert.False(Sys.ServiceExists());
            Assert.False(RuleExists());
            Assert.True(File.Exists(Path.Combine(Suite.DataDir(), "config.ini")));
        }

        /// <summary>
        /// Looks for a process whose NUL-separated command line in /proc holds the exe as a whole
        /// argument, which is how mono receives it; entries that vanish or cannot be read are
        /// skipped.
        /// </summary>
        private static bool Started(string exe)
        {
            foreach (string d in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(exe + "\0")) return true; } catch { }
            return false;
        }

        [Fact]
        public void WizardWaitsForTheLicenceAndAFolderThenInstallsAndOpensThePrograms()
        {
            InstallOptions o = Options();
            WizardForm w = new WizardForm(false, null);
            w.Show();
            // OK answers every dialog the wizard raises while these pages run.
            using (Dialogs warnings = Dialogs.Answer(DialogResult.OK))
            {
                Ui.Click(w, "Siguiente");
                Ui.Click(w, "Siguiente");
                Assert.NotNull(Ui.Find<Label>(w, "Contrato de licencia de uso"));
                Ui.Find<RadioButton>(w, "Acepto los términos del contrato").PerformClick();
                Ui.Click(w, "Siguiente");
                Ui.Click(w, "Siguiente");
                // The folder box is found by the text it starts with; clearing it must raise one
                // warning and keep the wizard on the folder page.
                TextBox folder = Ui.Find<TextBox>(w, "JalneRio");
                folder.Text = "";
                Ui.Click(w, "Siguiente");
                Assert.Single(warnings.Seen);
                Assert.NotNull(Ui.Find<Label>(w, "Carpeta de destino"));
                folder.Text = o.InstallDir;
                // Four more pages lead to the Instalar button.
                for (int i = 0; i < 4; i++) Ui.Click(w, "Siguiente");
                Ui.Click(w, "Instalar");
                Relay.WaitFor(() => Ui.Find<Label>(w, "Instalación completada") != null);
                // The count is still one, so the install itself raised no dialog.
                Assert.Single(warnings.Seen);
            }
            Assert.True(WorkspaceRelay.ServiceHelper.IsRunning());
            Ui.Find<CheckBox>(w, "Abrir JalneRio Enviador de Correo").Checked = true;
            // With the checkbox set, Finalizar disposes the wizard and starts both programs, which
            // Started then finds in /proc.
            Ui.Click(w, "Finalizar");
            Assert.True(w.IsDisposed);
            Relay.WaitFor(() => Started(o.RelayExe()) && Started(o.EnviadorExe()));
        }

        [Fact]
        public void FailedFreshInstallRollsBackAndPurgeDeletesData()
        {
            InstallOptions o = Options();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Without the Service Control Manager the service step fails halfway.
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
            try { Assert.ThrowsAny<Exception>(() => new Installer(o).Run()); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // Rollback must remove the install folder, the shortcut group and the registry key.
            Assert.False(Directory.Exists(o.InstallDir));
            Assert.False(Directory.Exists(Path.Combine(scratch, "JalneRio")));
            Assert.Null(SuiteKey());

            // Without the service step the install succeeds, and uninstalling with true then
            // deletes the data folder as well.
            o.RelayAsService = false;
            new Installer(o).Run();
            new Uninstaller(o.InstallDir, true).Run();
            Assert.False(Directory.Exists(o.InstallDir));
            Assert.False(Directory.Exists(Suite.DataDir()));
        }
    }
}
