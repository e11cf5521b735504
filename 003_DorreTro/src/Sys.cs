/*
 * Does the installer's system work: copying embedded resources to disk, registering and
 * controlling the relay service through sc.exe, adding and removing an inbound firewall rule
 * through netsh, finding and killing suite programs that run from a folder, and writing .lnk files
 * byte by byte. Exec runs every external command and logs its exit code; Sc wraps it to throw on a
 * nonzero exit, while stop, start, delete and rule removal call Exec directly and tolerate
 * failure. Service state comes from parsing sc query output and is polled by WaitState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace DorreTro
{
    /// <summary>
    /// Operaciones del sistema: recursos incrustados, servicio de Windows (sc.exe), firewall
    /// (netsh), procesos de la suite y accesos directos (.lnk).
    /// </summary>
    public static class Sys
    {
        /// <summary>El mismo nombre que EventLogger.ServiceName del relay.</summary>
        public const string ServiceName = "JalneRioWorkspaceRelay";
        private const string RuleName = "JalneRio WorkSpace Mail Relay";
        private static readonly string[] Programs = { "WorkspaceRelay.exe", "EnviadorCorreos.exe" };

        public static string SelfPath() { return Assembly.GetExecutingAssembly().Location; }

        public static long ResourceSize(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                return s == null ? 0 : s.Length;
        }

        public static void ExtractResource(string name, string path)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidOperationException("El instalador no contiene el archivo " + name + ".");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                // Clears attributes such as read-only so File.Create can overwrite an existing
                // file.
                if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                using (FileStream f = File.Create(path)) s.CopyTo(f);
            }
        }

        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>Ejecuta un programa del sistema y devuelve su codigo de salida (y su salida).</summary>
        private static int Exec(string file, string args, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit so a full pipe cannot leave the
                // child blocked.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                SetupLog.Write(file + " " + args + " -> " + p.ExitCode);
                return p.ExitCode;
            }
        }

        private static string Sc(string args)
        {
            string o;
            if (Exec("sc.exe", args, out o) != 0) throw new InvalidOperationException("sc.exe " + args + ": " + o.Trim());
            return o;
        }

        private static string ServiceState()
        {
            string o;
            // A nonzero exit, as for a missing service, or a failure to start sc.exe gives null.
            try { return Exec("sc.exe", "query " + ServiceName, out o) == 0 ? o.ToUpperInvariant() : null; }
            catch { return null; }
        }

        private static bool WaitState(string wanted)
        {
            // Up to 60 polls 500 ms apart, about 30 seconds; returns false early once the service
            // no longer exists.
            for (int i = 0; i < 60; i++)
            {
                string st = ServiceState();
                if (st == null) return false;
                if (st.Contains(wanted)) return true;
                Thread.Sleep(500);
            }
            return false;
        }

        public static bool ServiceExists() { return ServiceState() != null; }

        public static void StopService()
        {
            string st = ServiceState();
            // Nothing to do when there is no service or it is already stopped; a failed stop is
            // only waited on, never thrown.
            if (st == null || st.Contains("STOPPED")) return;
            string o;
            Exec("sc.exe", "stop " + ServiceName, out o);
            WaitState("STOPPED");
        }

        public static bool StartService()
        {
            string o;
            // The exit code is ignored; success is judged only by WaitState seeing RUNNING.
            try { Exec("sc.exe", "start " + ServiceName, out o); }
            catch (Exception ex) { SetupLog.Write("sc.exe start: " + ex.Message); return false; }
            return WaitState("RUNNING");
        }

        public static void CreateOrUpdateService(string exe)
        {
            // The escaped inner quotes keep a path with spaces as one program followed by
            // /service, e.g. binPath= "\"C:\Program Files\JalneRio\MailRelay\WorkspaceRelay.exe\"
            // /service"; sc.exe needs the space after each name=.
            string opts = ServiceName + " binPath= \"\\\"" + exe + "\\\" /service\" start= auto DisplayName= \"JalneRio WorkSpace Mail Relay\"";
            if (ServiceExists())
            {
                StopService();
                Sc("config " + opts);
            }
            else Sc("create " + opts);
            Sc("description " + ServiceName + " \"Servidor SMTP local que reenvía los correos a Google Workspace.\"");
            // On failure Windows restarts the service after 60 s, for up to three failures, and
            // resets the failure count after 86400 s (one day).
            Sc("failure " + ServiceName + " reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        }

        public static void DeleteService()
        {
            if (!ServiceExists()) return;
            StopService();
            string o;
            Exec("sc.exe", "delete " + ServiceName, out o);
        }

        public static void AddFirewallRule(string exe)
        {
            // Deleting by name first makes a repeated install replace the rule instead of adding a
            // second one.
            RemoveFirewallRule();
            string o;
            if (Exec("netsh.exe", "advfirewall firewall add rule name=\"" + RuleName + "\" dir=in action=allow program=\"" + exe +
                     "\" enable=yes profile=any", out o) != 0)
                throw new InvalidOperationException(o.Trim());
        }

        public static void RemoveFirewallRule()
        {
            string o;
            // Exceptions are only logged, and a nonzero netsh exit, as when no such rule exists,
            // is not treated as an error.
            try { Exec("netsh.exe", "advfirewall firewall delete rule name=\"" + RuleName + "\"", out o); }
            catch (Exception ex) { SetupLog.Write("netsh: " + ex.Message); }
        }

        /// <summary>Ruta del programa de un proceso (bajo Mono, el .exe que ejecuta el runtime).</summary>
        private static string ProgramPath(Process p)
        {
            // When the main module's file name starts with mono and /proc/<pid>/cmdline exists,
            // the NUL-separated command line is searched for the first argument ending in .exe,
            // which is returned as a full path.
            string f = p.MainModule.FileName;
            string cmd = "/proc/" + p.Id + "/cmdline";
            if (Path.GetFileName(f).StartsWith("mono") && File.Exists(cmd))
                foreach (string a in File.ReadAllText(cmd).Split('\0'))
                    if (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return Path.GetFullPath(a);
            return f;
        }

        private static List<Process> Running(string dir)
        {
            List<Process> res = new List<Process>();
            if (string.IsNullOrEmpty(dir)) return res;
            // The trailing separator stops C:\App from matching C:\Apple; the comparison below
            // ignores case.
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                // Processes whose module cannot be read throw and are left out, so they are
                // neither reported nor killed.
                try
                {
                    if (p.Id == self) continue;
                    string f = ProgramPath(p);
                    if (f.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                        Array.IndexOf(Programs, Path.GetFileName(f)) >= 0) res.Add(p);
                }
                catch { }   // procesos del sistema sin acceso
            }
            return res;
        }

        public static bool AnyRunning(string dir) { return Running(dir).Count > 0; }

        public static void KillProcesses(string dir)
        {
            foreach (Process p in Running(dir))
            {
                // Each kill waits up to 10 s; failures, such as a process that already exited, are
                // ignored.
                try { p.Kill(); p.WaitForExit(10000); SetupLog.Write("Cerrado: " + p.Id); } catch { }
            }
        }

        /// <summary>
        /// Escribe un acceso directo en formato Shell Link (.lnk): destino como ruta local,
        /// descripcion, carpeta de trabajo, argumentos e icono ("archivo,indice").
        /// </summary>
        public static void CreateShortcut(string lnk, string target, string args, string workDir, string description, string icon)
        {
            // An icon given as "file,index" is split, e.g. "app.exe,2" gives app.exe and index 2;
            // without a valid index after the comma the whole string stays the path and the index
            // is 0.
            int iconIndex = 0;
            if (icon != null)
            {
                int comma = icon.LastIndexOf(',');
                if (comma > 0 && int.TryParse(icon.Substring(comma + 1), out iconIndex)) icon = icon.Substring(0, comma);
            }
            // LinkFlags: HasLinkInfo, HasName, HasWorkingDir, HasArguments, HasIconLocation, IsUnicode
            int flags = 0x02 | 0x04 | 0x10 | 0x80 | (args != null ? 0x20 : 0) | (icon != null ? 0x40 : 0);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Header: size 0x4C, the shell link CLSID, flags, attributes, three zeroed 8-byte
            // times, file size, icon index, show command and 12 bytes of hot key and reserved
            // fields, 76 bytes in all.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(0x20);                      // FILE_ATTRIBUTE_ARCHIVE
            w.Write(new byte[24]);              // fechas
            w.Write(0);                         // tamano del destino
            w.Write(iconIndex);
            w.Write(1);                         // SW_SHOWNORMAL
            w.Write(new byte[12]);              // tecla rapida y reservados

            // LinkInfo con VolumeID (disco fijo) y LocalBasePath
            byte[] basePath = Encoding.Default.GetBytes(Path.GetFullPath(target) + "\0");
            const int headerSize = 0x1C, volumeSize = 0x11;
            // LinkInfoSize covers the 0x1C header, the 0x11-byte VolumeID, the NUL-terminated path
            // and one zero byte for an empty common path suffix; e.g. a 20-byte path gives 28 + 17
            // + 20 + 1 = 66.
            w.Write(headerSize + volumeSize + basePath.Length + 1);
            w.Write(headerSize);
            w.Write(1);                         // VolumeIDAndLocalBasePath
            w.Write(headerSize);
            w.Write(headerSize + volumeSize);
            w.Write(0);
            w.Write(headerSize + volumeSize + basePath.Length);
            w.Write(volumeSize);
            w.Write(3);                         // DRIVE_FIXED
            w.Write(0);
            w.Write(0x10);
            w.Write((byte)0);
            w.Write(basePath);
            w.Write((byte)0);

            // Strings follow in the order their flags define: name, working dir, arguments, icon;
            // each is a 16-bit character count and UTF-16 text without terminator. Name and
            // working dir are always written, matching their always-set flags, while args and icon
            // are skipped when null, as their flags are then unset.
            foreach (string s in new string[] { description ?? "", workDir ?? "", args, icon })
            {
                if (s == null) continue;
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }
            w.Write(0);                         // sin bloques extra
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnk)));
            File.WriteAllBytes(lnk, ms.ToArray());
        }
    }
}
