/*
 * Runs a Windows Forms window that either runs the relay engine in-process or, when a Windows
 * service is installed, only starts, stops and watches that service. In service mode it works on
 * the spool folders directly. A 2.5 second timer redraws the status line and re-reads the sent,
 * queue and failed folders through Spool for the counter cards and the selected tab. Events from
 * EventLogger.Logged are passed to the UI thread with BeginInvoke and shown in the live activity
 * list. Ports, hosts and folder paths all come from cfg, which is reloaded from ConfigStore on an
 * in-process start and after settings are saved. Closing can stop the relay or only minimize the
 * window to the tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WorkspaceRelay
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shared by the counter cards, the activity rows and the spool list rows: green for sent,
        /// amber for queued, red for failed.
        /// </summary>
        private static readonly Color Green = Color.FromArgb(34, 139, 70);
        private static readonly Color Amber = Color.FromArgb(214, 120, 0);
        private static readonly Color Red = Color.FromArgb(200, 40, 50);

        /// <summary>
        /// Started only when no Windows service is installed (see DoStart). OnClosing still calls
        /// Stop on it in every mode.
        /// </summary>
        private readonly Engine engine = new Engine();
        /// <summary>
        /// Every path, port and host shown or used by this window is read from here at call time.
        /// In service mode DoStart does not reload it; only OnSettings does.
        /// </summary>
        private Settings cfg;

        private Label lblStatus;
        private Label lblSent;
        private Label lblQueue;
        private Label lblFailed;
        private Button btnStart;
        private Button btnStop;
        private Button btnSettings;
        private Button btnRetry;
        private Button btnRequeue;
        private Button btnLogs;
        private Button btnData;
        private TabControl tabs;
        private TabPage tpAct, tpQueue, tpFailed, tpSent;
        private ListView lvAct, lvQueue, lvFailed, lvSent;
        private System.Windows.Forms.Timer timer;
        private NotifyIcon tray;
        /// <summary>
        /// Set by the tray "Salir" item so OnClosing skips its confirmation prompt and really
        /// exits.
        /// </summary>
        private bool reallyExit;

        public MainForm()
        {
            // Loaded before the UI is built and the timer runs, because the status and refresh
            // code reads cfg and would fail on null.
            cfg = ConfigStore.Load();
            BuildUi();
            // Removed again in OnClosing, so a closed form no longer receives log events.
            EventLogger.Logged += OnLogged;
            // Runs once the window handle exists. If the service is installed, the window only
            // monitors it and does not start a second listener on the same port. Otherwise the
            // in-process engine starts. The timer starts only after this choice, so the first tick
            // sees a settled state.
            Load += delegate
            {
                // En modo servicio de Windows el servidor corre como servicio del
                // sistema; esta ventana solo lo monitorea (no se inicia aqui para
                // no pelear por el mismo puerto SMTP).
                if (ServiceHelper.IsInstalled())
                {
                    AddActivity(EventKind.Info,
                        "Modo servicio de Windows: esta ventana monitorea el servicio. " +
                        "El detalle de cada evento se guarda en los archivos LOG (botón «Abrir carpeta de LOGS»).");
                    UpdateStatus();
                }
                else
                {
                    DoStart();
                }
                timer.Start();
            };
            FormClosing += OnClosing;
            // A minimized window is hidden and lives only in the tray until ShowFromTray restores
            // it. OnClosing's "No" answer relies on this to hide the window.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };
        }

        // ------------------------------------------------------------------
        // Interfaz
        // ------------------------------------------------------------------
        private void BuildUi()
        {
            Text = "JalneRio WorkSpace Mail Relay";
            Icon = Branding.MakeIcon(32);
            Width = 1060;
            Height = 700;
            MinimumSize = new Size(860, 540);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);

            // Three fixed-height rows (banner, cards, buttons) followed by the tabs, which take
            // all remaining height.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));   // banner
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));  // fichas
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));   // botones
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // pestañas
            Controls.Add(root);

            // Banner superior (logo + estado + botones)
            Panel top = new Panel();
            top.Dock = DockStyle.Fill;
            top.BackColor = Color.White;
            // Draws a one-pixel separator on the bottom edge of the banner, using Height - 1 so it
            // stays inside the panel.
            top.Paint += delegate(object sender, PaintEventArgs pe)
            {
                using (Pen pen = new Pen(Color.FromArgb(222, 226, 233)))
                {
                    pe.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1);
                }
            };

            LogoBox logo = new LogoBox();
            logo.Location = new Point(14, 14);
            logo.Size = new Size(92, 68);

            Label title = new Label();
            title.Text = "WorkSpace Mail Relay";
            title.ForeColor = Branding.Navy;
            title.Font = new Font("Segoe UI", 17F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(120, 14);

            lblStatus = new Label();
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(124, 56);
            lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // Docked right with top padding so the three buttons sit in the lower part of the
            // 96-pixel banner.
            FlowLayoutPanel topButtons = new FlowLayoutPanel();
            topButtons.Dock = DockStyle.Right;
            topButtons.AutoSize = true;
            topButtons.WrapContents = false;
            topButtons.Padding = new Padding(0, 30, 10, 0);

            btnStart = SoftBtn("Iniciar", 96, delegate { DoStart(); },
                Color.FromArgb(220, 244, 228), Color.FromArgb(21, 101, 52), Color.FromArgb(160, 218, 180));
            btnStop = SoftBtn("Detener", 96, delegate { DoStop(); },
                Color.FromArgb(253, 228, 230), Color.FromArgb(153, 27, 27), Color.FromArgb(242, 178, 184));
            btnSettings = SoftBtn("⚙  Configuración", 164, OnSettings,
                Color.FromArgb(232, 230, 254), Color.FromArgb(60, 50, 180), Color.FromArgb(184, 178, 246));
            // Replaces the Segoe UI font that SoftBtn set, so this button alone uses the symbol
            // font.
            btnSettings.Font = new Font("Segoe UI Symbol", 10F, FontStyle.Bold);

            topButtons.Controls.Add(btnStart);
            topButtons.Controls.Add(btnStop);
            topButtons.Controls.Add(btnSettings);
            top.Controls.Add(topButtons);
            top.Controls.Add(logo);
            top.Controls.Add(title);
            top.Controls.Add(lblStatus);
            root.Controls.Add(top, 0, 0);

            // Fichas de contadores
            TableLayoutPanel cards = new TableLayoutPanel();
            cards.Dock = DockStyle.Fill;
            cards.ColumnCount = 3;
            cards.RowCount = 1;
            // Three equal columns, one per counter card.
            for (int i = 0; i < 3; i++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            }
            cards.Padding = new Padding(4);
            // MakeCard returns each big-number label through out, so RefreshCounts can update the
            // cards later.
            cards.Controls.Add(MakeCard("ENVIADOS CORRECTAMENTE", Green, out lblSent), 0, 0);
            cards.Controls.Add(MakeCard("EN COLA (pendientes)", Amber, out lblQueue), 1, 0);
            cards.Controls.Add(MakeCard("FALLIDOS", Red, out lblFailed), 2, 0);
            root.Controls.Add(cards, 0, 1);

            // Barra de acciones
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.Padding = new Padding(6, 6, 0, 0);
            btnRetry = Btn("Reintentar cola ahora", 170, delegate { OnRetry(); });
            btnRequeue = Btn("Reenviar fallidos", 140, OnRequeue);
            // cfg is read when the button is clicked, not when it is built, so the folder follows
            // the latest loaded settings.
            btnLogs = Btn("Abrir carpeta de LOGS", 170, delegate { OpenFolder(cfg.LogDir()); });
            btnData = Btn("Abrir carpeta de datos", 170, delegate { OpenFolder(cfg.DataDir); });
            bar.Controls.Add(btnRetry);
            bar.Controls.Add(btnRequeue);
            bar.Controls.Add(btnLogs);
            bar.Controls.Add(btnData);
            root.Controls.Add(bar, 0, 2);

            // Pestañas
            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            // Header names and widths are paired by index in MakeList.
            lvAct = MakeList(
                new string[] { "Resultado", "Detalle" },
                new int[] { 110, 850 });
            lvQueue = MakeList(
                new string[] { "Recibido", "De", "Para", "Asunto", "Intentos", "Próximo intento", "Último error" },
                new int[] { 130, 170, 200, 230, 60, 110, 400 });
            lvFailed = MakeList(
                new string[] { "Recibido", "De", "Para", "Asunto", "Intentos", "Motivo del fallo" },
                new int[] { 130, 170, 200, 230, 60, 500 });
            lvSent = MakeList(
                new string[] { "Recibido", "De", "Para", "Asunto", "Intentos", "Tamaño" },
                new int[] { 130, 190, 230, 300, 60, 90 });

            tpAct = new TabPage("Actividad en vivo");
            Panel actBar = new Panel();
            actBar.Dock = DockStyle.Top; actBar.Height = 38;
            Button btnClearAct = SoftBtn("Limpiar actividad", 150, delegate { lvAct.Items.Clear(); },
                Color.FromArgb(238, 240, 245), Color.FromArgb(40, 50, 70), Color.FromArgb(200, 206, 218));
            btnClearAct.Height = 30; btnClearAct.Location = new Point(4, 4);
            Label hintAct = new Label();
            hintAct.Text = "Solo limpia esta pantalla; los archivos LOG no se borran.";
            hintAct.ForeColor = Color.DimGray; hintAct.AutoSize = true;
            hintAct.Location = new Point(166, 11);
            actBar.Controls.Add(btnClearAct); actBar.Controls.Add(hintAct);
            // The list is added before the top-docked bar. WinForms docks the last-added control
            // first, so the bar takes the top 38 pixels and the list fills the rest.
            tpAct.Controls.Add(lvAct); tpAct.Controls.Add(actBar);
            // The mode number 0, 1 or 2 selects the queue, failed or sent folder in ClearView and
            // the column layout in Fill.
            tpQueue = MakeViewTab("En cola", lvQueue, 0,
                "Elimina de la lista los correos pendientes. ¡Esos correos NO se enviarán!");
            tpFailed = MakeViewTab("Fallidos", lvFailed, 1,
                "Elimina las copias de los correos fallidos (ya no se podrán reenviar). Los LOG no se borran.");
            tpSent = MakeViewTab("Enviados", lvSent, 2,
                "Elimina las copias guardadas de los correos enviados. Los LOG no se borran.");
            tabs.TabPages.Add(tpAct);
            tabs.TabPages.Add(tpQueue);
            tabs.TabPages.Add(tpFailed);
            tabs.TabPages.Add(tpSent);
            // Switching tabs refreshes at once, so the new tab's list is filled without waiting up
            // to 2.5 seconds for the next tick.
            tabs.SelectedIndexChanged += delegate { RefreshAll(); };
            root.Controls.Add(tabs, 0, 3);

            timer = new System.Windows.Forms.Timer();
            // 2500 ms between ticks. Each tick re-reads the service or engine state and all three
            // spool folders.
            timer.Interval = 2500;
            timer.Tick += delegate { UpdateStatus(); RefreshAll(); };

            // Visible from start-up, and hidden and disposed in OnClosing so the icon does not
            // linger after exit.
            tray = new NotifyIcon();
            tray.Icon = Branding.MakeIcon(32);
            tray.Text = "JalneRio WorkSpace Mail Relay";
            tray.Visible = true;
            tray.DoubleClick += delegate { ShowFromTray(); };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Abrir", null, delegate { ShowFromTray(); });
            // Setting reallyExit before Close is what lets OnClosing skip the Yes/No/Cancel
            // prompt.
            menu.Items.Add("Salir", null, delegate
            {
                reallyExit = true;
                Close();
            });
            tray.ContextMenuStrip = menu;
        }

        private static Button Btn(string text, int w, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = w;
            b.Height = 32;
            b.Margin = new Padding(3, 0, 3, 0);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Builds a spool tab with a clear button bound to its mode. The hint is red only for mode
        /// 0, because clearing the queue throws away mail that was never sent.
        /// </summary>
        private TabPage MakeViewTab(string title, ListView lv, int mode, string hintText)
        {
            TabPage tp = new TabPage(title);
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 38;
            Button btnClear = SoftBtn("Limpiar vista", 150, delegate { ClearView(mode); },
                Color.FromArgb(238, 240, 245), Color.FromArgb(40, 50, 70), Color.FromArgb(200, 206, 218));
            btnClear.Height = 30;
            btnClear.Location = new Point(4, 4);
            Label hint = new Label();
            hint.Text = hintText;
            hint.ForeColor = (mode == 0) ? Color.FromArgb(180, 40, 40) : Color.DimGray;
            hint.AutoSize = true;
            hint.Location = new Point(166, 11);
            bar.Controls.Add(btnClear);
            bar.Controls.Add(hint);
            tp.Controls.Add(lv);
            tp.Controls.Add(bar);
            return tp;
        }

        private void ClearView(int mode)
        {
            // Any mode other than 0 or 1 falls through to the sent folder.
            string dir = (mode == 0) ? cfg.QueueDir() : (mode == 1) ? cfg.FailedDir() : cfg.SentDir();
            string name = (mode == 0) ? "EN COLA" : (mode == 1) ? "FALLIDOS" : "ENVIADOS";
            // The folder is counted first. An empty view gets an info message and returns before
            // any confirmation or deletion.
            int n = Spool.Count(dir);
            if (n == 0)
            {
                MessageBox.Show(this, "La vista " + name + " ya está vacía.", "JalneRio WorkSpace Mail Relay",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string ask;
            if (mode == 0)
                ask = "Hay " + n + " correo(s) EN COLA que todavía NO se enviaron.\r\n\r\n" +
                    "Si limpia esta vista se ELIMINARÁN y nunca llegarán a su destino.\r\n\r\n" +
                    "¿Eliminarlos de todos modos?";
            else if (mode == 1)
                ask = "Se eliminarán " + n + " correo(s) fallido(s). Ya no se podrán reenviar con «Reenviar fallidos».\r\n\r\n¿Continuar?";
            else
                ask = "Se eliminarán las copias de " + n + " correo(s) enviado(s). Los archivos LOG no se modifican.\r\n\r\n¿Continuar?";
            // Button2 (No) is the default, so pressing Enter does not delete. Any answer other
            // than Yes, including closing the box, returns without change.
            if (MessageBox.Show(this, ask, "Limpiar vista " + name, MessageBoxButtons.YesNo,
                (mode == 0) ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The logged count is the value PurgeDir returns, not n.
            int removed = Spool.PurgeDir(dir);
            // After the title and summary, the remaining arguments alternate label and value for
            // the log entry.
            EventLogger.Write(cfg, EventKind.Info, "VISTA LIMPIADA - " + name,
                "Vista " + name + " limpiada: " + removed + " correo(s) eliminado(s)",
                "Estado", "VISTA LIMPIADA", "Lista", name, "Correos eliminados", removed.ToString(),
                "Detalle", "Acción manual del usuario. Los archivos LOG no se modificaron.");
            RefreshAll();
        }

        /// <summary>
        /// Builds a flat coloured button. The hover colour is the back colour with 16 taken from
        /// each channel and a floor of 0; for example, 220,244,228 becomes 204,228,212 on hover.
        /// </summary>
        private static Button SoftBtn(string text, int w, EventHandler click, Color back, Color fore, Color border)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = w;
            b.Height = 36;
            b.Margin = new Padding(4, 0, 4, 0);
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.BackColor = back;
            b.ForeColor = fore;
            b.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(Math.Max(0, back.R - 16), Math.Max(0, back.G - 16), Math.Max(0, back.B - 16));
            b.Click += click;
            return b;
        }

        /// <summary>
        /// The number label fills the card and the caption docks at the bottom. The caption is
        /// added last, so it is docked first and the number takes the space above it. The label
        /// starts at "0" until RefreshCounts runs.
        /// </summary>
        private static Panel MakeCard(string caption, Color color, out Label number)
        {
            Panel card = new Panel();
            card.Dock = DockStyle.Fill;
            card.BackColor = color;
            card.Margin = new Padding(6);
            number = new Label();
            number.Dock = DockStyle.Fill;
            number.ForeColor = Color.White;
            number.Font = new Font("Segoe UI", 34F, FontStyle.Bold);
            number.TextAlign = ContentAlignment.MiddleCenter;
            number.Text = "0";
            Label cap = new Label();
            cap.Dock = DockStyle.Bottom;
            cap.Height = 30;
            cap.ForeColor = Color.White;
            cap.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            cap.TextAlign = ContentAlignment.MiddleCenter;
            cap.Text = caption;
            card.Controls.Add(number);
            card.Controls.Add(cap);
            return card;
        }

        /// <summary>
        /// widths needs at least as many entries as cols, because it is indexed with the same loop
        /// counter.
        /// </summary>
        private static ListView MakeList(string[] cols, int[] widths)
        {
            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            for (int i = 0; i < cols.Length; i++)
            {
                lv.Columns.Add(cols[i], widths[i]);
            }
            return lv;
        }

        // ------------------------------------------------------------------
        // Acciones y estado
        // ------------------------------------------------------------------
        private bool IsActive()
        {
            // In service mode the answer is the service state; the idle in-process engine is
            // ignored.
            return ServiceHelper.IsInstalled() ? ServiceHelper.IsRunning() : engine.IsRunning;
        }

        /// <summary>
        /// Without the service, the in-process engine handles the retry. With the service, the
        /// service reads the queue from disk, so each queued envelope's NextTry is set to now and
        /// saved. A failure on one envelope is swallowed so the rest are still updated.
        /// </summary>
        private void OnRetry()
        {
            if (!ServiceHelper.IsInstalled())
            {
                engine.RetryNow();
                return;
            }
            // El servicio lee la cola de la carpeta: se adelanta el próximo intento de cada correo.
            foreach (Envelope e in Spool.List(cfg.QueueDir(), 0))
            {
                try { e.NextTry = DateTime.UtcNow; e.Save(); } catch { }
            }
            RefreshAll();
        }

        /// <summary>
        /// In service mode this starts the service only if it is stopped and never touches the
        /// in-process engine. The wait cursor is reset in finally even if the start throws.
        /// </summary>
        private void DoStart()
        {
            if (ServiceHelper.IsInstalled())
            {
                if (!ServiceHelper.IsRunning())
                {
                    try { Cursor = Cursors.WaitCursor; ServiceHelper.Start(); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "No se pudo iniciar el servicio de Windows «" + EventLogger.ServiceName + "»:\r\n\r\n" + ex.Message +
                            "\r\n\r\nRevise que el puerto no esté en uso y consulte los registros (LOG).", "JalneRio WorkSpace Mail Relay",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally { Cursor = Cursors.Default; }
                }
                UpdateStatus();
                RefreshAll();
                return;
            }
            // A second click while the engine runs does nothing, so it never tries to bind the
            // port twice.
            if (engine.IsRunning) return;
            try
            {
                // Reloaded so settings saved while stopped take effect on this start.
                cfg = ConfigStore.Load();
                engine.Start(cfg);
            }
            catch (Exception ex)
            {
                // The hint names cfg.ListenPort, the port just reloaded, which the service may
                // already hold.
                MessageBox.Show(this,
                    "No se pudo iniciar el servidor SMTP local:\r\n\r\n" + ex.Message +
                    "\r\n\r\nPuede que el puerto " + cfg.ListenPort + " ya esté en uso (¿está corriendo el servicio de Windows?). " +
                    "Cambie el puerto en ⚙ Configuración.",
                    "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached after success or failure, so the status line and buttons always show the
            // real state.
            UpdateStatus();
            RefreshAll();
        }

        /// <summary>
        /// Stops either the service or the in-process engine, matching DoStart's choice. A service
        /// error is reported, but the status is still refreshed afterwards.
        /// </summary>
        private void DoStop()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                if (ServiceHelper.IsInstalled())
                {
                    try { ServiceHelper.Stop(); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "No se pudo detener el servicio de Windows:\r\n\r\n" + ex.Message,
                            "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    engine.Stop();
                }
            }
            finally { Cursor = Cursors.Default; }
            UpdateStatus();
        }

        /// <summary>
        /// The dialog is handed a fresh copy from ConfigStore. After OK, cfg is reloaded from the
        /// store rather than taken from the dialog, and Cancel returns without touching cfg.
        /// </summary>
        private void OnSettings(object sender, EventArgs e)
        {
            using (SettingsForm dlg = new SettingsForm(ConfigStore.Load()))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            cfg = ConfigStore.Load();
            // A restart is offered only when the relay is running. DoStop then DoStart applies the
            // new settings, and in in-process mode DoStart reloads cfg again.
            if (IsActive() &&
                MessageBox.Show(this, "La configuración se guardó.\r\n¿Reiniciar el servidor ahora para aplicar los cambios?",
                    "JalneRio WorkSpace Mail Relay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                DoStop();
                DoStart();
            }
            UpdateStatus();
            RefreshAll();
        }

        /// <summary>
        /// Puts failed mail back in the queue after a non-zero count and a Yes confirmation. In
        /// service mode the static Engine.RequeueFailedFiles works on the folders from cfg;
        /// otherwise the running engine instance does it.
        /// </summary>
        private void OnRequeue(object sender, EventArgs e)
        {
            int n = Spool.Count(cfg.FailedDir());
            if (n == 0)
            {
                MessageBox.Show(this, "No hay correos fallidos.", "JalneRio WorkSpace Mail Relay");
                return;
            }
            if (MessageBox.Show(this, "¿Volver a poner en cola los " + n + " correos fallidos para reintentar el envío?",
                    "Reenviar fallidos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (ServiceHelper.IsInstalled())
            {
                // El spool es de la carpeta del servicio: se mueven los archivos de vuelta a la cola.
                Engine.RequeueFailedFiles(cfg);
            }
            else
            {
                engine.RequeueFailed();
            }
            RefreshAll();
        }

        private void OpenFolder(string path)
        {
            try
            {
                // Creating the folder first means Explorer opens even before the relay has written
                // anything there.
                Directory.CreateDirectory(path);
                // The path is quoted so folders with spaces reach Explorer as one argument.
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message);
            }
        }

        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The prompt appears only when the user closes the window in in-process mode and
        /// reallyExit is not set. Cancel keeps the window. No cancels the close and minimizes, and
        /// the Resize handler then hides the window. Every other path tears down the handlers,
        /// timer, engine and tray icon. Closing in service mode leaves the service running.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !reallyExit && !ServiceHelper.IsInstalled())
            {
                DialogResult r = MessageBox.Show(this,
                    "Si cierra el programa se detendrá el servidor y no se enviarán correos.\r\n\r\n" +
                    "Sí = Salir y detener     No = Minimizar a la bandeja     Cancelar = Volver",
                    "JalneRio WorkSpace Mail Relay", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) { e.Cancel = true; return; }
                if (r == DialogResult.No) { e.Cancel = true; WindowState = FormWindowState.Minimized; return; }
            }
            EventLogger.Logged -= OnLogged;
            timer.Stop();
            // Errors from stopping are ignored so the window can still close.
            try { engine.Stop(); } catch { }
            tray.Visible = false;
            tray.Dispose();
        }

        /// <summary>
        /// The event may be raised off the UI thread. It is dropped before a handle exists or after
        /// disposal. BeginInvoke queues AddActivity on the UI thread, and an exception from a
        /// handle lost in between is swallowed.
        /// </summary>
        private void OnLogged(EventKind kind, string text)
        {
            if (!IsHandleCreated || IsDisposed) return;
            try { BeginInvoke((Action<EventKind, string>)AddActivity, kind, text); }
            catch { }
        }

        /// <summary>
        /// Maps the event kind to a label and colour; unknown kinds become grey INFO. The newest
        /// row goes on top, and rows past 500 are removed from the bottom (the oldest). The
        /// counters are refreshed on every event.
        /// </summary>
        private void AddActivity(EventKind kind, string text)
        {
            string res;
            Color col;
            switch (kind)
            {
                case EventKind.Sent: res = "ENVIADO"; col = Green; break;
                case EventKind.Queue: res = "EN COLA"; col = Amber; break;
                case EventKind.Error: res = "ERROR"; col = Red; break;
                default: res = "INFO"; col = Color.Gray; break;
            }
            ListViewItem item = new ListViewItem(res);
            item.SubItems.Add(text);
            item.ForeColor = col;
            lvAct.Items.Insert(0, item);
            while (lvAct.Items.Count > 500) lvAct.Items.RemoveAt(lvAct.Items.Count - 1);
            RefreshCounts();
        }

        /// <summary>
        /// The state source is the same as in IsActive. The status line shows the listen port, the
        /// forwarding host and port, and an OAuth tag when AuthMode is 1. Start is enabled only
        /// when stopped; Stop, Retry and Requeue only when running.
        /// </summary>
        private void UpdateStatus()
        {
            bool installed = ServiceHelper.IsInstalled();
            bool active = installed ? ServiceHelper.IsRunning() : engine.IsRunning;
            if (active)
            {
                lblStatus.ForeColor = Color.FromArgb(22, 128, 60);
                lblStatus.Text = (installed ? "● SERVICIO DE WINDOWS ACTIVO" : "● ACTIVO") +
                    "   |   Escuchando en el puerto " + cfg.ListenPort +
                    "   →   reenvía a " + cfg.RemoteHost + ":" + cfg.RemotePort +
                    (cfg.AuthMode == 1 ? "   [OAuth 2.0]" : "");
            }
            else
            {
                lblStatus.ForeColor = Color.FromArgb(200, 40, 50);
                lblStatus.Text = (installed ? "● SERVICIO DE WINDOWS DETENIDO" : "● DETENIDO") +
                    "   |   no se reciben ni se envían correos";
            }
            btnStart.Enabled = !active;
            btnStop.Enabled = active;
            btnRetry.Enabled = active;
            btnRequeue.Enabled = active;
        }

        /// <summary>
        /// Counts the three folders on every call and writes the totals to the cards and tab
        /// titles; for example, 4 queued files give "En cola (4)".
        /// </summary>
        private void RefreshCounts()
        {
            int sent = Spool.Count(cfg.SentDir());
            int queue = Spool.Count(cfg.QueueDir());
            int failed = Spool.Count(cfg.FailedDir());
            lblSent.Text = sent.ToString();
            lblQueue.Text = queue.ToString();
            lblFailed.Text = failed.ToString();
            tpQueue.Text = "En cola (" + queue + ")";
            tpFailed.Text = "Fallidos (" + failed + ")";
            tpSent.Text = "Enviados (" + sent + ")";
        }

        /// <summary>
        /// Only the selected spool tab is rebuilt, and at most 300 envelopes are read for it. The
        /// activity tab needs no fill because AddActivity fills it.
        /// </summary>
        private void RefreshAll()
        {
            RefreshCounts();
            if (tabs.SelectedTab == tpQueue) Fill(lvQueue, Spool.List(cfg.QueueDir(), 300), 0);
            else if (tabs.SelectedTab == tpFailed) Fill(lvFailed, Spool.List(cfg.FailedDir(), 300), 1);
            else if (tabs.SelectedTab == tpSent) Fill(lvSent, Spool.List(cfg.SentDir(), 300), 2);
        }

        /// <summary>
        /// The sub-item order must match the headers built in MakeList for each mode. Mode 0 adds
        /// next try and last error, mode 1 adds the failure reason, and any other mode adds the
        /// formatted size.
        /// </summary>
        private void Fill(ListView lv, List<Envelope> items, int mode)
        {
            // BeginUpdate and EndUpdate suppress redrawing while the whole list is cleared and
            // rebuilt.
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (Envelope e in items)
            {
                // Received is treated as UTC and shown in local time.
                DateTime received = e.Received.ToLocalTime();
                ListViewItem item = new ListViewItem(received.ToString("yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(e.From);
                item.SubItems.Add(string.Join(", ", e.Rcpt.ToArray()));
                item.SubItems.Add(e.Subject);
                item.SubItems.Add(e.Attempts.ToString());
                if (mode == 0)
                {
                    // A NextTry at or before the current UTC time shows "en breve". A later one
                    // shows only the local time of day, without a date.
                    item.SubItems.Add(e.NextTry <= DateTime.UtcNow ? "en breve" : e.NextTry.ToLocalTime().ToString("HH:mm:ss"));
                    item.SubItems.Add(e.LastError);
                    item.ForeColor = Amber;
                }
                else if (mode == 1)
                {
                    item.SubItems.Add(e.LastError);
                    item.ForeColor = Red;
                }
                else
                {
                    item.SubItems.Add(Engine.FormatSize(e.Size));
                    item.ForeColor = Green;
                }
                lv.Items.Add(item);
            }
            lv.EndUpdate();
        }
    }
}
