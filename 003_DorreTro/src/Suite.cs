/*
 * Holds the installer's choices and the paths derived from them, the relay's data folder and a
 * timestamped setup log in the temp folder. Every program and manual path is built from
 * InstallDir, so changing it moves them all; for example the relay becomes
 * InstallDir\MailRelay\WorkspaceRelay.exe.
 */
using System;
using System.IO;

namespace DorreTro
{
    /// <summary>Opciones elegidas en el asistente.</summary>
    public class InstallOptions
    {
        public string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "JalneRio");
        public bool Relay = true;
        public bool Enviador = true;
        public bool Manuals = true;
        public bool RelayAsService;
        public bool StartService;
        public bool Firewall;
        public bool DesktopIcons;

        public string RelayDir() { return Path.Combine(InstallDir, "MailRelay"); }
        public string RelayExe() { return Path.Combine(RelayDir(), "WorkspaceRelay.exe"); }
        public string EnviadorDir() { return Path.Combine(InstallDir, "Enviador"); }
        public string EnviadorExe() { return Path.Combine(EnviadorDir(), "EnviadorCorreos.exe"); }
        public string ManualsDir() { return Path.Combine(InstallDir, "Manuales"); }
        public string RelayManual() { return Path.Combine(ManualsDir(), "Manual - JalneRio WorkSpace Mail Relay.pdf"); }
        public string EnviadorManual() { return Path.Combine(ManualsDir(), "Manual - JalneRio Enviador de Correo.pdf"); }
    }

    public static class Suite
    {
        /// <summary>Carpeta de configuracion, cola y registros del relay (la misma que usa el relay).</summary>
        public static string DataDir()
        {
            // Same path as the relay's ConfigStore.BaseDir, CommonApplicationData\WorkspaceRelay;
            // the two must stay equal to name the same folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WorkspaceRelay");
        }
    }

    /// <summary>Registro detallado de la instalacion en la carpeta temporal.</summary>
    public static class SetupLog
    {
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "JalneRio_Suite_Setup.log");
        private static readonly object Sync = new object();

        public static void Write(string line)
        {
            try
            {
                // The lock keeps lines from different threads from interleaving; any write error
                // is dropped so logging never stops the setup.
                lock (Sync) File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
