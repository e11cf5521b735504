/*
 * Installs, rolls back and uninstalls the suite on Windows, and a list of "kind|path" lines ties
 * the three together. Installer.Run calls DoInstall, which checks rights and the OS version, stops
 * running copies, extracts embedded resources, writes the license text, copies the running setup
 * as the uninstaller, creates shortcuts, sets up the relay service and firewall, writes the
 * registry, and only then saves the list as unins.dat. Each item is added to that list as it is
 * created. When a fresh install fails, Rollback passes the same list to
 * Uninstaller.RemoveManifestItems. Uninstaller.Run later reads unins.dat back, or builds a fixed
 * list when it is absent, removes the items and registry keys, and optionally removes the user
 * data folder; both classes report through SetupLog and an optional Progress callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DorreTro
{
    /// <summary>
    /// Realiza la instalación. Registra cada archivo y acceso directo creados
    /// (unins.dat) para que la desinstalación borre solo lo que corresponde y
    /// nunca toque datos o programas del usuario. Un error a mitad de la
    /// instalación revierte los cambios efectuados.
    /// </summary>
    public class Installer
    {
        private const string ContractText = "CONTRATO DE LICENCIA DE USO Y RESPONSABILIDAD\nJalneRio Suite - Versión 1.0.0 - Año 2026\nBuenos Aires - Argentina\n\nEste contrato rige el uso de los programas incluidos en JalneRio Suite: JalneRio WorkSpace Mail Relay y JalneRio Enviador de Correo (en adelante, «los programas»).\n\nLea atentamente este documento. Si hace clic en «Acepto los términos del contrato» y continúa con la instalación, o si usa los programas, está aceptando estas normas.\n\n\n1. TITULARIDAD Y PROPIEDAD INTELECTUAL\n\nLos programas, su código fuente, sus nombres, su logotipo, sus manuales y su documentación son Propiedad Intelectual de JalneRio. Están protegidos por las leyes de derecho de autor de la República Argentina y por los tratados internacionales indicados en el punto 8.\n\nSin autorización escrita de JalneRio queda prohibido: (a) eliminar o alterar los avisos de autoría, el logotipo o este contrato; (b) presentar los programas como obra propia; (c) venderlos, alquilarlos o sublicenciarlos; (d) redistribuirlos modificados; (e) realizar ingeniería inversa, salvo en la medida en que la ley aplicable lo permita expresamente.\n\n\n2. LICENCIA DE USO\n\nGaltevio Soft desarrolló estos programas sin fines de lucro y otorga al Usuario una licencia de uso gratuita, no exclusiva, intransferible y revocable. La licencia no implica cesión de la propiedad intelectual.\n\n\n3. NORMAS DE USO\n\nEl Usuario se compromete a:\n\na) Usar los programas únicamente para fines lícitos y solo con cuentas, dominios y servidores de correo propios o con autorización expresa de su titular.\n\nb) Cumplir los términos de servicio, las políticas de uso aceptable y los límites de envío del proveedor de correo que utilice (por ejemplo Google Workspace, Microsoft 365 u otros).\n\nc) No emplearlos para enviar correo masivo no solicitado (spam), phishing, suplantación de identidad, malware, acoso, fraude ni contenido ilegal.\n\nd) Enviar correos únicamente a destinatarios respecto de los cuales tenga una base legal o el consentimiento que exija la normativa aplicable, y respetar las normas de comunicaciones comerciales y de protección de datos personales.\n\ne) Proteger sus credenciales (contraseñas de aplicación, Client Secret y tokens de OAuth 2.0), limitar las direcciones IP permitidas y no exponer el puerto del servidor local a Internet sin controles. Un servidor mal protegido puede ser usado por terceros para enviar correo en su nombre.\n\nf) Cumplir la normativa de protección de datos personales respecto de los correos que procese. JalneRio WorkSpace Mail Relay conserva copias de los mensajes (carpetas Cola, Enviados y Fallidos) y registros con remitente, destinatarios y asunto; el Usuario es responsable de protegerlos y eliminarlos según sus obligaciones legales (la configuración permite purgar los registros y definir los días de conservación).\n\ng) Verificar el contenido de los adjuntos antes de enviarlos y no enviar información confidencial o sensible sin cifrar.\n\nh) Mantener copias de seguridad y probar el funcionamiento en un entorno de prueba antes de usar los programas en producción.\n\n\n4. RESPONSABILIDAD DEL USUARIO\n\nEl uso de los programas, su configuración, el contenido de los mensajes y adjuntos, y todas las consecuencias que de ello deriven son responsabilidad exclusiva del Usuario, sea que los utilice de forma correcta, incorrecta, negligente o con fines indebidos.\n\n\n5. SIN GARANTÍAS\n\nLos programas se entregan «tal cual» (\"as is\"), sin garantías de ningún tipo, expresas o implícitas, incluidas las de comerciabilidad, idoneidad para un fin determinado, disponibilidad, ausencia de errores o entrega efectiva de los correos. Pueden producirse errores, demoras, duplicaciones o pérdida de mensajes.\n\n\n6. LIMITACIÓN DE RESPONSABILIDAD\n\nGaltevio Soft no es responsable por los daños y perjuicios, directos o indirectos, que pudieran provocar el uso de los programas, bien o mal intencionado, ni por su imposibilidad de uso. Esto incluye, entre otros: pérdida o retraso de correos, pérdida de datos, lucro cesante, interrupción de actividades, bloqueo o suspensión de cuentas por parte de los proveedores de correo, sanciones, reclamos de terceros y usos realizados por personas no autorizadas.\n\nEsta limitación rige en la máxima medida permitida por la ley aplicable y no excluye la responsabilidad que, por normas imperativas, no pueda excluirse.\n\n\n7. INDEMNIDAD\n\nEl Usuario mantendrá indemne a JalneRio frente a cualquier reclamo, sanción o gasto de terceros o de autoridades que se origine en el uso que haga de los programas.\n\n\n8. MARCO LEGAL DE REFERENCIA (no exhaustivo)\n\nNormas y tratados internacionales sobre software y propiedad intelectual:\n- Convenio de Berna para la Protección de las Obras Literarias y Artísticas (Acta de París, 1971): protección automática de las obras, incluidos los programas de computación, sin necesidad de registro.\n- Acuerdo sobre los Aspectos de los Derechos de Propiedad Intelectual relacionados con el Comercio - ADPIC / TRIPS (OMC, 1994): los programas de ordenador se protegen como obras literarias.\n- Tratado de la OMPI sobre Derecho de Autor - WCT (1996): reconoce la protección de los programas de ordenador como obras literarias.\n\nNormas internacionales sobre uso indebido de sistemas y comunicaciones:\n- Convenio sobre la Ciberdelincuencia (Budapest, 2001): acceso ilícito, interceptación, interferencia de datos y sistemas, y abuso de dispositivos.\n- Normas de protección de datos y de comunicaciones comerciales del país del destinatario, por ejemplo: Reglamento (UE) 2016/679 (RGPD/GDPR), Directiva 2002/58/CE (ePrivacy) y CAN-SPAM Act (EE.UU.).\n\nLegislación de la República Argentina:\n- Ley 11.723 - Régimen Legal de la Propiedad Intelectual, modificada por la Ley 25.036, que incluye expresamente los programas de computación (fuente y objeto) y sus contratos de licencia de uso.\n- Ley 26.388 - Delitos Informáticos (modificatoria del Código Penal).\n- Ley 27.411 - Aprobación de la adhesión de Argentina al Convenio sobre Ciberdelincuencia de Budapest.\n- Ley 25.326 - Protección de los Datos Personales.\n- Código Civil y Comercial de la Nación (contratos y responsabilidad civil).\n\nLas normas pueden modificarse con el tiempo; el Usuario debe verificar la legislación vigente en su país.\n\n\n9. LEY APLICABLE\n\nEste contrato se rige por las leyes de la República Argentina, sin perjuicio de las normas imperativas de otros países que resulten aplicables al Usuario. Toda controversia se someterá a los tribunales competentes de Buenos Aires, Argentina.\n\n\n10. ACEPTACIÓN\n\nEl uso de los programas implica el conocimiento y la aceptación de este contrato. Si no está de acuerdo, no instale ni utilice el software.\n\nEste texto es informativo y no constituye asesoramiento legal.\n\n© 2026 JalneRio - Todos los derechos reservados.\n";

        /// <summary>
        /// Options chosen for this run, read by DoInstall, CreateShortcuts, WriteRegistry and
        /// Rollback.
        /// </summary>
        private readonly InstallOptions o;
        /// <summary>
        /// Ordered "kind|path" lines (F file, L shortcut, D directory) for what this run created.
        /// The list becomes unins.dat, and Rollback removes exactly these entries, so anything
        /// created without a Rec call survives a failed install.
        /// </summary>
        private readonly List<string> manifest = new List<string>();
        /// <summary>
        /// Set at the start of DoInstall from IsInstalled. Run reads it to decide whether a failure
        /// may be rolled back.
        /// </summary>
        private bool upgrade;

        /// <summary>Progreso: porcentaje (0-100) y mensaje.</summary>
        public Action<int, string> Progress;

        /// <summary>
        /// Only keeps the options; nothing is created until Run is called.
        /// </summary>
        public Installer(InstallOptions options) { o = options; }

        /// <summary>
        /// Detects an existing installation from the suite key under HKLM. It returns true only
        /// when InstallDir is a non-empty string, and version can still be null when that value is
        /// missing or is not a string. Any exception, such as denied registry access, is reported
        /// as not installed.
        /// </summary>
        public static bool IsInstalled(out string dir, out string version)
        {
            dir = null; version = null;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JalneRio\\Suite"))
                {
                    if (k == null) return false;
                    dir = k.GetValue("InstallDir") as string;
                    version = k.GetValue("Version") as string;
                    return !string.IsNullOrEmpty(dir);
                }
            }
            catch { return false; }
        }

        /// <summary>Espacio aproximado que ocupará la instalación, en bytes.</summary>
        public static long RequiredBytes(InstallOptions o)
        {
            // Adds the size of each resource that the selected components extract, plus the icon,
            // which is always written.
            long total = 0;
            if (o.Relay) total += Sys.ResourceSize("WorkspaceRelay.exe");
            if (o.Enviador) total += Sys.ResourceSize("EnviadorCorreos.exe") + Sys.ResourceSize("EnviadorCorreos.exe.config");
            if (o.Manuals) total += Sys.ResourceSize("Manual_WorkSpace_Mail_Relay.pdf") + Sys.ResourceSize("Manual_Enviador_de_Correo.pdf");
            total += Sys.ResourceSize("JalneRio.ico");
            // The setup executable is copied as the uninstaller, so its own size on disk counts
            // too.
            total += new FileInfo(Sys.SelfPath()).Length; // desinstalador (copia del setup)
            // 2 * 1024 * 1024 is 2,097,152 bytes; for example, resources totalling 3,000,000 bytes
            // give 5,097,152.
            return total + 2 * 1024 * 1024; // + margen para carpeta y registros
        }

        /// <summary>
        /// Writes the message to the setup log first, then notifies the Progress callback. A null
        /// callback only skips the notification.
        /// </summary>
        private void Step(int pct, string msg)
        {
            SetupLog.Write(msg);
            if (Progress != null) Progress(pct, msg);
        }

        /// <summary>
        /// Appends one manifest line: kind "F" and path C:\App\a.ico become "F|C:\App\a.ico".
        /// RemoveManifestItems splits lines at fixed positions, so the kind must be a single
        /// character.
        /// </summary>
        private void Rec(string kind, string path) { manifest.Add(kind + "|" + path); }

        /// <summary>
        /// Runs the whole installation. Any exception is logged, rolls back only a fresh install,
        /// and is then rethrown to the caller.
        /// </summary>
        public void Run()
        {
            SetupLog.Write("==== Instalacion de JalneRio Suite 1.0.0 ====");
            try
            {
                DoInstall();
            }
            catch (Exception ex)
            {
                SetupLog.Write("ERROR: " + ex);
                // On an upgrade, the recorded paths can be the ones the earlier installation
                // already uses, and removing them would delete that installation's files as well.
                if (!upgrade)
                {
                    // A failing rollback is only logged, so it does not replace the original
                    // exception.
                    try { Rollback(); } catch (Exception ex2) { SetupLog.Write("Rollback: " + ex2.Message); }
                }
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        private void DoInstall()
        {
            string prevDir, prevVer;
            // Must come first in DoInstall: Run's catch depends on upgrade, and prevDir and
            // prevVer drive the process stop and the manifest merge below.
            upgrade = IsInstalled(out prevDir, out prevVer);
            if (upgrade) SetupLog.Write("Se detecto una instalacion previa " + prevVer + " en " + prevDir + " (actualizacion).");

            Step(3, "Verificando el sistema...");
            // Checked before any change to disk, service or registry, so these two failures leave
            // nothing behind to roll back.
            if (!Sys.IsAdmin())
                throw new InvalidOperationException("Se necesitan permisos de administrador.");
            // Major version 6 is the lowest accepted; anything lower aborts here.
            if (Environment.OSVersion.Version.Major < 6)
                throw new InvalidOperationException("Se requiere Windows Server 2008 / Windows Vista o superior.");

            // Creates the folder and any missing parents. It does nothing when the folder already
            // exists, as on an upgrade into the same folder.
            Directory.CreateDirectory(o.InstallDir);

            Step(8, "Deteniendo versiones anteriores en ejecucion...");
            // The service and running programs are stopped before files are overwritten, because
            // Windows does not let a running executable be replaced.
            if (Sys.ServiceExists()) Sys.StopService();
            // On a fresh install prevDir is null, so processes under the target folder are stopped
            // instead.
            Sys.KillProcesses(prevDir ?? o.InstallDir);
            // An upgrade into a different folder stops processes in both the old and the new
            // folder. The comparison ignores case, as Windows paths do.
            if (upgrade && !string.IsNullOrEmpty(prevDir) && !prevDir.Equals(o.InstallDir, StringComparison.OrdinalIgnoreCase))
                Sys.KillProcesses(o.InstallDir);

            Step(15, "Copiando archivos...");
            // The order of D entries does not matter, because RemoveManifestItems removes
            // directories longest path first.
            Rec("D", o.InstallDir);
            // Icono propio de la suite: lo usan los accesos directos y el panel de
            // "Agregar o quitar programas" (en lugar del icono del setup).
            string ico = Path.Combine(o.InstallDir, "JalneRio.ico");
            Sys.ExtractResource("JalneRio.ico", ico);
            Rec("F", ico);

            // A program is extracted only when selected. Its folder is recorded before the file,
            // so a failed extraction still leaves the folder listed for rollback.
            if (o.Relay)
            {
                Rec("D", o.RelayDir());
                Sys.ExtractResource("WorkspaceRelay.exe", o.RelayExe());
                Rec("F", o.RelayExe());
                SetupLog.Write("Instalado: " + o.RelayExe());
            }
            Step(35, "Copiando archivos...");
            if (o.Enviador)
            {
                Rec("D", o.EnviadorDir());
                Sys.ExtractResource("EnviadorCorreos.exe", o.EnviadorExe());
                Rec("F", o.EnviadorExe());
                // The config is named after the executable plus ".config", the file name the .NET
                // runtime reads next to an executable.
                string cfg = o.EnviadorExe() + ".config";
                Sys.ExtractResource("EnviadorCorreos.exe.config", cfg);
                Rec("F", cfg);
                SetupLog.Write("Instalado: " + o.EnviadorExe());
            }
            Step(50, "Copiando manuales y documentos...");
            // A manual is installed only for a program that is also selected. With Manuals on and
            // neither program selected, only the ManualsDir entry is recorded.
            if (o.Manuals)
            {
                Rec("D", o.ManualsDir());
                if (o.Relay) { Sys.ExtractResource("Manual_WorkSpace_Mail_Relay.pdf", o.RelayManual()); Rec("F", o.RelayManual()); }
                if (o.Enviador) { Sys.ExtractResource("Manual_Enviador_de_Correo.pdf", o.EnviadorManual()); Rec("F", o.EnviadorManual()); }
            }

            // Contrato de uso y responsabilidad: queda en la carpeta de instalación.
            string contrato = Path.Combine(o.InstallDir, "Contrato_de_Uso.txt");
            // Line endings are first collapsed to LF and then expanded to CRLF, so mixed input
            // ends up with CRLF everywhere instead of "\r\r\n". The file is written with a UTF-8
            // byte-order mark, unlike unins.dat.
            File.WriteAllText(contrato, Texts.Contract.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(true));
            Rec("F", contrato);

            Step(58, "Creando el desinstalador...");
            string unins = Path.Combine(o.InstallDir, "Desinstalar.exe");
            // Copies the running setup over any earlier uninstaller, since overwrite is true. The
            // shortcut and the registry start this copy with /uninstall.
            File.Copy(Sys.SelfPath(), unins, true);
            Rec("F", unins);

            Step(66, "Creando accesos directos...");
            // Needs the icon and uninstaller paths created above.
            CreateShortcuts(ico, unins);

            Step(76, "Configurando JalneRio WorkSpace Mail Relay...");
            if (o.Relay)
            {
                // With the relay installed, the service is created or updated when chosen. An
                // existing service is deleted when the relay should run only as a program.
                if (o.RelayAsService)
                {
                    Sys.CreateOrUpdateService(o.RelayExe());
                    SetupLog.Write("Servicio de Windows configurado (inicio automatico).");
                }
                else if (Sys.ServiceExists())
                {
                    SetupLog.Write("Se eligio 'solo ejecutar': se elimina el servicio de Windows anterior.");
                    Sys.DeleteService();
                }

                if (o.Firewall)
                {
                    // Firewall errors are caught and logged here, so they never abort or roll back
                    // the installation, unlike failures in the other steps.
                    try { Sys.AddFirewallRule(o.RelayExe()); SetupLog.Write("Regla de firewall creada."); }
                    catch (Exception ex) { SetupLog.Write("AVISO firewall: " + ex.Message); }
                }
                else
                {
                    // Without the firewall option, any existing rule is removed, so a later
                    // install can switch the option off.
                    Sys.RemoveFirewallRule();
                }
            }
            else
            {
                // Sin relay: no dejar un servicio huérfano apuntando a un archivo inexistente.
                if (Sys.ServiceExists()) { Sys.DeleteService(); Sys.RemoveFirewallRule(); }
            }

            Step(86, "Registrando en Windows...");
            // Runs before the previous list is merged below, so EstimatedSize counts only the
            // files recorded by this run.
            WriteRegistry(ico, unins);

            Step(92, "Guardando la lista de archivos instalados...");
            // An upgrade keeps the lines of the previous list (and the list itself), so what the
            // earlier installation left behind, in a deselected component or an earlier folder, is
            // still removed by the uninstaller.
            string prevList = upgrade ? Path.Combine(prevDir, "unins.dat") : null;
            // Merges only when the earlier list still exists. Its own path is recorded as a file,
            // so the uninstaller removes it even when it lies in an older folder.
            if (prevList != null && File.Exists(prevList))
            {
                Rec("F", prevList);
                // Lines already present are skipped, so repeated upgrades do not duplicate
                // entries. Earlier lines follow this run's lines.
                foreach (string line in File.ReadAllLines(prevList, Encoding.UTF8))
                    if (!manifest.Contains(line)) manifest.Add(line);
            }
            // The manifest is written only after every other step has succeeded. The uninstaller
            // reads it back as "kind|path" lines in UTF-8 with no byte-order mark; with a mark,
            // the first line would start with an invisible character and its kind would not match.
            File.WriteAllLines(Path.Combine(o.InstallDir, "unins.dat"), manifest.ToArray(), new UTF8Encoding(false));

            if (o.Relay && o.RelayAsService && o.StartService)
            {
                Step(96, "Iniciando el servicio de Windows...");
                // A service that does not start is only logged, and the installation still
                // completes.
                if (!Sys.StartService())
                    SetupLog.Write("AVISO: el servicio no pudo iniciarse ahora. Se iniciara al reiniciar o desde la ventana del programa.");
            }

            Step(100, "Instalacion completada.");
        }

        /// <summary>
        /// Creates shortcuts in the all-users Start-menu folder and, when chosen, on the all-users
        /// desktop. Each shortcut is recorded as L and the Start-menu folder as D.
        /// </summary>
        private void CreateShortcuts(string ico, string unins)
        {
            string sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "JalneRio");
            // Recorded before any shortcut; the uninstaller removes it only if it is empty by
            // then.
            Rec("D", sm);

            if (o.Relay)
            {
                string p = Path.Combine(sm, "JalneRio WorkSpace Mail Relay.lnk");
                // The icon argument "path,0" is the shell's notation for the first icon resource
                // inside the executable.
                Sys.CreateShortcut(p, o.RelayExe(), null, o.RelayDir(), "Servidor SMTP store-and-forward hacia Google Workspace", o.RelayExe() + ",0");
                Rec("L", p);
            }
            if (o.Enviador)
            {
                string p = Path.Combine(sm, "JalneRio Enviador de Correo.lnk");
                Sys.CreateShortcut(p, o.EnviadorExe(), null, o.EnviadorDir(), "Envio de correos por SMTP", o.EnviadorExe() + ",0");
                Rec("L", p);
            }
            if (o.Manuals)
            {
                if (o.Relay) { string p = Path.Combine(sm, "Manual del Mail Relay.lnk"); Sys.CreateShortcut(p, o.RelayManual(), null, o.ManualsDir(), "Manual de usuario (PDF)", null); Rec("L", p); }
                if (o.Enviador) { string p = Path.Combine(sm, "Manual del Enviador de Correo.lnk"); Sys.CreateShortcut(p, o.EnviadorManual(), null, o.ManualsDir(), "Manual de usuario (PDF)", null); Rec("L", p); }
            }

            string unLnk = Path.Combine(sm, "Desinstalar JalneRio Suite.lnk");
            // Always created, whatever components are chosen. It runs the uninstaller copy with
            // /uninstall and uses the suite icon file.
            Sys.CreateShortcut(unLnk, unins, "/uninstall", o.InstallDir, "Desinstalar JalneRio Suite", ico);
            Rec("L", unLnk);

            if (o.DesktopIcons)
            {
                // Desktop shortcuts are outside the Start-menu folder, so they are removed one by
                // one through their own L entries.
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (o.Relay)
                {
                    string p = Path.Combine(desk, "JalneRio WorkSpace Mail Relay.lnk");
                    Sys.CreateShortcut(p, o.RelayExe(), null, o.RelayDir(), "Servidor SMTP store-and-forward hacia Google Workspace", o.RelayExe() + ",0");
                    Rec("L", p);
                }
                if (o.Enviador)
                {
                    string p = Path.Combine(desk, "JalneRio Enviador de Correo.lnk");
                    Sys.CreateShortcut(p, o.EnviadorExe(), null, o.EnviadorDir(), "Envio de correos por SMTP", o.EnviadorExe() + ",0");
                    Rec("L", p);
                }
            }
        }

        /// <summary>
        /// Writes the Add/Remove Programs entry and the suite key that IsInstalled reads back.
        /// </summary>
        private void WriteRegistry(string ico, string unins)
        {
            long sizeBytes = 0;
            // Sums the sizes of F entries; a missing or unreadable file is skipped by the empty
            // catch.
            foreach (string m in manifest)
                if (m.StartsWith("F|")) { try { sizeBytes += new FileInfo(m.Substring(2)).Length; } catch { } }

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\JalneRioSuite"))
            {
                k.SetValue("DisplayName", "JalneRio Suite");
                k.SetValue("DisplayVersion", "1.0.0");
                k.SetValue("Publisher", "JalneRio");
                k.SetValue("InstallLocation", o.InstallDir);
                k.SetValue("DisplayIcon", ico);
                // The path is quoted so that spaces in the install folder do not split it; the
                // quiet variant adds /S.
                k.SetValue("UninstallString", "\"" + unins + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + unins + "\" /uninstall /S");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // Stored in KiB as a DWORD; for example, 5,242,880 bytes give 5120.
                k.SetValue("EstimatedSize", (int)(sizeBytes / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\JalneRio\\Suite"))
            {
                k.SetValue("InstallDir", o.InstallDir);
                k.SetValue("Version", "1.0.0");
                // One of three values: "service" when the relay runs as a Windows service, "app"
                // when it runs only as a program, and "none" without the relay.
                k.SetValue("RelayMode", o.Relay ? (o.RelayAsService ? "service" : "app") : "none");
                // Joined with commas: relay and manuals give "relay,manuals", while relay and
                // enviador without manuals give "relay,enviador," with a trailing comma.
                k.SetValue("Components", (o.Relay ? "relay," : "") + (o.Enviador ? "enviador," : "") + (o.Manuals ? "manuals" : ""));
            }
        }

        /// <summary>
        /// Undoes a failed fresh install: the relay service and firewall rule go first, then the
        /// items recorded so far, then both registry keys.
        /// </summary>
        private void Rollback()
        {
            SetupLog.Write("Revirtiendo los cambios realizados...");
            if (o.Relay)
            {
                // One try covers both calls, so an exception from DeleteService skips
                // RemoveFirewallRule, and neither stops the rollback.
                try { Sys.DeleteService(); Sys.RemoveFirewallRule(); } catch { }
            }
            // Receives the live list, so only entries recorded before the failure are removed.
            Uninstaller.RemoveManifestItems(manifest);
            // A fresh install may fail after WriteRegistry; its keys would point to the deleted
            // uninstaller and make the next run look like an upgrade.
            try { Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\JalneRioSuite", false); } catch { }
            // The false argument keeps a missing key from throwing; the try still covers other
            // registry errors.
            try { Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\JalneRio\\Suite", false); } catch { }
        }
    }

    /// <summary>
    /// Desinstala según unins.dat (manifiesto de la instalación): detiene el
    /// servicio y los programas, borra archivos, accesos directos y registro.
    /// Los datos del usuario (cola, archivados, configuración y LOG) se
    /// conservan salvo que el usuario pida purgarlos.
    /// </summary>
    public class Uninstaller
    {
        /// <summary>
        /// Install folder whose unins.dat drives the removal; it is also the base of the fixed
        /// fallback list.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// When true, Run also deletes the Suite.DataDir folder recursively.
        /// </summary>
        private readonly bool purgeData;
        public Action<int, string> Progress;

        public Uninstaller(string installDir, bool purgeUserData)
        {
            dir = installDir;
            purgeData = purgeUserData;
        }

        private void Step(int pct, string msg)
        {
            // Same order as Installer.Step: log first, then the optional callback.
            SetupLog.Write(msg);
            if (Progress != null) Progress(pct, msg);
        }

        /// <summary>
        /// The service, running programs and firewall rule are dealt with before any file is
        /// deleted. After that come the files, the registry, the optional data and finally the
        /// folder.
        /// </summary>
        public void Run()
        {
            SetupLog.Write("==== Desinstalacion de JalneRio Suite (" + dir + ") ====");
            Step(8, "Deteniendo y eliminando el servicio de Windows...");
            Sys.DeleteService();
            Step(22, "Cerrando programas en ejecucion...");
            // Processes under dir are stopped so that their executables can be deleted below.
            Sys.KillProcesses(dir);
            Step(34, "Quitando la regla de firewall...");
            Sys.RemoveFirewallRule();

            Step(48, "Eliminando archivos y accesos directos...");
            List<string> items = new List<string>();
            string manifest = Path.Combine(dir, "unins.dat");
            // The manifest is used as it stands, including lines merged from earlier
            // installations.
            if (File.Exists(manifest))
            {
                items.AddRange(File.ReadAllLines(manifest, Encoding.UTF8));
            }
            else
            {
                // unins.dat ausente (instalación antigua): lista estándar de la suite.
                SetupLog.Write("AVISO: no se encontro unins.dat; se usa la lista estandar.");
                // The fallback lists the known file names under dir and on the all-users desktop,
                // the three subfolders, dir and the Start-menu folder. It also adds every .lnk in
                // that Start-menu folder, whatever its name.
                string sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "JalneRio");
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                string[] files = {
                    Path.Combine(dir, "MailRelay\\WorkspaceRelay.exe"),
                    Path.Combine(dir, "Enviador\\EnviadorCorreos.exe"),
                    Path.Combine(dir, "Enviador\\EnviadorCorreos.exe.config"),
                    Path.Combine(dir, "JalneRio.ico"),
                    Path.Combine(dir, "Contrato_de_Uso.txt"),
                    Path.Combine(dir, "Desinstalar.exe"),
                    Path.Combine(dir, "Manuales\\Manual - JalneRio WorkSpace Mail Relay.pdf"),
                    Path.Combine(dir, "Manuales\\Manual - JalneRio Enviador de Correo.pdf"),
                    Path.Combine(desk, "JalneRio WorkSpace Mail Relay.lnk"),
                    Path.Combine(desk, "JalneRio Enviador de Correo.lnk")
                };
                foreach (string f in files) items.Add("F|" + f);
                items.Add("D|" + Path.Combine(dir, "MailRelay"));
                items.Add("D|" + Path.Combine(dir, "Enviador"));
                items.Add("D|" + Path.Combine(dir, "Manuales"));
                items.Add("D|" + dir);
                items.Add("D|" + sm);
                if (Directory.Exists(sm))
                    foreach (string lnkf in Directory.GetFiles(sm, "*.lnk")) items.Add("L|" + lnkf);
            }
            // Added in both cases, so the list file itself is deleted and dir goes through the
            // empty-folder check. A duplicate entry just finds the item already gone.
            items.Add("F|" + manifest);
            items.Add("D|" + dir);
            RemoveManifestItems(items);

            Step(70, "Eliminando el registro de Windows...");
            // Without the false argument a missing key throws, and the empty catch turns that into
            // a no-op.
            try { Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\JalneRioSuite"); } catch { }
            try { Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\JalneRio\\Suite"); } catch { }
            try
            {
                // Opened writable, and any failure is swallowed by the outer catch.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JalneRio", true))
                {
                    // The parent JalneRio key is deleted only when it has no subkeys and no values
                    // left, so anything else stored under it survives.
                    if (k != null && k.SubKeyCount == 0 && k.ValueCount == 0) Registry.LocalMachine.DeleteSubKey("SOFTWARE\\JalneRio");
                }
            }
            catch { }

            if (purgeData)
            {
                Step(82, "Eliminando configuracion, cola y registros (LOG)...");
                // Deletes the data folder recursively. A failure is logged and the uninstall
                // continues.
                try { if (Directory.Exists(Suite.DataDir())) Directory.Delete(Suite.DataDir(), true); }
                catch (Exception ex) { SetupLog.Write("No se pudo eliminar " + Suite.DataDir() + ": " + ex.Message); }
            }
            else
            {
                SetupLog.Write("Se conservan los datos del usuario en " + Suite.DataDir());
            }

            Step(92, "Limpiando carpetas...");
            // A last try at removing dir, and only if it is empty. Anything still inside, such as
            // files not in the list, keeps it.
            try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } catch { }
            Step(100, "Desinstalacion completada.");
        }

        /// <summary>
        /// Borra archivos, directorios y accesos directos de un manifiesto
        /// (líneas "tipo|ruta", tipo F=archivo, D=directorio, L=acceso directo).
        /// Es pública para poder usarse en el rollback de una instalación fallida.
        /// </summary>
        public static void RemoveManifestItems(List<string> items)
        {
            // Files and shortcuts are deleted in list order. Directories are only collected here
            // and handled after all files are gone.
            List<string> dirs = new List<string>();
            foreach (string line in items)
            {
                // A line needs at least the kind, a separator and one path character, so shorter
                // lines, including empty ones, are skipped. The second character is taken as the
                // separator without checking it.
                if (line.Length < 3) continue;
                string kind = line.Substring(0, 1);
                string path = line.Substring(2);
                try
                {
                    // F and L are handled alike; a line with any other kind letter is ignored.
                    if (kind == "F" || kind == "L")
                    {
                        // Attributes are reset to Normal first, because File.Delete throws on a
                        // read-only file.
                        if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
                    }
                    else if (kind == "D")
                    {
                        dirs.Add(path);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and the loop goes on with the next line.
                    SetupLog.Write("No se pudo borrar " + path + ": " + ex.Message);
                }
            }
            // Directorios, del más profundo al más superficial; solo los que quedaron vacíos.
            dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (string d in dirs)
            {
                // A folder that still holds anything, such as user files, is kept. Errors are
                // ignored so that the remaining folders are still tried.
                try { if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); }
                catch { }
            }
        }

        /// <summary>
        /// Encola el borrado del propio ejecutable: un ping corto espera la
        /// salida del proceso y entonces lo borra.
        /// </summary>
        public static void ScheduleSelfDelete()
        {
            try
            {
                // Path of the running executable, which is the file to be deleted.
                string self = Sys.SelfPath();
                // ping -n 4 sends four echo requests about a second apart, which gives this
                // process roughly three seconds to exit. Then del /f /q removes the quoted path,
                // forcing read-only files and not prompting. No console window is shown, and
                // CreateNoWindow only takes effect with UseShellExecute set to false.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c ping 127.0.0.1 -n 4 > nul & del /f /q \"" + self + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
        }
    }
}
