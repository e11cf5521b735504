using System;
using System.IO;
using System.Windows.Forms;

namespace DorreTro
{
    static class Program
    {
        /// <summary>
        /// Sin argumentos: asistente de instalacion. /uninstall: asistente de desinstalacion de la
        /// carpeta de este ejecutable (Desinstalar.exe). /uninstall /S: desinstalacion sin ventana.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool uninstall = Array.IndexOf(args, "/uninstall") >= 0;
            bool silent = Array.IndexOf(args, "/S") >= 0;
            string dir = Path.GetDirectoryName(Sys.SelfPath());
            if (uninstall && silent)
            {
                try { new Uninstaller(dir, false).Run(); }
                catch (Exception ex) { SetupLog.Write("ERROR: " + ex); return 1; }
                Uninstaller.ScheduleSelfDelete();
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WizardForm wizard = new WizardForm(uninstall, uninstall ? dir : null);
            Application.Run(wizard);
            if (uninstall && wizard.Completed) Uninstaller.ScheduleSelfDelete();
            return 0;
        }
    }
}
