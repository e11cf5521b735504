/*
 * Runs RelayService as a Windows service when any argument is /service; otherwise runs MainForm as
 * a desktop window.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WorkspaceRelay
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "/service") >= 0)
            {
                ServiceBase.Run(new RelayService());
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
