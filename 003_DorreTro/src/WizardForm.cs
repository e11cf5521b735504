/*
 * Runs a Windows Forms wizard that either installs the suite or uninstalls it; the constructor
 * flag picks the mode once and builds only that mode's page panels into one host panel, showing
 * one page at a time. Pressing Next runs Leave on the current page to check it and copy its
 * controls into the shared InstallOptions, asks NextOf for the following page, and pushes the old
 * page on a history stack that Back pops. ShowPage and UpdateNav then refresh the header text and
 * the footer buttons. Reaching a progress page starts the Installer or Uninstaller on a background
 * thread, whose progress and result return to the UI thread through Ui. The busy flag blocks
 * closing while that thread runs, and the finish page reports the result and can launch the
 * installed programs.
 */
using System;
using System.Collections.Generic;  
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WorkspaceRelay;

namespace DorreTro
{
    /// <summary>Asistente de instalación y desinstalación de la suite.</summary>
    public class WizardForm : Form
    {
        /// <summary>
        /// Page identifiers: the first ten belong to the install flow and the last three to the
        /// uninstall flow. Their order in the enum plays no part in navigation; NextOf alone
        /// decides which page follows which.
        /// </summary>
        enum P
        {
            Welcome, License, Info, Folder, Components, Mode, Tasks, Summary, Progress, Finish,
            UWelcome, UProgress, UFinish
        }
        /// <summary>
        /// Fixed at construction. It decides which set of pages exists, so pages holds only one
        /// flow's panels, and ShowPage on a page of the other flow would fail at the dictionary
        /// lookup.
        /// </summary>
        readonly bool uninstall;
        /// <summary>
        /// Folder handed to the Uninstaller and shown on the uninstall welcome page; the install
        /// flow never reads it.
        /// </summary>
        readonly string uninstallDir;
        /// <summary>
        /// Page currently visible. ShowPage sets it, and UpdateNav, OnNextClick and OnFormClosing
        /// branch on it.
        /// </summary>
        P current;
        /// <summary>
        /// busy is true from the start of a background run until its result has been marshalled
        /// back, and it both disables Cancel and refuses every close request. closing is set only
        /// by FinishAndClose, so the final Close skips the confirmation prompt.
        /// </summary>
        bool busy, closing;
        /// <summary>
        /// Written by the worker thread before it queues the finish page through Ui, and read on
        /// the UI thread only after that, in ShowPage, FillFinish and FinishAndClose.
        /// </summary>
        bool ok;
        /// <summary>La instalación o desinstalación terminó correctamente.</summary>
        public bool Completed { get { return ok; } }
        /// <summary>
        /// Holds the exception message of a failed run, for display on the finish page; it stays
        /// empty after a successful run.
        /// </summary>
        string failMsg = "";
        /// <summary>
        /// A non-null prevDir is how the rest of the form recognises an existing installation: it
        /// drives the upgrade note on the welcome page, the running-program check in Leave and the
        /// upgrade line in the summary.
        /// </summary>
        string prevDir, prevVer;  // instalación previa (para actualizar)
        /// <summary>
        /// Dark title colour shared by the header title and the welcome-page headings.
        /// </summary>
        static readonly Color Navy = Color.FromArgb(29, 40, 58);

        /// <summary>
        /// Single options object shared by the whole install flow. Leave writes it from the Folder,
        /// Components, Mode and Tasks pages; NextOf, the space label, the summary and the Installer
        /// read it. Going Back does not reset it, so earlier choices persist until the page is left
        /// again.
        /// </summary>
        readonly InstallOptions opts = new InstallOptions();
        /// <summary>
        /// One hidden panel per page id, all parented to host; ShowPage toggles their visibility.
        /// </summary>
        readonly Dictionary<P, Panel> pages = new Dictionary<P, Panel>();
        /// <summary>
        /// Each forward step pushes the page being left and Back pops it, so Back retraces the path
        /// actually taken. For example, when the Relay is unchecked, Back from Tasks returns to
        /// Components rather than Mode.
        /// </summary>
        readonly Stack<P> history = new Stack<P>();
        Label lblTitle, lblSub;
        Panel host, headerPanel, footerPanel;
        LogoBox headerLogo;
        Button btnBack, btnNext, btnCancel;

        // controles referenciados
        RadioButton rbAccept, rbDecline;
        TextBox txtDir;
        Label lblSpace;
        CheckBox chkRelay, chkEnv, chkMan;
        RadioButton rbService, rbRun;
        CheckBox chkStartSvc, chkFw, chkDesktop;
        TextBox txtSummary;
        ProgressBar bar;
        Label lblProg;
        ListBox lstLog;
        Label lblFinText;
        /// <summary>
        /// The three "open" checkboxes exist only in install mode, and chkPurge only in uninstall
        /// mode; in the other mode they stay null, which FillFinish tests before touching them.
        /// </summary>
        CheckBox chkOpenRelay, chkOpenEnv, chkOpenMan, chkPurge;

        /// <summary>
        /// Builds the frame, then the pages of the chosen mode, shows the first page, and only then
        /// hooks the closing handler.
        /// </summary>
        public WizardForm(bool uninstallMode, string dir)
        {
            uninstall = uninstallMode;
            uninstallDir = dir;
            // Layout coordinates below are pixel values for a 7x15 font unit; font autoscaling
            // enlarges them when the system font is larger.
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9F);
            Text = uninstall ? "Desinstalar JalneRio Suite" : "Instalación de JalneRio Suite";
            Icon = Branding.MakeIcon(32);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(720, 540);

            // Must run before any AddPage call, because AddPage adds panels to host, which is
            // created here.
            BuildChrome();

            // Uninstall mode gets only three pages, and the flow is linear: welcome, progress,
            // finish.
            if (uninstall)
            {
                AddPage(P.UWelcome, BuildUWelcome());
                AddPage(P.UProgress, BuildProgress());
                AddPage(P.UFinish, BuildFinish());
                ShowPage(P.UWelcome);
            }
            else
            {
                // Si ya hay instalada una versión, ofrecer actualizar (conservando todo).
                if (Installer.IsInstalled(out prevDir, out prevVer)) opts.InstallDir = prevDir;

                // The installed-version lookup above runs before the pages are built, because
                // BuildWelcome reads prevDir and BuildFolder copies opts.InstallDir into the
                // folder text box.
                AddPage(P.Welcome, BuildWelcome());
                AddPage(P.License, BuildLicense());
                AddPage(P.Info, BuildInfo());
                AddPage(P.Folder, BuildFolder());
                AddPage(P.Components, BuildComponents());
                AddPage(P.Mode, BuildMode());
                AddPage(P.Tasks, BuildTasks());
                AddPage(P.Summary, BuildSummary());
                // BuildProgress and BuildFinish are shared by both flows and assign the same
                // fields (bar, lblProg, lstLog, lblFinText); since only one branch runs, each
                // field refers to this mode's single panel.
                AddPage(P.Progress, BuildProgress());
                AddPage(P.Finish, BuildFinish());
                // ShowPage also calls UpdateNav, which reads page controls, so it must come after
                // every page has been built.
                ShowPage(P.Welcome);
            }

            // Hooked last, so no prompt can appear while the form is still being assembled.
            FormClosing += OnFormClosing;
        }

        // ------------------------------------------------------------------ armazón
        static Button SoftBtn(string text, int w, int h, EventHandler click, Color back, Color fore, Color border)
        {
            // Builds a flat footer-style button with a thin border and attaches the click handler;
            // every wizard button, Browse included, is created this way.
            var b = new Button();
            b.Text = text;
            b.Width = w;
            b.Height = h;
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.BackColor = back;
            b.ForeColor = fore;
            b.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
            // The hover colour is the background with each channel darkened by 16 and clamped at
            // 0. For example, (238,240,245) becomes (222,224,229), and (232,230,254) becomes
            // (216,214,238).
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(
                Math.Max(0, back.R - 16), Math.Max(0, back.G - 16), Math.Max(0, back.B - 16));
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Fixed-size label with AutoSize off, so long text wraps inside the given bounds instead
        /// of growing the control.
        /// </summary>
        static Label Lbl(string text, int x, int y, int w, int h)
        {
            var l = new Label();
            l.Text = text;
            l.AutoSize = false;
            l.SetBounds(x, y, w, h);
            return l;
        }

        /// <summary>
        /// Read-only multiline text box with a vertical scrollbar, used for the license, the
        /// information text and the summary.
        /// </summary>
        static TextBox ReadOnlyBox(string text, int x, int y, int w, int h)
        {
            var t = new TextBox();
            t.Multiline = true;
            t.ReadOnly = true;
            t.ScrollBars = ScrollBars.Vertical;
            t.BackColor = Color.White;
            t.Font = new Font("Segoe UI", 9.5F);
            t.SetBounds(x, y, w, h);
            // Turns every line ending into CRLF, which a multiline TextBox needs to break lines.
            // Collapsing CRLF to LF first keeps existing CRLF pairs from becoming CR CR LF.
            t.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Collapses the selection at the start, so the text is not shown highlighted and the
            // view opens at the top.
            t.Select(0, 0);
            return t;
        }

        /// <summary>
        /// Creates the fixed header, the footer with its three buttons, and the host panel that
        /// holds the pages. Button positions are computed later by PlaceChrome, once real sizes are
        /// known.
        /// </summary>
        void BuildChrome()
        {
            // cabecera blanca con línea separadora inferior
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 72;
            header.BackColor = Color.White;
            // Draws a one-pixel separator on the header's last row; the footer draws its own on
            // row 0.
            header.Paint += (s, pe) =>
            {
                using (Pen sep = new Pen(Color.FromArgb(222, 226, 233)))
                    pe.Graphics.DrawLine(sep, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            lblTitle = new Label();
            lblTitle.AutoSize = false;
            lblTitle.SetBounds(22, 10, 560, 28);
            lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            lblTitle.ForeColor = Navy;
            lblSub = new Label();
            lblSub.AutoSize = false;
            lblSub.SetBounds(24, 40, 560, 22);
            lblSub.ForeColor = Color.FromArgb(90, 100, 118);
            // The header logo starts at x=0; PlaceChrome moves it to the right edge on resize and
            // on Shown.
            LogoBox logoB = new LogoBox();
            logoB.SetBounds(0, 8, 72, 56);
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            header.Controls.Add(logoB);
            headerPanel = header;
            headerLogo = logoB;
            // Resize can fire while the header is being added, before footerPanel exists;
            // PlaceChrome's null guard covers that case.
            header.Resize += delegate { PlaceChrome(); };

            // pie
            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 62;
            footer.BackColor = Color.FromArgb(246, 247, 250);
            footer.Paint += (s, pe) => { using (Pen sep = new Pen(Color.FromArgb(222, 226, 233))) pe.Graphics.DrawLine(sep, 0, 0, footer.Width, 0); };
            Label ver = new Label();
            ver.AutoSize = false;
            ver.SetBounds(16, 22, 250, 20);
            ver.ForeColor = Color.FromArgb(120, 128, 144);
            ver.Text = "JalneRio Suite 1.0.0  ·  JalneRio";

            // Todos los botones son planos: borde fino y fondo claro.
            Color softBack = Color.FromArgb(238, 240, 245);
            Color softFore = Color.FromArgb(40, 50, 70);
            Color softBorder = Color.FromArgb(200, 206, 218);
            // Cancel just requests Close, so the confirmation and the busy refusal all happen in
            // OnFormClosing.
            btnCancel = SoftBtn("Cancelar", 100, 34, (s, e) => Close(), softBack, softFore, softBorder);
            btnNext = SoftBtn("Siguiente  >", 120, 34, (s, e) => OnNextClick(),
                Color.FromArgb(232, 230, 254), Color.FromArgb(60, 50, 180), Color.FromArgb(184, 178, 246));
            btnBack = SoftBtn("<  Atrás", 100, 34, (s, e) => GoBack(), softBack, softFore, softBorder);

            // se colocan al dimensionar (los tamaños aún no están calculados aquí)
            footerPanel = footer;
            footer.Resize += delegate { PlaceChrome(); };
            // Shown is a final layout pass, once the footer has its real client size.
            Shown += delegate { PlaceChrome(); };

            footer.Controls.Add(ver);
            footer.Controls.Add(btnBack);
            footer.Controls.Add(btnNext);
            footer.Controls.Add(btnCancel);

            // contenedor de páginas
            host = new Panel();
            host.Dock = DockStyle.Fill;
            host.BackColor = Color.White;

            // The Fill panel is added first so that it sits last in docking order: footer and
            // header take their strips first, and host gets only the space left between them.
            Controls.Add(host);
            Controls.Add(header);
            Controls.Add(footer);
        }

        // Coloca los botones del pie y el logo dentro de la cabecera al dimensionar.
        void PlaceChrome()
        {
            // Guards against Resize events raised while BuildChrome is still creating these
            // controls.
            if (footerPanel == null || btnNext == null) return;
            int w = footerPanel.ClientSize.Width;
            // Centres the buttons vertically; with a 62-pixel footer and 34-pixel buttons, top is
            // (62-34)/2 = 14.
            int top = Math.Max(0, (footerPanel.ClientSize.Height - btnNext.Height) / 2);
            int x = w - 16;
            // Lays buttons out right to left with a 16-pixel margin and 10-pixel gaps. With a
            // 720-pixel footer and Cancel visible: Cancel at 604, Next at 474, Back at 364. When
            // Cancel is hidden, Next moves to 584 and Back to 464.
            if (btnCancel.Visible) { x -= btnCancel.Width; btnCancel.Left = x; x -= 10; }
            x -= btnNext.Width; btnNext.Left = x; x -= 10;
            x -= btnBack.Width; btnBack.Left = x;
            btnCancel.Top = top; btnNext.Top = top; btnBack.Top = top;
            // Keeps the logo 20 pixels from the header's right edge, e.g. 720 - 72 - 20 = 628.
            if (headerPanel != null && headerLogo != null)
                headerLogo.Left = headerPanel.ClientSize.Width - headerLogo.Width - 20;
        }

        /// <summary>
        /// Pages start hidden; only ShowPage makes one visible.
        /// </summary>
        Panel NewPage()
        {
            return new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
        }

        /// <summary>
        /// Registers the panel under its id and parents it to host; a repeated id would replace the
        /// dictionary entry, but both panels would stay in host.
        /// </summary>
        void AddPage(P id, Panel p)
        {
            pages[id] = p;
            host.Controls.Add(p);
        }

        // ------------------------------------------------------------- páginas

        Panel BuildWelcome()
        {
            // Welcome page: logo, title and the list of what will be installed, plus an upgrade
            // notice when an installation was detected.
            Panel p = NewPage();
            LogoBox logo = new LogoBox();
            logo.SetBounds(24, 24, 190, 152);
            p.Controls.Add(logo);

            Label t = Lbl("Bienvenido al asistente de instalación de JalneRio Suite", 240, 26, 450, 54);
            t.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            t.ForeColor = Navy;
            p.Controls.Add(t);

            Label txt = Lbl(
                "Este asistente instalará en su equipo:\r\n\r\n" +
                "•  JalneRio WorkSpace Mail Relay  (versión 1.0.2)\r\n" +
                "•  JalneRio Enviador de Correo  (versión 1.0.0)\r\n" +
                "•  Manuales de usuario en PDF\r\n\r\n" +
                "Se recomienda cerrar los demás programas antes de continuar.\r\n\r\n" +
                "Haga clic en «Siguiente» para continuar.", 240, 86, 450, 190);
            p.Controls.Add(txt);

            // Shown only when the constructor found an installation, so its folder and version are
            // available here.
            if (prevDir != null)
            {
                Label up = Lbl("Se detectó JalneRio Suite " + prevVer + " instalada en:\r\n" + prevDir +
                               "\r\nEl asistente la actualizará conservando su configuración.", 240, 290, 450, 76);
                up.ForeColor = Color.FromArgb(60, 50, 180);
                up.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                p.Controls.Add(up);
            }

            Label aviso = Lbl("Se necesitan permisos de administrador (ya los tiene en esta sesión).", 24, 360, 672, 20);
            aviso.ForeColor = Color.FromArgb(120, 128, 144);
            p.Controls.Add(aviso);
            return p;
        }

        Panel BuildLicense()
        {
            // License page. Next stays disabled until the accept radio button is checked, as
            // enforced by UpdateNav.
            Panel p = NewPage();
            p.Controls.Add(ReadOnlyBox(
@"CONTRATO DE LICENCIA DE USO Y RESPONSABILIDAD
JalneRio Suite - Versión 1.0.0 - Año 2026
Buenos Aires - Argentina

Este contrato rige el uso de los programas incluidos en JalneRio Suite: JalneRio WorkSpace Mail Relay y JalneRio Enviador de Correo (en adelante, «los programas»).

Lea atentamente este documento. Si hace clic en «Acepto los términos del contrato» y continúa con la instalación, o si usa los programas, está aceptando estas normas.


1. TITULARIDAD Y PROPIEDAD INTELECTUAL

Los programas, su código fuente, sus nombres, su logotipo, sus manuales y su documentación son Propiedad Intelectual de JalneRio. Están protegidos por las leyes de derecho de autor de la República Argentina y por los tratados internacionales indicados en el punto 8.

Sin autorización escrita de JalneRio queda prohibido: (a) eliminar o alterar los avisos de autoría, el logotipo o este contrato; (b) presentar los programas como obra propia; (c) venderlos, alquilarlos o sublicenciarlos; (d) redistribuirlos modificados; (e) realizar ingeniería inversa, salvo en la medida en que la ley aplicable lo permita expresamente.


2. LICENCIA DE USO

JalneRio desarrolló estos programas sin fines de lucro y otorga al Usuario una licencia de uso gratuita, no exclusiva, intransferible y revocable. La licencia no implica cesión de la propiedad intelectual.


3. NORMAS DE USO

El Usuario se compromete a:

a) Usar los programas únicamente para fines lícitos y solo con cuentas, dominios y servidores de correo propios o con autorización expresa de su titular.

b) Cumplir los términos de servicio, las políticas de uso aceptable y los límites de envío del proveedor de correo que utilice (por ejemplo Google Workspace, Microsoft 365 u otros).

c) No emplearlos para enviar correo masivo no solicitado (spam), phishing, suplantación de identidad, malware, acoso, fraude ni contenido ilegal.

d) Enviar correos únicamente a destinatarios respecto de los cuales tenga una base legal o el consentimiento que exija la normativa aplicable, y respetar las normas de comunicaciones comerciales y de protección de datos personales.

e) Proteger sus credenciales (contraseñas de aplicación, Client Secret y tokens de OAuth 2.0), limitar las direcciones IP permitidas y no exponer el puerto del servidor local a Internet sin controles. Un servidor mal protegido puede ser usado por terceros para enviar correo en su nombre.

f) Cumplir la normativa de protección de datos personales respecto de los correos que procese. JalneRio WorkSpace Mail Relay conserva copias de los mensajes (carpetas Cola, Enviados y Fallidos) y registros con remitente, destinatarios y asunto; el Usuario es responsable de protegerlos y eliminarlos según sus obligaciones legales (la configuración permite purgar los registros y definir los días de conservación).

g) Verificar el contenido de los adjuntos antes de enviarlos y no enviar información confidencial o sensible sin cifrar.

h) Mantener copias de seguridad y probar el funcionamiento en un entorno de prueba antes de usar los programas en producción.


4. RESPONSABILIDAD DEL USUARIO

El uso de los programas, su configuración, el contenido de los mensajes y adjuntos, y todas las consecuencias que de ello deriven son responsabilidad exclusiva del Usuario, sea que los utilice de forma correcta, incorrecta, negligente o con fines indebidos.


5. SIN GARANTÍAS

Los programas se entregan «tal cual» (""as is""), sin garantías de ningún tipo, expresas o implícitas, incluidas las de comerciabilidad, idoneidad para un fin determinado, disponibilidad, ausencia de errores o entrega efectiva de los correos. Pueden producirse errores, demoras, duplicaciones o pérdida de mensajes.


6. LIMITACIÓN DE RESPONSABILIDAD

JalneRio no es responsable por los daños y perjuicios, directos o indirectos, que pudieran provocar el uso de los programas, bien o mal intencionado, ni por su imposibilidad de uso. Esto incluye, entre otros: pérdida o retraso de correos, pérdida de datos, lucro cesante, interrupción de actividades, bloqueo o suspensión de cuentas por parte de los proveedores de correo, sanciones, reclamos de terceros y usos realizados por personas no autorizadas.

Esta limitación rige en la máxima medida permitida por la ley aplicable y no excluye la responsabilidad que, por normas imperativas, no pueda excluirse.


7. INDEMNIDAD

El Usuario mantendrá indemne a JalneRio frente a cualquier reclamo, sanción o gasto de terceros o de autoridades que se origine en el uso que haga de los programas.


8. MARCO LEGAL DE REFERENCIA (no exhaustivo)

Normas y tratados internacionales sobre software y propiedad intelectual:
- Convenio de Berna para la Protección de las Obras Literarias y Artísticas (Acta de París, 1971): protección automática de las obras, incluidos los programas de computación, sin necesidad de registro.
- Acuerdo sobre los Aspectos de los Derechos de Propiedad Intelectual relacionados con el Comercio - ADPIC / TRIPS (OMC, 1994): los programas de ordenador se protegen como obras literarias.
- Tratado de la OMPI sobre Derecho de Autor - WCT (1996): reconoce la protección de los programas de ordenador como obras literarias.

Normas internacionales sobre uso indebido de sistemas y comunicaciones:
- Convenio sobre la Ciberdelincuencia (Budapest, 2001): acceso ilícito, interceptación, interferencia de datos y sistemas, y abuso de dispositivos.
- Normas de protección de datos y de comunicaciones comerciales del país del destinatario, por ejemplo: Reglamento (UE) 2016/679 (RGPD/GDPR), Directiva 2002/58/CE (ePrivacy) y CAN-SPAM Act (EE.UU.).

Legislación de la República Argentina:
- Ley 11.723 - Régimen Legal de la Propiedad Intelectual, modificada por la Ley 25.036, que incluye expresamente los programas de computación (fuente y objeto) y sus contratos de licencia de uso.
- Ley 26.388 - Delitos Informáticos (modificatoria del Código Penal).
- Ley 27.411 - Aprobación de la adhesión de Argentina al Convenio sobre Ciberdelincuencia de Budapest.
- Ley 25.326 - Protección de los Datos Personales.
- Código Civil y Comercial de la Nación (contratos y responsabilidad civil).

Las normas pueden modificarse con el tiempo; el Usuario debe verificar la legislación vigente en su país.


9. LEY APLICABLE

Este contrato se rige por las leyes de la República Argentina, sin perjuicio de las normas imperativas de otros países que resulten aplicables al Usuario. Toda controversia se someterá a los tribunales competentes de Buenos Aires, Argentina.


10. ACEPTACIÓN

El uso de los programas implica el conocimiento y la aceptación de este contrato. Si no está de acuerdo, no instale ni utilice el software.

Este texto es informativo y no constituye asesoramiento legal.

© 2026 JalneRio - Todos los derechos reservados.
", 24, 8, 672, 300));
            // Only the accept button carries a handler. In a radio pair, any change of the choice
            // also changes this button's Checked state, so one handler is enough to refresh Next.
            rbAccept = new RadioButton();
            rbAccept.Text = "Acepto los términos del contrato";
            rbAccept.AutoSize = true;
            rbAccept.Location = new Point(26, 322);
            rbAccept.CheckedChanged += delegate { UpdateNav(); };
            rbDecline = new RadioButton();
            rbDecline.Text = "No acepto los términos del contrato";
            rbDecline.AutoSize = true;
            rbDecline.Location = new Point(26, 350);
            // Decline is preselected, so Next starts disabled on this page.
            rbDecline.Checked = true;
            p.Controls.Add(rbAccept);
            p.Controls.Add(rbDecline);
            return p;
        }

        Panel BuildInfo()
        {
            // Information-only page; Leave does nothing for it.
            Panel p = NewPage();
            p.Controls.Add(ReadOnlyBox(
@"INFORMACIÓN IMPORTANTE - LÉAME

QUÉ SE VA A INSTALAR
- JalneRio WorkSpace Mail Relay: servidor SMTP local que recibe los correos de sus equipos, impresoras o sistemas, los guarda en una cola y los reenvía a Google Workspace con reintentos automáticos. Muestra claramente los correos enviados, en cola y fallidos y genera archivos de registro (LOG) en texto.
- JalneRio Enviador de Correo: programa para redactar y enviar correos por SMTP (con CC, CCO y adjuntos) e informar si el envío fue correcto o falló.
- Manuales de usuario en PDF de cada programa.

REQUISITOS
- Windows 10, Windows 11 o Windows Server 2008 SP2 o superior.
- .NET Framework 4.0 o superior (Windows 10 y 11 ya lo incluyen). Este instalador ya lo necesita para ejecutarse.
- Permisos de administrador.
- Gmail y Google Workspace exigen TLS 1.2. En Windows Server 2008 / 2008 R2 hace falta .NET Framework 4.5.2 o superior y habilitar TLS 1.2 (el manual explica cómo).

PRIMEROS PASOS DESPUÉS DE INSTALAR
1. Abra JalneRio WorkSpace Mail Relay desde el menú Inicio.
2. Pulse la tuerca ""Configuración"" y complete la pestaña ""Google Workspace (salida)"": servidor smtp.gmail.com, puerto 587, STARTTLS y un método de autenticación (contraseña de aplicación u OAuth 2.0).
3. Pulse ""Probar conexión con Google"" y luego ""Guardar"".
4. Configure sus equipos o sistemas para enviar correo al puerto local de este servidor (por defecto 2525).

SI ELIGE INSTALAR COMO SERVICIO DE WINDOWS
- El Relay se inicia solo con Windows, sin necesidad de iniciar sesión.
- La ventana de JalneRio WorkSpace Mail Relay pasa a ser el panel de control del servicio: permite iniciarlo, detenerlo y ver los contadores.
- Configure primero las credenciales con la ventana y guarde; luego reinicie el servicio para aplicarlas.

DÓNDE SE GUARDAN LOS DATOS
- Programas: carpeta de instalación elegida.
- Configuración, cola de correos y registros (LOG): C:\ProgramData\WorkspaceRelay (accesible solo para Administradores). Se conservan al actualizar la suite.

DESINSTALAR
- Desde ""Aplicaciones y características"" (o ""Programas y características"") de Windows, o desde el menú Inicio > JalneRio > Desinstalar JalneRio Suite. El asistente le preguntará si desea eliminar también la configuración y los registros.
", 24, 8, 672, 380));
            return p;
        }

        Panel BuildFolder()
        {
            // Folder page: a path box, a Browse button and a space label that ShowPage refreshes
            // each time the page appears.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Los programas se instalarán en la siguiente carpeta:", 24, 14, 672, 20));
            txtDir = new TextBox();
            txtDir.SetBounds(24, 42, 566, 26);
            // Prefilled from opts, which already holds the previous installation folder when one
            // was detected.
            txtDir.Text = opts.InstallDir;
            p.Controls.Add(txtDir);
            Button bBrowse = SoftBtn("Examinar...", 100, 28, (s, e) =>
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog())
                {
                    fb.Description = "Elija la carpeta de instalación de JalneRio Suite";
                    // Starts the dialog at the typed folder only if it exists; otherwise the
                    // dialog uses its own default.
                    if (Directory.Exists(txtDir.Text)) fb.SelectedPath = txtDir.Text;
                    if (fb.ShowDialog(this) == DialogResult.OK)
                    {
                        string chosen = fb.SelectedPath;
                        // Same root rule as ValidateFolder: choosing a whole drive like "D:\"
                        // becomes "D:\JalneRio". Trailing backslashes are dropped so the comparison
                        // and the displayed path agree.
                        String root = Path.GetPathRoot(chosen).TrimEnd('\\');
                        // A drive root gets a subfolder appended. For "D:\", the root "D:\" and
                        // the choice both trim to "D:", so the result is "D:\JalneRio"; "D:\Apps"
                        // trims to itself, which differs from "D:", and is kept.
                        if (root.Equals(chosen.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                            chosen = Path.Combine(chosen, "JalneRio");
                        // The box is only filled here; ValidateFolder normalises and checks the
                        // path again when the page is left.
                        txtDir.Text = chosen.TrimEnd('\\');
                    }
                }
            },
                Color.FromArgb(238, 240, 245), Color.FromArgb(40, 50, 70), Color.FromArgb(200, 206, 218));
            bBrowse.Location = new Point(596, 41);
            p.Controls.Add(bBrowse);
            // Filled by UpdateSpaceLabel on page entry; it is not refreshed while the user types
            // or browses.
            lblSpace = Lbl("", 24, 84, 672, 60);
            lblSpace.ForeColor = Color.FromArgb(90, 100, 118);
            p.Controls.Add(lblSpace);
            Label info = Lbl("Dentro de esta carpeta se crean las subcarpetas MailRelay, Enviador y Manuales. La configuración, la cola de correos y los registros (LOG) se guardan aparte, en C:\\ProgramData\\WorkspaceRelay.", 24, 150, 672, 60);
            info.ForeColor = Color.FromArgb(90, 100, 118);
            p.Controls.Add(info);
            return p;
        }

        Panel BuildComponents()
        {
            // Components page: three checkboxes with descriptions, plus a warning shown when
            // neither program is selected.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Marque los componentes que desea instalar:", 24, 14, 672, 20));

            chkRelay = new CheckBox();
            chkRelay.Text = "JalneRio WorkSpace Mail Relay  (v1.0.2)";
            chkRelay.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            chkRelay.AutoSize = true;
            chkRelay.Checked = true;
            chkRelay.Location = new Point(26, 48);
            // Each program checkbox refreshes navigation, because Next requires at least one
            // program selected.
            chkRelay.CheckedChanged += delegate { UpdateNav(); };
            Label d1 = Lbl("Servidor SMTP local con cola, reintentos automáticos y reenvío a Google Workspace (contraseña de aplicación u OAuth 2.0). Muestra enviados, en cola y fallidos y genera registros (LOG) en texto.", 48, 74, 640, 48);
            d1.ForeColor = Color.FromArgb(90, 100, 118);

            chkEnv = new CheckBox();
            chkEnv.Text = "JalneRio Enviador de Correo  (v1.0.0)";
            chkEnv.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            chkEnv.AutoSize = true;
            chkEnv.Checked = true;
            chkEnv.Location = new Point(26, 138);
            chkEnv.CheckedChanged += delegate { UpdateNav(); };
            Label d2 = Lbl("Programa para redactar y enviar correos por SMTP, con CC, CCO y adjuntos, que informa si el envío fue correcto o falló y por qué.", 48, 164, 640, 36);
            d2.ForeColor = Color.FromArgb(90, 100, 118);

            // Manuals have no handler, since they do not count toward the at-least-one-program
            // rule.
            chkMan = new CheckBox();
            chkMan.Text = "Manuales de usuario (PDF)";
            chkMan.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            chkMan.AutoSize = true;
            chkMan.Checked = true;
            chkMan.Location = new Point(26, 214);
            Label d3 = Lbl("Un manual ilustrado de cada programa, con acceso directo en el menú Inicio.", 48, 240, 640, 24);
            d3.ForeColor = Color.FromArgb(90, 100, 118);

            Label warn = Lbl("Debe seleccionar al menos un programa.", 24, 290, 672, 20);
            warn.ForeColor = Color.FromArgb(200, 40, 50);
            // UpdateNav finds this label by its Name, because no field refers to it.
            warn.Name = "warnComp";

            p.Controls.AddRange(new Control[] { chkRelay, d1, chkEnv, d2, chkMan, d3, warn });
            return p;
        }

        Panel BuildMode()
        {
            // Mode page, reached only when the Relay component is selected (see NextOf).
            Panel p = NewPage();
            p.Controls.Add(Lbl("¿Cómo desea usar JalneRio WorkSpace Mail Relay?", 24, 14, 672, 22));

            rbService = new RadioButton();
            rbService.Text = "Instalar como servicio de Windows  (recomendado para servidores)";
            rbService.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            rbService.AutoSize = true;
            // Service mode is the default; rbRun is the other choice in the same container, so
            // exactly one is checked.
            rbService.Checked = true;
            rbService.Location = new Point(26, 48);
            Label s1 = Lbl("Se inicia solo con Windows, sin necesidad de iniciar sesión, y se reinicia automáticamente si falla. La ventana del programa funciona como panel de control del servicio: permite iniciarlo, detenerlo, ver los contadores y administrar la cola.", 48, 74, 640, 52);
            s1.ForeColor = Color.FromArgb(90, 100, 118);

            rbRun = new RadioButton();
            rbRun.Text = "Solo ejecutar la aplicación";
            rbRun.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            rbRun.AutoSize = true;
            rbRun.Location = new Point(26, 138);
            Label s2 = Lbl("No se instala ningún servicio. El Relay funciona mientras la ventana esté abierta; se abre desde el menú Inicio o el escritorio. Ideal para pruebas o equipos de uso personal.", 48, 164, 640, 40);
            s2.ForeColor = Color.FromArgb(90, 100, 118);

            chkStartSvc = new CheckBox();
            chkStartSvc.Text = "Iniciar el servicio al finalizar la instalación";
            chkStartSvc.AutoSize = true;
            chkStartSvc.Checked = true;
            chkStartSvc.Location = new Point(48, 222);

            chkFw = new CheckBox();
            chkFw.Text = "Permitir el programa en el Firewall de Windows";
            chkFw.AutoSize = true;
            // Firewall starts unchecked; Leave copies whatever state it has into opts.Firewall.
            chkFw.Location = new Point(48, 252);
            Label s3 = Lbl("Necesario solo si otros equipos de la red van a enviar correos a este servidor. Si solo se usa en este equipo, déjelo sin marcar.", 70, 276, 618, 38);
            s3.ForeColor = Color.FromArgb(90, 100, 118);

            // Starting the service only makes sense in service mode; Leave also ANDs the two, so a
            // checked but disabled box has no effect.
            rbService.CheckedChanged += delegate { chkStartSvc.Enabled = rbService.Checked; };

            p.Controls.AddRange(new Control[] { rbService, s1, rbRun, s2, chkStartSvc, chkFw, s3 });
            return p;
        }

        Panel BuildTasks()
        {
            // Tasks page. Only the desktop-shortcut choice reaches opts.
            Panel p = NewPage();
            p.Controls.Add(Lbl("Seleccione las tareas adicionales que desea realizar:", 24, 14, 672, 20));

            CheckBox grp = new CheckBox();
            grp.Text = "Crear el grupo «JalneRio» en el menú Inicio  (siempre)";
            grp.AutoSize = true;
            grp.Checked = true;
            // Shown checked and disabled as information only; no field keeps it, and the summary
            // always lists the Start menu group.
            grp.Enabled = false;
            grp.Location = new Point(26, 48);

            chkDesktop = new CheckBox();
            chkDesktop.Text = "Crear accesos directos en el escritorio";
            chkDesktop.AutoSize = true;
            chkDesktop.Checked = true;
            chkDesktop.Location = new Point(26, 82);
            Label t1 = Lbl("El grupo del menú Inicio incluye los programas, los manuales y el acceso para desinstalar JalneRio Suite.", 48, 112, 640, 40);
            t1.ForeColor = Color.FromArgb(90, 100, 118);

            p.Controls.AddRange(new Control[] { grp, chkDesktop, t1 });
            return p;
        }

        Panel BuildSummary()
        {
            // Summary page; its text is rebuilt by ShowPage on each visit, so it reflects the
            // options as they stand at that moment.
            Panel p = NewPage();
            p.Controls.Add(Lbl("El asistente está listo para comenzar la instalación con la siguiente configuración:", 24, 12, 672, 20));
            txtSummary = ReadOnlyBox("", 24, 40, 672, 290);
            p.Controls.Add(txtSummary);
            Label hint = Lbl("Haga clic en «Instalar» para continuar o en «Atrás» para cambiar algo.", 24, 342, 672, 20);
            p.Controls.Add(hint);
            return p;
        }

        Panel BuildProgress()
        {
            // Progress page shared by both flows: the current step, a 0–100 bar and a timestamped
            // log list, all fed by ReportProgress.
            Panel p = NewPage();
            lblProg = Lbl("Preparando...", 24, 18, 672, 22);
            lblProg.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            bar = new ProgressBar();
            bar.SetBounds(24, 48, 672, 22);
            bar.Minimum = 0;
            bar.Maximum = 100;
            lstLog = new ListBox();
            lstLog.SetBounds(24, 84, 672, 290);
            lstLog.HorizontalScrollbar = true;
            // IntegralHeight off keeps the list at exactly the given height instead of rounding to
            // whole rows.
            lstLog.IntegralHeight = false;
            p.Controls.AddRange(new Control[] { lblProg, bar, lstLog });
            return p;
        }

        Panel BuildFinish()
        {
            // Finish page shared by both flows; FillFinish writes its text when ShowPage shows it.
            Panel p = NewPage();
            lblFinText = Lbl("", 24, 14, 672, 170);
            lblFinText.Font = new Font("Segoe UI", 10F);
            p.Controls.Add(lblFinText);

            // The launch checkboxes exist only in install mode; FillFinish hides those that do not
            // apply.
            if (!uninstall)
            {
                chkOpenRelay = new CheckBox();
                chkOpenRelay.Text = "Abrir JalneRio WorkSpace Mail Relay ahora para configurarlo";
                chkOpenRelay.AutoSize = true;
                chkOpenRelay.Checked = true;
                chkOpenRelay.Location = new Point(26, 196);
                chkOpenEnv = new CheckBox();
                chkOpenEnv.Text = "Abrir JalneRio Enviador de Correo";
                chkOpenEnv.AutoSize = true;
                chkOpenEnv.Location = new Point(26, 226);
                chkOpenMan = new CheckBox();
                chkOpenMan.Text = "Abrir el manual del Mail Relay (PDF)";
                chkOpenMan.AutoSize = true;
                chkOpenMan.Location = new Point(26, 256);
                p.Controls.AddRange(new Control[] { chkOpenRelay, chkOpenEnv, chkOpenMan });
            }
            return p;
        }

        Panel BuildUWelcome()
        {
            // Uninstall welcome page: version, folder, what will be removed, and the purge choice
            // that StartUninstall reads.
            Panel p = NewPage();
            LogoBox logo = new LogoBox();
            logo.SetBounds(24, 20, 150, 120);
            p.Controls.Add(logo);

            Label t = Lbl("Se desinstalará JalneRio Suite de este equipo", 200, 24, 490, 30);
            t.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            t.ForeColor = Navy;
            p.Controls.Add(t);

            string dir, ver;
            // Falls back to "1.0.0" when the installed-version lookup returns false.
            string v = Installer.IsInstalled(out dir, out ver) ? ver : "1.0.0";
            // Shows the folder passed to the constructor, which is also the folder handed to the
            // Uninstaller; the folder from the lookup is not used here.
            Label txt = Lbl("Versión: " + v + "\r\nCarpeta: " + uninstallDir + "\r\n\r\n" +
                            "Se detendrá y eliminará el servicio de Windows (si existe), se cerrarán los programas y se borrarán sus archivos y accesos directos.", 200, 62, 490, 110);
            p.Controls.Add(txt);

            // Unchecked by default, so user data is kept unless purging is chosen explicitly.
            chkPurge = new CheckBox();
            chkPurge.Text = "Eliminar también la configuración, la cola de correos y los registros (LOG)";
            chkPurge.AutoSize = true;
            chkPurge.Location = new Point(26, 196);
            // Información clara: ubicación de los datos y lo que implica no marcar.
            Label purgeInfo = Lbl("Ubicación: " + Suite.DataDir() +
                "\r\nSi no marca esta casilla, sus datos se conservan por si vuelve a instalar la suite. Si la marca, se pierden los correos pendientes y las credenciales guardadas.", 48, 222, 640, 62);
            purgeInfo.ForeColor = Color.FromArgb(200, 40, 50);
            p.Controls.Add(chkPurge);
            p.Controls.Add(purgeInfo);
            return p;
        }

        // ------------------------------------------------------------ navegación

        P NextOf(P p)
        {
            // Forward transitions. Pages without a case (the progress and finish pages) map to
            // themselves, but OnNextClick never calls this on the finish pages, and Next is
            // disabled on the progress pages.
            switch (p)
            {
                case P.Welcome: return P.License;
                case P.License: return P.Info;
                case P.Info: return P.Folder;
                case P.Folder: return P.Components;
                // Depends on Leave(Components) having copied the Relay checkbox into opts just
                // before; OnNextClick keeps that order.
                case P.Components: return opts.Relay ? P.Mode : P.Tasks;
                case P.Mode: return P.Tasks;
                case P.Tasks: return P.Summary;
                case P.Summary: return P.Progress;
                case P.UWelcome: return P.UProgress;
                default: return p;
            }
        }

        /// <summary>
        /// Next button handler: on a finish page it closes; otherwise it validates and saves the
        /// current page, moves forward, and starts the work when the new page is a progress page.
        /// </summary>
        void OnNextClick()
        {
            if (current == P.Finish || current == P.UFinish) { FinishAndClose(); return; }
            // A false result (invalid folder, or refusing to close running programs) leaves the
            // wizard on the same page, with nothing pushed.
            if (!Leave(current)) return;
            P next = NextOf(current);
            // Pushed before ShowPage, so UpdateNav sees a non-empty history and enables Back.
            history.Push(current);
            ShowPage(next);
            // The work starts after the progress page is visible. StartInstall and StartUninstall
            // then set busy and refresh the buttons again, this time with Cancel disabled.
            if (next == P.Progress) StartInstall();
            else if (next == P.UProgress) StartUninstall();
        }

        void GoBack()
        {
            // Only shows the popped page; it does not undo what Leave stored in opts. Back is
            // disabled on progress and finish pages, so this runs only while choices can still
            // change.
            if (history.Count > 0) ShowPage(history.Pop());
        }

        /// <summary>
        /// Always returns false, so a validation step can show its message and fail in a single
        /// return statement.
        /// </summary>
        bool Warn(string msg)
        {
            MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Runs when leaving a page forward: it validates the page and copies its controls into
        /// opts. Pages without a case pass unconditionally, because their conditions are enforced
        /// by UpdateNav's Next-enabled rule.
        /// </summary>
        bool Leave(P p)
        {
            switch (p)
            {
                case P.Folder:
                    return ValidateFolder();
                case P.Components:
                    // The three component flags are saved here, so NextOf can route past Mode when
                    // the Relay is not selected.
                    opts.Relay = chkRelay.Checked;
                    opts.Enviador = chkEnv.Checked;
                    opts.Manuals = chkMan.Checked;
                    return true;
                case P.Mode:
                    opts.RelayAsService = rbService.Checked;
                    // StartService can be true only in service mode, whatever state the disabled
                    // checkbox kept.
                    opts.StartService = rbService.Checked && chkStartSvc.Checked;
                    opts.Firewall = chkFw.Checked;
                    return true;
                case P.Tasks:
                    opts.DesktopIcons = chkDesktop.Checked;
                    return true;
                case P.Summary:
                    // Checks for running programs both in the chosen folder and in the previous
                    // installation folder; declining the prompt keeps the user on the summary.
                    if (Sys.AnyRunning(opts.InstallDir) || (prevDir != null && Sys.AnyRunning(prevDir)))
                    {
                        DialogResult res = MessageBox.Show(this,
                            "JalneRio WorkSpace Mail Relay o JalneRio Enviador de Correo están abiertos.\r\n\r\n" +
                            "Se cerrarán para poder continuar. Guarde su trabajo antes.\r\n\r\n¿Desea continuar?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (res != DialogResult.Yes) return false;
                    }
                    return true;
            }
            return true;
        }

        /// <summary>
        /// Normalises the typed folder, rejects empty, malformed and network paths, turns a bare
        /// drive root into a subfolder, checks the drive, and on success stores the path in opts
        /// and writes it back to the text box.
        /// </summary>
        bool ValidateFolder()
        {
            // Leading and trailing spaces and quotes are removed, so a pasted path such as
            // "C:\Apps" in quotes is accepted.
            string dir = txtDir.Text.Trim().Trim('"');
            if (dir.Length == 0) return Warn("Indique la carpeta de destino.");
            // GetFullPath resolves relative input against the current directory and throws on
            // malformed paths, which is reported as invalid.
            try { dir = Path.GetFullPath(dir); }
            catch (Exception) { return Warn("La ruta indicada no es válida."); }
            // A UNC path such as \\server\share still starts with two backslashes after
            // GetFullPath and is rejected.
            if (dir.StartsWith(@"\\")) return Warn("Indique una carpeta local (no una ruta de red).");
            // The root comes from the path before any subfolder is appended; the drive is the same
            // either way, and the drive check uses this root.
            string root = Path.GetPathRoot(dir);
            String rootN = root.TrimEnd('\\');
            String dirN = dir.TrimEnd('\\');
            // A bare drive root gets a subfolder so files are never spread across the root. For
            // example, "C:\" has root "C:\", both trim to "C:", and the result is "C:\JalneRio".
            if (dirN.Equals(rootN, StringComparison.OrdinalIgnoreCase))
                dir = Path.Combine(dir, "JalneRio");
            // Drops a trailing backslash, so "E:\Apps\" is stored as "E:\Apps".
            dir = dir.TrimEnd('\\');

            try
            {
                // Drive readiness and free space are checked against the size computed from opts
                // as it stands now. On a first pass the component flags still hold their initial
                // values, because Components comes after Folder. Any exception from the drive
                // query is ignored and the folder is accepted.
                DriveInfo di = new DriveInfo(root);
                if (!di.IsReady) return Warn("La unidad " + root + " no está lista.");
                long need = Installer.RequiredBytes(opts);
                if (di.AvailableFreeSpace < need)
                    return Warn("No hay espacio suficiente en la unidad " + root + ".");
            }
            catch (Exception) { }

            // Only a path that passed every check reaches opts, and the box shows the normalised
            // form.
            opts.InstallDir = dir;
            txtDir.Text = dir;
            return true;
        }

        /// <summary>
        /// Hides every page, shows the requested one, sets the header text and runs that page's
        /// refresh, then updates the footer buttons.
        /// </summary>
        void ShowPage(P p)
        {
            // Hiding all pages rather than only the previous one guarantees exactly one visible
            // page, even on the first call.
            foreach (KeyValuePair<P, Panel> k in pages) k.Value.Visible = false;
            current = p;
            pages[p].Visible = true;

            switch (p)
            {
                case P.Welcome: SetHead("Bienvenido", "Asistente de instalación de JalneRio Suite 1.0.0"); break;
                case P.License: SetHead("Contrato de licencia de uso", "Lea el contrato y acepte los términos para continuar."); break;
                case P.Info: SetHead("Información importante", "Lea esta información antes de continuar."); break;
                case P.Folder: SetHead("Carpeta de destino", "Elija dónde se instalarán los programas."); UpdateSpaceLabel(); break;
                case P.Components: SetHead("Componentes", "Seleccione qué desea instalar."); break;
                case P.Mode: SetHead("Modo de JalneRio WorkSpace Mail Relay", "Elija cómo funcionará el servidor de correo."); break;
                case P.Tasks: SetHead("Tareas adicionales", "Seleccione los accesos directos que desea crear."); break;
                // The summary is rebuilt on each visit, so it reflects changes made after going
                // Back.
                case P.Summary: SetHead("Listo para instalar", "Revise la configuración elegida."); txtSummary.Text = BuildSummaryText(); txtSummary.Select(0, 0); break;
                case P.Progress: SetHead("Instalando", "Espere mientras se copian los archivos y se configura el sistema."); break;
                // ok has already been set by the worker thread, which queues this page only after
                // finishing; the header therefore shows the real outcome.
                case P.Finish: SetHead(ok ? "Instalación completada" : "La instalación no pudo completarse", ok ? "JalneRio Suite está lista para usar." : "Se produjo un error."); FillFinish(); break;
                case P.UWelcome: SetHead("Desinstalar JalneRio Suite", "Confirme la desinstalación."); break;
                case P.UProgress: SetHead("Desinstalando", "Espere mientras se eliminan los programas."); break;
                case P.UFinish: SetHead(ok ? "Desinstalación completada" : "La desinstalación no pudo completarse", ""); FillFinish(); break;
            }
            // Runs after current has changed, because every button rule depends on the page now
            // shown.
            UpdateNav();
        }

        void SetHead(string t, string s)
        {
            lblTitle.Text = t;
            lblSub.Text = s;
        }

        /// <summary>
        /// Recomputes the footer buttons for the current page and state, re-lays them out, and
        /// toggles the Components warning.
        /// </summary>
        void UpdateNav()
        {
            bool finop = (current == P.Finish || current == P.UFinish);
            bool prog = (current == P.Progress || current == P.UProgress);

            // Back needs history, and it stays off on progress and finish pages so the user cannot
            // leave a run or its result.
            btnBack.Enabled = history.Count > 0 && !finop && !prog;
            // The uninstall flow never shows Back, since it has no choices to revisit.
            btnBack.Visible = !uninstall;
            // Cancel disappears on finish pages, where Next becomes "Finalizar", and is greyed
            // while a run is busy.
            btnCancel.Visible = !finop;
            btnCancel.Enabled = !busy;

            string next = finop ? "Finalizar" : "Siguiente  >";
            // The button reads "Instalar" on the summary and "Desinstalar" on the uninstall
            // welcome page, matching the step that starts the work.
            if (current == P.Summary) next = "Instalar";
            else if (current == P.UWelcome) next = "Desinstalar";
            btnNext.Text = next;

            bool nextEnabled = true;
            // The null test covers uninstall mode, where the license page and rbAccept are never
            // built.
            if (current == P.License) nextEnabled = rbAccept != null && rbAccept.Checked;
            else if (current == P.Components) nextEnabled = chkRelay.Checked || chkEnv.Checked;
            else if (prog) nextEnabled = false;
            btnNext.Enabled = nextEnabled;

            // Hiding Cancel shifts Next and Back right, so their positions are recomputed on every
            // update.
            PlaceChrome();  // la visibilidad de «Cancelar» puede haber cambiado

            // aviso en Componentes
            if (current == P.Components)
            {
                // The warning shows only when both program checkboxes are unchecked, in step with
                // Next being disabled.
                foreach (Control c in pages[P.Components].Controls)
                    if (c.Name == "warnComp")
                        c.Visible = !chkRelay.Checked && !chkEnv.Checked;
            }
        }

        void UpdateSpaceLabel()
        {
            // Shows the estimated size in MB and, if the drive can be queried, its free space in
            // GB with one decimal.
            long need = Installer.RequiredBytes(opts);
            // Bytes to MB: 52,428,800 bytes is 52,428,800 / 1,048,576 = 50.0 MB.
            double mb = need / (1024.0 * 1024.0);
            string extra = "";
            try
            {
                // Uses the raw text box value; if it cannot be resolved or the drive is not ready,
                // the free-space line is omitted and only the required size is shown.
                string root = Path.GetPathRoot(Path.GetFullPath(txtDir.Text));
                DriveInfo di = new DriveInfo(root);
                if (di.IsReady)
                    extra = "\r\nEspacio disponible en " + root + ": " +
                            (di.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0)).ToString("0.0") + " GB";
            }
            catch (Exception) { }
            lblSpace.Text = "Espacio necesario: aproximadamente " + mb.ToString("0.0") + " MB" + extra;
        }

        string BuildSummaryText()
        {
            // Builds the summary from opts only, so it shows what Leave saved rather than the
            // controls' current state.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Carpeta de instalación:");
            sb.AppendLine("     " + opts.InstallDir);
            sb.AppendLine();
            sb.AppendLine("Componentes:");
            if (opts.Relay) sb.AppendLine("     • JalneRio WorkSpace Mail Relay 1.0.2");
            if (opts.Enviador) sb.AppendLine("     • JalneRio Enviador de Correo 1.0.0");
            if (opts.Manuals) sb.AppendLine("     • Manuales de usuario (PDF)");
            sb.AppendLine();
            if (opts.Relay)
            {
                sb.AppendLine("Mail Relay:");
                // Whether the service starts at the end comes from opts.StartService, which is
                // already false in application-only mode.
                if (opts.RelayAsService) sb.AppendLine("     • Servicio de Windows con inicio automático" + (opts.StartService ? " (se iniciará al terminar)" : " (no se iniciará al terminar)"));
                else sb.AppendLine("     • Solo ejecutar la aplicación (sin servicio)");
                sb.AppendLine("     • Firewall de Windows: " + (opts.Firewall ? "se creará una regla de entrada" : "sin cambios"));
                sb.AppendLine();
            }
            sb.AppendLine("Accesos directos:");
            sb.AppendLine("     • Menú Inicio > JalneRio");
            if (opts.DesktopIcons) sb.AppendLine("     • Escritorio");
            sb.AppendLine();
            // Upgrade line only when an existing installation was detected at startup.
            if (prevDir != null) sb.AppendLine("Actualización: se reemplazará la versión " + prevVer + " conservando su configuración y sus datos.");
            sb.AppendLine("Espacio necesario: aproximadamente " + (Installer.RequiredBytes(opts) / (1024.0 * 1024.0)).ToString("0.0") + " MB");
            return sb.ToString();
        }

        void FillFinish()
        {
            // Fills the finish text for either flow, and in install mode shows only the launch
            // checkboxes that apply to a successful run.
            bool isInstall = !uninstall;
            // The null test is how install mode is recognised here, because the three launch
            // checkboxes are created together.
            if (chkOpenRelay != null)
            {
                chkOpenRelay.Visible = isInstall && ok && opts.Relay;
                chkOpenEnv.Visible = isInstall && ok && opts.Enviador;
                // The manual offered is the Relay's, so this box needs both the Relay and the
                // manuals installed.
                chkOpenMan.Visible = isInstall && ok && opts.Relay && opts.Manuals;
            }

            // On failure it shows the exception message and the setup log path, and returns before
            // any success text is written.
            if (!ok)
            {
                lblFinText.Text = (isInstall ? "No se pudo completar la instalación:" : "No se pudo completar la desinstalación:") + "\r\n\r\n" +
                                  failMsg + "\r\n\r\nRegistro detallado:\r\n" + SetupLog.FilePath;
                return;
            }

            if (isInstall)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("JalneRio Suite 1.0.0 se instaló correctamente en:");
                sb.AppendLine(opts.InstallDir);
                sb.AppendLine();
                if (opts.Relay)
                {
                    if (opts.RelayAsService) sb.AppendLine("JalneRio WorkSpace Mail Relay quedó instalado como servicio de Windows (inicio automático).");
                    else sb.AppendLine("JalneRio WorkSpace Mail Relay se ejecuta desde el menú Inicio o el escritorio.");
                }
                sb.AppendLine();
                sb.AppendLine("Próximo paso: abra el Mail Relay y configure su cuenta de Google Workspace con la tuerca ⚙ Configuración. El manual explica cada paso.");
                lblFinText.Text = sb.ToString();
            }
            else
            {
                // In uninstall mode the purge checkbox decides which outcome is described;
                // otherwise the data folder is shown so the user can find the kept data.
                lblFinText.Text = "JalneRio Suite se desinstaló correctamente.\r\n\r\n" +
                                  (chkPurge != null && chkPurge.Checked
                                       ? "También se eliminaron la configuración, la cola de correos y los registros."
                                       : "Sus datos (configuración, cola de correos y registros) se conservaron en:\r\n" + Suite.DataDir());
            }
        }

        // --------------------------------------------------------------- ejecución

        void Ui(MethodInvoker m)
        {
            // Runs m on the UI thread: posted asynchronously from other threads, run directly on
            // the UI thread. Any exception from posting or from a direct call is discarded.
            try
            {
                // BeginInvoke does not wait, so the worker thread keeps running while the update
                // is queued.
                if (InvokeRequired) BeginInvoke(m);
                else m();
            }
            catch (Exception) { }
        }

        void ReportProgress(int pct, string msg)
        {
            // May be called from the worker thread through the Progress delegate, which is why it
            // goes through Ui.
            Ui(delegate
            {
                // Clamps into the bar's range, so 120 shows as 100 and -5 as 0 instead of
                // throwing.
                bar.Value = Math.Max(0, Math.Min(100, pct));
                lblProg.Text = msg;
                lstLog.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "   " + msg);
                // Scrolls the list so the newest entry is visible.
                lstLog.TopIndex = lstLog.Items.Count - 1;
            });
        }

        void StartInstall()
        {
            // Sets busy before refreshing the buttons, so Cancel is greyed and OnFormClosing
            // refuses to close while the install runs.
            busy = true;
            UpdateNav();
            Installer inst = new Installer(opts);
            // Progress updates from the Installer are routed to the progress page through
            // ReportProgress.
            inst.Progress = ReportProgress;
            Thread th = new Thread(delegate ()
            {
                // Any exception from Run marks failure and keeps its message for the finish page;
                // success is assumed only if Run returns.
                try { inst.Run(); ok = true; }
                catch (Exception ex) { ok = false; failMsg = ex.Message; }
                // The result is posted back so busy is cleared and the finish page is shown on the
                // UI thread.
                Ui(delegate
                {
                    busy = false;
                    ShowPage(P.Finish);
                });
            });
            // A background thread does not keep the process alive if it ends while the worker is
            // still running.
            th.IsBackground = true;
            th.Start();
        }

        void StartUninstall()
        {
            // Same busy and threading pattern as StartInstall, for the uninstall flow.
            busy = true;
            UpdateNav();
            // The purge choice is read here on the UI thread, before the worker starts.
            Uninstaller un = new Uninstaller(uninstallDir, chkPurge.Checked);
            un.Progress = ReportProgress;
            Thread th = new Thread(delegate ()
            {
                try { un.Run(); ok = true; }
                catch (Exception ex) { ok = false; failMsg = ex.Message; }
                Ui(delegate
                {
                    busy = false;
                    ShowPage(P.UFinish);
                });
            });
            th.IsBackground = true;
            th.Start();
        }

        void FinishAndClose()
        {
            // Launches the chosen programs only after a successful install; each launch also
            // requires its component to have been installed.
            if (!uninstall && ok)
            {
                try
                {
                    // The three launches share one try, so the first launch that throws skips the
                    // rest; the error is written to the setup log, not shown.
                    if (chkOpenRelay.Checked && opts.Relay) Process.Start(opts.RelayExe());
                    if (chkOpenEnv.Checked && opts.Enviador) Process.Start(opts.EnviadorExe());
                    if (chkOpenMan.Checked && opts.Manuals && opts.Relay) Process.Start(opts.RelayManual());
                }
                catch (Exception ex) { SetupLog.Write("No se pudo abrir: " + ex.Message); }
            }
            // Setting closing first lets OnFormClosing close without asking.
            closing = true;
            Close();
        }

        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // While a run is in progress every close request is refused silently, whether from
            // Cancel, the title bar or Alt+F4.
            if (busy) { e.Cancel = true; return; }
            // Finish pages and the final Close from FinishAndClose need no confirmation.
            if (closing || current == P.Finish || current == P.UFinish) return;
            // On any other page closing asks first, with wording that depends on the mode; any
            // answer but Yes keeps the wizard open.
            string q = uninstall ? "¿Desea cancelar la desinstalación?" : "¿Desea salir del asistente? La instalación no se completará.";
            if (MessageBox.Show(this, q, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        }
    }
}
