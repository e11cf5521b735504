/*
 * Presents a modal dialog that edits the relay settings across four tabs: outgoing SMTP and
 * authentication, the local listening server, queue and data folder, and log file purging. The
 * constructor builds each tab from Row helper rows and fills the controls from a Settings object
 * with LoadValues. It attaches the preset and auth-mode handlers only after that, so loading never
 * triggers them. Collect validates the controls and copies them into a fresh Settings, which
 * OnTest hands to SmtpOut.Test and OnSave hands to ConfigStore.Save. The OAuth refresh token and
 * e-mail live in fields rather than controls, change only through the authorize and disconnect
 * buttons, and reach a Settings only through Collect.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WorkspaceRelay {
  /// <summary>
  /// Settings dialog whose DialogResult becomes OK only after ConfigStore.Save has returned without
  /// an exception.
  /// </summary>
  public class SettingsForm : Form {
    private readonly Settings src;
    /// <summary>
    /// LogKinds and LogNames are parallel arrays: index i in both, and in logInfo, refers to the
    /// same log type, and every loop below hardcodes four entries to match.
    /// </summary>
    private static readonly EventKind[] LogKinds = { EventKind.Sent, EventKind.Queue, EventKind.Error, EventKind.Info };
    private static readonly string[] LogNames = { "ENVIADOS", "EN COLA", "ERRORES", "SISTEMA" };

    private ComboBox cbPreset = new ComboBox();
    private ComboBox cbSec = new ComboBox();
    private TextBox txtHost = new TextBox();
    private NumericUpDown numPort = new NumericUpDown();
    private TextBox txtUser = new TextBox();
    private TextBox txtPass = new TextBox();
    private CheckBox chkShow = new CheckBox();
    private ComboBox cbAuth = new ComboBox();
    private TextBox txtClientId = new TextBox();
    private TextBox txtClientSecret = new TextBox();
    private Label lblOAuth = new Label();
    /// <summary>
    /// Refresh token and account e-mail from the last authorization; they have no visible control,
    /// start empty, are loaded with a fallback to empty and are written to a Settings only by
    /// Collect.
    /// </summary>
    private string oauthRefresh = "";
    private string oauthEmail = "";
    /// <summary>
    /// Label and field panel of each auth-dependent row, as returned by Row, so SetAuthMode can
    /// show or hide a whole row at once.
    /// </summary>
    private Control[] rPass, rShow, rCid, rCsec, rAuthz;
    private TextBox txtForce = new TextBox();
    private TextBox txtHelo = new TextBox();
    private TextBox txtListen = new TextBox();
    private NumericUpDown numListenPort = new NumericUpDown();
    private CheckBox chkRemote = new CheckBox();
    private TextBox txtAllowed = new TextBox();
    private NumericUpDown numMaxSize = new NumericUpDown();
    private TextBox txtLocalUser = new TextBox();
    private TextBox txtLocalPass = new TextBox();
    private NumericUpDown numInterval = new NumericUpDown();
    private NumericUpDown numAttempts = new NumericUpDown();
    private NumericUpDown numKeep = new NumericUpDown();
    private CheckBox chkForward = new CheckBox();
    private TextBox txtDataDir = new TextBox();
    /// <summary>
    /// One grey status label per log type, filled by RefreshLogInfo.
    /// </summary>
    private Label[] logInfo = new Label[4];

    public SettingsForm(Settings s) {
      src = s;
      Text = "Configuración - JalneRio WorkSpace Mail Relay";
      Icon = Branding.MakeIcon(32);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(780, 530);
      Font = new Font("Segoe UI", 9f);

      TabControl tabs = new TabControl();
      tabs.Location = new Point(10, 10);
      tabs.Size = new Size(760, 465);
      tabs.TabPages.Add(BuildOutTab());
      tabs.TabPages.Add(BuildInTab());
      tabs.TabPages.Add(BuildQueueTab());
      tabs.TabPages.Add(BuildLogsTab());
      Controls.Add(tabs);

      Button btnTest = new Button();
      btnTest.Text = "Probar conexión con Google"; btnTest.Size = new Size(190, 32);
      btnTest.Location = new Point(10, 486);
      btnTest.Click += OnTest;
      Button btnAbout = new Button();
      btnAbout.Text = "Acerca de..."; btnAbout.Size = new Size(120, 32);
      btnAbout.Location = new Point(210, 486);
      btnAbout.Click += (o, e) => { using (AboutForm a = new AboutForm()) a.ShowDialog(this); };
      Button btnOk = new Button();
      btnOk.Text = "Guardar"; btnOk.Size = new Size(110, 32);
      btnOk.Location = new Point(550, 486);
      btnOk.Click += OnSave;
      Button btnCancel = new Button();
      btnCancel.Text = "Cancelar"; btnCancel.Size = new Size(100, 32);
      btnCancel.Location = new Point(670, 486);
      // A button with DialogResult Cancel closes the modal dialog without calling Collect or
      // saving, and CancelButton maps Esc to it.
      btnCancel.DialogResult = DialogResult.Cancel;
      Controls.Add(btnTest);
      Controls.Add(btnAbout);
      Controls.Add(btnOk);
      Controls.Add(btnCancel);
      CancelButton = btnCancel;

      // Handlers are attached after LoadValues because setting cbPreset.SelectedIndex while
      // loading would otherwise run OnPreset and overwrite the stored host, port and security with
      // template values.
      LoadValues(s);
      // Applied once by hand, since the cbAuth handler is not attached yet when LoadValues selects
      // the auth mode.
      SetAuthMode();
      cbAuth.SelectedIndexChanged += (o, e) => SetAuthMode();
      cbPreset.SelectedIndexChanged += OnPreset;
    }

    /// <summary>
    /// Builds the outgoing tab; the rows for password, show-password, client ID, client secret and
    /// authorization status are kept so SetAuthMode can hide the fields of the method not in use.
    /// </summary>
    private TabPage BuildOutTab() {
      TabPage tp = new TabPage("Google Workspace (salida)");
      TableLayoutPanel t = NewTable();
      tp.Controls.Add(t);
      cbPreset.DropDownStyle = ComboBoxStyle.DropDownList; cbPreset.Width = 470;
      cbPreset.Items.AddRange(new object[] {
        "smtp.gmail.com  (587 STARTTLS) - usuario + contraseña de aplicación",
        "smtp-relay.gmail.com  (587 STARTTLS) - usuario + contraseña de aplicación",
        "smtp-relay.gmail.com  (587 STARTTLS) - autorizado por IP, sin usuario",
        "Personalizado" });
      Row(t, "Tipo de conexión", cbPreset, "Elija una plantilla; después puede ajustar los campos.");
      txtHost.Width = 300; Row(t, "Servidor SMTP", txtHost, null);
      // Minimum and Maximum are set here before LoadValues assigns Value, and Clamp in LoadValues
      // uses these same bounds.
      numPort.Minimum = 1; numPort.Maximum = 65535; numPort.Width = 90;
      Row(t, "Puerto", numPort, "587 con STARTTLS, 465 con SSL/TLS.");
      cbSec.DropDownStyle = ComboBoxStyle.DropDownList; cbSec.Width = 300;
      // Item order matches the SecurityMode cast in LoadValues and Collect: index 0 none, 1
      // STARTTLS, 2 implicit TLS; OnPreset always picks 1.
      cbSec.Items.AddRange(new object[] { "Ninguna (no recomendado)", "STARTTLS", "SSL/TLS implícito" });
      Row(t, "Seguridad", cbSec, null);
      // Método de autenticación del usuario
      cbAuth.DropDownStyle = ComboBoxStyle.DropDownList; cbAuth.Width = 420;
      cbAuth.Items.AddRange(new object[] {
        "Contraseña de aplicación (o sin usuario si Google autoriza por IP)",
        "OAuth 2.0 (inicio de sesión con Google, sin contraseña)" });
      Row(t, "Método de autenticación", cbAuth,
        "OAuth 2.0 se recomienda con smtp.gmail.com. Requiere crear credenciales en Google Cloud Console (ver LEEME).");
      // Método 1: contraseña de aplicación
      txtUser.Width = 300; Row(t, "Usuario (correo Workspace)", txtUser, "Dirección completa, por ejemplo cuenta@sudominio.com. Déjelo vacío si Google autoriza por IP.");
      txtPass.Width = 300; txtPass.UseSystemPasswordChar = true;
      rPass = Row(t, "Contraseña de aplicación", txtPass, "NO es la contraseña normal. Se guarda cifrada (DPAPI de Windows).");
      chkShow.Text = "Mostrar contraseña"; chkShow.AutoSize = true;
      chkShow.CheckedChanged += (o, e) => txtPass.UseSystemPasswordChar = !chkShow.Checked;
      rShow = Row(t, "", chkShow, null);
      // Método 2: OAuth 2.0
      txtClientId.Width = 420;
      rCid = Row(t, "Client ID (OAuth)", txtClientId, "Google Cloud Console > Credenciales > ID de cliente OAuth > tipo 'Aplicación de escritorio'.");
      txtClientSecret.Width = 300; txtClientSecret.UseSystemPasswordChar = true;
      rCsec = Row(t, "Client Secret (OAuth)", txtClientSecret, "Se guarda cifrado (DPAPI de Windows).");
      lblOAuth.AutoSize = true;
      lblOAuth.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
      Button btnAuth = new Button();
      btnAuth.Text = "Autorizar con Google..."; btnAuth.Size = new Size(190, 32);
      btnAuth.Click += OnAuthorize;
      Button btnUnlink = new Button();
      btnUnlink.Text = "Desconectar"; btnUnlink.Size = new Size(120, 32);
      btnUnlink.Click += OnDisconnect;
      FlowLayoutPanel fbtn = new FlowLayoutPanel();
      fbtn.AutoSize = true; fbtn.WrapContents = false;
      fbtn.Controls.Add(btnAuth);
      fbtn.Controls.Add(btnUnlink);
      FlowLayoutPanel fa = new FlowLayoutPanel();
      fa.FlowDirection = FlowDirection.TopDown; fa.WrapContents = false; fa.AutoSize = true;
      fa.Controls.Add(lblOAuth);
      fa.Controls.Add(fbtn);
      // The status label and both buttons sit in one stacked panel, so the whole block is a single
      // Row that hides as one unit.
      rAuthz = Row(t, "Cuenta autorizada", fa, "Se abre el navegador para iniciar sesión y aceptar. El token se renueva solo.");
      // Identidad
      txtForce.Width = 300; Row(t, "Remitente forzado (opcional)", txtForce, "Si se indica, se usa como remitente del sobre (debe ser la cuenta o un alias permitido).");
      txtHelo.Width = 300; Row(t, "Nombre HELO (opcional)", txtHelo, "Por defecto se usa el nombre del equipo.");
      return tp;
    }

    private TabPage BuildInTab() {
      TabPage tp = new TabPage("Servidor local (entrada)");
      TableLayoutPanel t = NewTable();
      tp.Controls.Add(t);
      // Collect checks this text with IPAddress.TryParse, so a host name is rejected; only a
      // literal address is accepted.
      txtListen.Width = 160; Row(t, "Dirección de escucha", txtListen, "0.0.0.0 = todas las tarjetas de red; 127.0.0.1 = solo este equipo.");
      numListenPort.Minimum = 1; numListenPort.Maximum = 65535; numListenPort.Width = 90;
      Row(t, "Puerto de escucha", numListenPort, "Por ejemplo 2525 o 25 (el 25 puede estar ocupado por otro servicio).");
      chkRemote.Text = "Permitir clientes de otros equipos de la red"; chkRemote.AutoSize = true;
      Row(t, "", chkRemote, "Si está desmarcado solo se aceptan conexiones de este mismo equipo.");
      txtAllowed.Width = 400; Row(t, "IPs permitidas", txtAllowed, "Separe con comas. Admite 192.168.1.50, 192.168.1.* y 192.168.1.0/24. Vacío = ninguna.");
      numMaxSize.Minimum = 1; numMaxSize.Maximum = 100; numMaxSize.Width = 90;
      Row(t, "Tamaño máximo (MB)", numMaxSize, "Google admite hasta 25 MB por mensaje.");
      txtLocalUser.Width = 250; Row(t, "Usuario local (opcional)", txtLocalUser, "Si lo define, los equipos deberán autenticarse (AUTH PLAIN/LOGIN) contra este programa.");
      txtLocalPass.Width = 250; txtLocalPass.UseSystemPasswordChar = true;
      Row(t, "Contraseña local", txtLocalPass, null);
      return tp;
    }

    private TabPage BuildQueueTab() {
      TabPage tp = new TabPage("Cola y datos");
      TableLayoutPanel t = NewTable();
      tp.Controls.Add(t);
      // Range 2 to 3600 seconds; LoadValues clamps stored values into it, so a stored 0 shows as
      // 2.
      numInterval.Minimum = 2; numInterval.Maximum = 3600; numInterval.Width = 90;
      Row(t, "Revisar la cola cada (seg)", numInterval, null);
      numAttempts.Minimum = 1; numAttempts.Maximum = 100; numAttempts.Width = 90;
      Row(t, "Máximo de intentos", numAttempts, "Reintentos tras 1, 5, 15, 30 min, 1 h, 2 h, 4 h, 8 h... Al agotarse pasa a FALLIDOS.");
      numKeep.Minimum = 0; numKeep.Maximum = 3650; numKeep.Width = 90;
      Row(t, "Conservar enviados (días)", numKeep, "0 = borrar el correo apenas se envía (los LOG .txt se conservan siempre).");
      chkForward.Text = "Enviar apenas se recibe (sin esperar al ciclo)"; chkForward.AutoSize = true;
      Row(t, "", chkForward, null);
      txtDataDir.Width = 360;
      Button btnBrowse = new Button();
      btnBrowse.Text = "Examinar..."; btnBrowse.Width = 90;
      // Opens the folder browser at the current text and replaces the text only when the user
      // confirms with OK.
      btnBrowse.Click += (o, e) => {
        using (FolderBrowserDialog fd = new FolderBrowserDialog()) {
          fd.SelectedPath = txtDataDir.Text;
          if (fd.ShowDialog(this) == DialogResult.OK) txtDataDir.Text = fd.SelectedPath;
        }
      };
      FlowLayoutPanel f2 = new FlowLayoutPanel();
      f2.AutoSize = true; f2.WrapContents = false;
      f2.Controls.Add(txtDataDir);
      f2.Controls.Add(btnBrowse);
      Row(t, "Carpeta de datos", f2, "Dentro: Cola, Enviados, Fallidos y Logs (archivos ENVIADOS_*.txt, EN_COLA_*.txt, ERRORES_*.txt).");
      return tp;
    }

    /// <summary>
    /// Builds a three-column grid: row 0 holds the intro spanning all columns, rows 1 to 4 hold
    /// each log type's name, file statistics and purge button, and the last row holds the
    /// open-folder and purge-all buttons.
    /// </summary>
    private TabPage BuildLogsTab() {
      TabPage tp = new TabPage("Registros (LOG)");
      TableLayoutPanel t = new TableLayoutPanel();
      t.Dock = DockStyle.Fill;
      t.ColumnCount = 3;
      t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
      t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
      t.Padding = new Padding(12);
      Label intro = new Label();
      intro.Text = "Aquí puede limpiar (purgar) los archivos de registro .txt de cada tipo de evento. Se borran de forma definitiva. Los correos de las carpetas Cola, Enviados y Fallidos NO se tocan.";
      intro.AutoSize = true; intro.MaximumSize = new Size(700, 0);
      intro.Margin = new Padding(3, 3, 3, 14);
      // RowCount is set to 1 so the loop below can read RowCount as the next free row index and
      // append after the intro.
      t.RowCount = 1;
      t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      t.Controls.Add(intro, 0, 0); t.SetColumnSpan(intro, 3);
      for (int i = 0; i < 4; i++) {
        // Copied to a local so each click handler captures its own index; the for-loop variable is
        // a single variable that would end at 4 for every handler.
        int idx = i;
        Label lbl = new Label();
        lbl.Text = "LOG " + LogNames[i];
        lbl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        lbl.AutoSize = true; lbl.Margin = new Padding(3, 10, 3, 0);
        logInfo[i] = new Label();
        logInfo[i].AutoSize = true; logInfo[i].ForeColor = Color.DimGray;
        logInfo[i].Margin = new Padding(3, 10, 3, 0);
        Button b = new Button();
        b.Text = "Borrar logs " + LogNames[i]; b.Size = new Size(210, 30);
        b.Margin = new Padding(3, 4, 3, 4);
        b.Click += (o, e) => PurgeLogs(idx);
        int row = t.RowCount;
        t.RowCount = row + 1;
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.Controls.Add(lbl, 0, row);
        t.Controls.Add(logInfo[i], 1, row);
        t.Controls.Add(b, 2, row);
      }
      Button bAll = new Button();
      bAll.Text = "Borrar TODOS los logs"; bAll.Size = new Size(210, 32);
      bAll.Margin = new Padding(3, 18, 3, 4);
      // A negative index tells PurgeLogs to act on all four log types.
      bAll.Click += (o, e) => PurgeLogs(-1);
      Button bOpen = new Button();
      bOpen.Text = "Abrir carpeta de logs"; bOpen.Size = new Size(180, 32);
      bOpen.Margin = new Padding(3, 18, 3, 4);
      bOpen.Click += (o, e) => {
        // Creates the folder first so Explorer can open it before any log exists; the path is
        // quoted so spaces survive, and any failure is shown as a message instead of being thrown.
        try { Directory.CreateDirectory(LogDirNow()); System.Diagnostics.Process.Start("explorer.exe", "\"" + LogDirNow() + "\""); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
      };
      int r2 = t.RowCount;
      t.RowCount = r2 + 1;
      t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      t.Controls.Add(bOpen, 0, r2); t.SetColumnSpan(bOpen, 2);
      t.Controls.Add(bAll, 2, r2);
      tp.Controls.Add(t);
      // Statistics are recomputed on every visit to the tab, so a data folder edited in another
      // tab is reflected without saving.
      tp.Enter += (o, e) => RefreshLogInfo();
      return tp;
    }

    // Carpeta de logs según los datos que el usuario ha escrito (aunque no haya guardado)
    private string LogDirNow() {
      // With an empty data folder Path.Combine yields the relative path Logs.
      return Path.Combine(txtDataDir.Text.Trim(), "Logs");
    }

    /// <summary>
    /// Asks EventLogger.Stats for each type's file count and total bytes under the current folder;
    /// zero files shows a no-files text, otherwise the count plus the size formatted by
    /// Engine.FormatSize.
    /// </summary>
    private void RefreshLogInfo() {
      for (int i = 0; i < 4; i++) {
        int n; long b;
        EventLogger.Stats(LogDirNow(), LogKinds[i], out n, out b);
        logInfo[i].Text = n == 0 ? "sin archivos" : (n + " archivo(s)  -  " + Engine.FormatSize(b));
      }
    }

    /// <summary>
    /// idx picks one log type by its index into LogKinds, or all four when negative; e.g. idx 2
    /// counts and purges only EventKind.Error. Files are counted first, so an empty selection shows
    /// a notice instead of a confirmation.
    /// </summary>
    private void PurgeLogs(int idx) {
      string what = idx < 0 ? "TODOS los logs (Enviados, En cola, Errores y Sistema)" : "los logs de " + LogNames[idx];
      int n = 0;
      for (int i = 0; i < 4; i++)
        if (idx < 0 || i == idx) { int c; long b; EventLogger.Stats(LogDirNow(), LogKinds[i], out c, out b); n += c; }
      if (n == 0) {
        MessageBox.Show(this, "No hay archivos de log para borrar.", "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // The warning defaults to No through Button2, so pressing Enter does not delete anything.
      DialogResult r = MessageBox.Show(this,
        "¿Borrar definitivamente " + what + "?\r\n\r\nSe eliminarán " + n + " archivo(s). Esta acción no se puede deshacer.",
        "Borrar logs", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      if (r != DialogResult.Yes) return;
      int borrados = 0;
      for (int i = 0; i < 4; i++)
        if (idx < 0 || i == idx) borrados += EventLogger.Purge(LogDirNow(), LogKinds[i]);
      // Refreshes the per-type labels so they show what remains after purging.
      RefreshLogInfo();
      MessageBox.Show(this, "Listo: se borraron " + borrados + " archivo(s) de log.", "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Two-column form grid: a fixed 200-pixel label column and a value column taking the rest,
    /// with AutoScroll for long tabs. RowCount is left at its default, so the first Row lands at
    /// index 0.
    /// </summary>
    private static TableLayoutPanel NewTable() {
      TableLayoutPanel t = new TableLayoutPanel();
      t.Dock = DockStyle.Fill;
      t.ColumnCount = 2;
      t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
      t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      t.Padding = new Padding(10);
      t.AutoScroll = true;
      return t;
    }

    /// <summary>
    /// Appends a row with the label in column 0 and, in column 1, a top-down panel holding the
    /// control plus a grey hint wrapped at 500 pixels when hint is non-empty. Returns the label and
    /// the panel so a caller can hide the row by toggling both.
    /// </summary>
    private static Control[] Row(TableLayoutPanel t, string label, Control c, string hint) {
      Label l = new Label();
      l.Text = label; l.AutoSize = true; l.Margin = new Padding(3, 6, 3, 0);
      FlowLayoutPanel f = new FlowLayoutPanel();
      f.FlowDirection = FlowDirection.TopDown; f.WrapContents = false;
      f.AutoSize = true; f.Margin = new Padding(0, 0, 0, 8);
      f.Controls.Add(c);
      if (!string.IsNullOrEmpty(hint)) {
        Label h = new Label();
        h.Text = hint; h.ForeColor = Color.DimGray; h.AutoSize = true;
        h.MaximumSize = new Size(500, 0);
        f.Controls.Add(h);
      }
      // The current RowCount is the next free row; each call grows it by one and adds an auto-size
      // style for it.
      int row = t.RowCount;
      t.RowCount = row + 1;
      t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      t.Controls.Add(l, 0, row);
      t.Controls.Add(f, 1, row);
      return new Control[] { l, f };
    }

    /// <summary>
    /// Copies stored settings into the controls; numeric values go through Clamp because assigning
    /// a NumericUpDown Value outside its Minimum and Maximum throws.
    /// </summary>
    private void LoadValues(Settings s) {
      // Any preset outside 0 to 3 falls back to 3, the custom entry, which OnPreset leaves
      // untouched.
      cbPreset.SelectedIndex = s.Preset >= 0 && s.Preset <= 3 ? s.Preset : 3;
      txtHost.Text = s.RemoteHost;
      numPort.Value = Clamp(s.RemotePort, 1, 65535);
      cbSec.SelectedIndex = (int)s.Security;
      txtUser.Text = s.RemoteUser;
      txtPass.Text = s.RemotePassword;
      // Only AuthMode 1 selects OAuth; every other value shows the app-password method.
      cbAuth.SelectedIndex = s.AuthMode == 1 ? 1 : 0;
      txtClientId.Text = s.OAuthClientId;
      txtClientSecret.Text = s.OAuthClientSecret;
      oauthRefresh = s.OAuthRefreshToken ?? "";
      oauthEmail = s.OAuthEmail ?? "";
      txtForce.Text = s.ForceSender;
      txtHelo.Text = s.HeloName;
      txtListen.Text = s.ListenAddress;
      numListenPort.Value = Clamp(s.ListenPort, 1, 65535);
      chkRemote.Checked = s.AllowRemote;
      txtAllowed.Text = s.AllowedIps;
      // E.g. a stored 500 shows as 100, and that clamped value is what the next save writes.
      numMaxSize.Value = Clamp(s.MaxSizeMB, 1, 100);
      txtLocalUser.Text = s.LocalUser;
      txtLocalPass.Text = s.LocalPassword;
      numInterval.Value = Clamp(s.CheckIntervalSeconds, 2, 3600);
      numAttempts.Value = Clamp(s.MaxAttempts, 1, 100);
      numKeep.Value = Clamp(s.KeepSentDays, 0, 3650);
      chkForward.Checked = s.ForwardOnReceive;
      txtDataDir.Text = s.DataDir;
    }

    /// <summary>
    /// Returns decimal to match NumericUpDown.Value; e.g. Clamp(70000, 1, 65535) gives 65535 and
    /// Clamp(-5, 0, 3650) gives 0.
    /// </summary>
    private static decimal Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }

    /// <summary>
    /// Fills host, port 587 and STARTTLS from the chosen template. Index 3, the custom entry, has
    /// no case and keeps whatever was typed.
    /// </summary>
    private void OnPreset(object sender, EventArgs e) {
      switch (cbPreset.SelectedIndex) {
        case 0: txtHost.Text = "smtp.gmail.com"; numPort.Value = 587; cbSec.SelectedIndex = 1; break;
        case 1: txtHost.Text = "smtp-relay.gmail.com"; numPort.Value = 587; cbSec.SelectedIndex = 1; break;
        // The IP-authorized relay logs in without a user, so user and password are cleared and the
        // password method is forced, which hides the OAuth rows through the cbAuth handler.
        case 2: txtHost.Text = "smtp-relay.gmail.com"; numPort.Value = 587; cbSec.SelectedIndex = 1; txtUser.Text = ""; txtPass.Text = ""; cbAuth.SelectedIndex = 0; break;
      }
    }

    // Muestra solo los campos del método de autenticación elegido
    private void SetAuthMode() {
      // Index 1 is OAuth, matching AuthMode 1 in LoadValues and Collect.
      bool oauth = cbAuth.SelectedIndex == 1;
      foreach (Control c in rPass) c.Visible = !oauth;
      foreach (Control c in rShow) c.Visible = !oauth;
      foreach (Control c in rCid) c.Visible = oauth;
      foreach (Control c in rCsec) c.Visible = oauth;
      foreach (Control c in rAuthz) c.Visible = oauth;
      // The status is refreshed here so the label is correct on first display as well as after
      // each switch.
      UpdateOAuthStatus();
    }

    /// <summary>
    /// Depends only on whether a refresh token is held: red when empty, green otherwise, with the
    /// e-mail appended when one is known.
    /// </summary>
    private void UpdateOAuthStatus() {
      if (oauthRefresh.Length == 0) {
        lblOAuth.ForeColor = Color.FromArgb(200, 40, 50);
        lblOAuth.Text = "● Sin autorizar";
      } else {
        lblOAuth.ForeColor = Color.FromArgb(22, 128, 60);
        lblOAuth.Text = "● Autorizado" + (oauthEmail.Length > 0 ? ": " + oauthEmail : "");
      }
    }

    /// <summary>
    /// Start prepares the flow on the UI thread, Complete blocks on a background thread while a
    /// modal wait dialog keeps the form responsive, and the browser is opened at AuthorizeUrl.
    /// Results return through captured variables that are read only after the dialog closes.
    /// </summary>
    private void OnAuthorize(object sender, EventArgs e) {
      if (txtClientId.Text.Trim().Length == 0 || txtClientSecret.Text.Trim().Length == 0) {
        Fail("Primero complete el Client ID y el Client Secret (creados en Google Cloud Console).");
        return;
      }
      // Passes trimmed credentials, the same values Collect stores, together with the current user
      // field.
      OAuthFlow flow = new OAuthFlow(txtClientId.Text.Trim(), txtClientSecret.Text.Trim(), txtUser.Text.Trim());
      try { flow.Start(); }
      catch (Exception ex) {
        MessageBox.Show(this, "No se pudo preparar la autorización:\r\n" + ex.Message,
          "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      OAuthResult res = null;
      Exception err = null;
      using (OAuthWaitDialog dlg = new OAuthWaitDialog(flow)) {
        // The worker stores either the result or the exception and closes the dialog in both
        // cases, which is what lets ShowDialog return.
        Thread th = new Thread(delegate() {
          try { res = flow.Complete(240); }
          catch (Exception ex) { err = ex; }
          dlg.CloseSafe();
        });
        // A background thread does not keep the process alive if the program exits while it is
        // still waiting.
        th.IsBackground = true;
        th.Start();
        // A failure to launch the browser is ignored, and the wait dialog is still shown.
        try { System.Diagnostics.Process.Start(flow.AuthorizeUrl); } catch { }
        dlg.ShowDialog(this);
      }
      // OperationCanceledException is reported as a plain cancellation with an information icon;
      // other errors show their message and Engine.Hint's text for it.
      if (err != null) {
        string msg = err is OperationCanceledException ? "Autorización cancelada."
          : "No se pudo autorizar la cuenta:\r\n\r\n" + err.Message + "\r\n\r\n" + Engine.Hint(err.Message);
        MessageBox.Show(this, msg.Trim(), "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK,
          err is OperationCanceledException ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        return;
      }
      // With neither an error nor a result, the held token and the user field stay as they were.
      if (res == null) return;
      // The previous user is kept so the message can say when the signed-in account differs; the
      // comparison ignores case, so a name differing only in letter case adds no note.
      string anterior = txtUser.Text.Trim();
      oauthRefresh = res.RefreshToken;
      oauthEmail = res.Email;
      if (res.Email.Length > 0)
        txtUser.Text = res.Email; // siempre la cuenta con la que se ha iniciado sesión
      UpdateOAuthStatus();
      string msgOk = "Cuenta autorizada correctamente" + (res.Email.Length > 0 ? ": " + res.Email : "") + ".";
      if (res.Email.Length == 0)
        msgOk += "\r\n\r\nNo se pudo leer el correo de la cuenta: escríbalo en el campo Usuario.";
      else if (anterior.Length > 0 && !anterior.Equals(res.Email, StringComparison.OrdinalIgnoreCase))
        msgOk += "\r\n\r\nEl usuario se actualizó a la cuenta con la que inició sesión (antes: " + anterior + ").";
      msgOk += "\r\n\r\nPulse «Probar conexión con Google» y luego «Guardar».";
      MessageBox.Show(this, msgOk, "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Clears the held token after trying to revoke it remotely; the confirmation names oauthEmail,
    /// which can be empty.
    /// </summary>
    private void OnDisconnect(object sender, EventArgs e) {
      if (oauthRefresh.Length == 0) {
        MessageBox.Show(this, "No hay ninguna cuenta autorizada.", "JalneRio WorkSpace Mail Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      if (MessageBox.Show(this,
          "¿Desconectar la cuenta " + oauthEmail + "?\r\n\r\n" +
          "Se revocará el acceso en Google y el programa dejará de poder enviar con ella " +
          "hasta que vuelva a autorizarla. Recuerde pulsar Guardar para aplicar el cambio.",
          "Desconectar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        return;
      // Revoke runs on the UI thread, so the wait cursor shows while it blocks, and finally
      // restores it even when Revoke throws.
      Cursor = Cursors.WaitCursor;
      // Revoking is attempted before the token is cleared. If Revoke fails (offline, or Google
      // refuses it), the user is told and the account is still disconnected here. The change only
      // persists when Guardar is pressed.
      try { OAuthClient.Revoke(oauthRefresh); }
      catch (Exception ex) {
        MessageBox.Show(this, "No se pudo revocar el acceso en Google:\r\n\r\n" + ex.Message +
          "\r\n\r\nLa cuenta se desconecta igualmente en este programa.", "Desconectar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      finally { Cursor = Cursors.Default; }
      oauthRefresh = "";
      oauthEmail = "";
      UpdateOAuthStatus();
    }

    /// <summary>
    /// Always returns false, so a validation step can warn and exit in one statement.
    /// </summary>
    private bool Fail(string m) {
      MessageBox.Show(this, m, "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return false;
    }

    /// <summary>
    /// Validates the controls and writes them into t only when every check passes, so a failed
    /// check returns false before any field of t is set. Callers pass a fresh Settings, which
    /// leaves stored settings unchanged on a failed check or a test.
    /// </summary>
    private bool Collect(Settings t) {
      if (txtHost.Text.Trim().Length == 0) return Fail("Indique el servidor SMTP de salida.");
      System.Net.IPAddress ip;
      if (!System.Net.IPAddress.TryParse(txtListen.Text.Trim(), out ip)) return Fail("La dirección de escucha no es una IP válida (use 0.0.0.0 para todas).");
      if (txtDataDir.Text.Trim().Length == 0) return Fail("Indique la carpeta de datos.");
      bool oauth = cbAuth.SelectedIndex == 1;
      // In password mode an empty user is accepted for IP-authorized relaying, but a user given
      // without a password is rejected.
      if (!oauth && txtUser.Text.Trim().Length > 0 && txtPass.Text.Length == 0) return Fail("Falta la contraseña de aplicación.");
      // OAuth needs client credentials, a refresh token from the authorize button and a user name
      // before anything is written.
      if (oauth) {
        if (txtClientId.Text.Trim().Length == 0 || txtClientSecret.Text.Trim().Length == 0)
          return Fail("Complete el Client ID y el Client Secret de OAuth.");
        if (oauthRefresh.Length == 0)
          return Fail("Falta autorizar la cuenta: pulse «Autorizar con Google...».");
        if (txtUser.Text.Trim().Length == 0)
          return Fail("Indique el usuario (correo de la cuenta Workspace autorizada).");
      }
      t.Preset = cbPreset.SelectedIndex;
      t.RemoteHost = txtHost.Text.Trim();
      t.RemotePort = (int)numPort.Value;
      t.Security = (SecurityMode)cbSec.SelectedIndex;
      t.RemoteUser = txtUser.Text.Trim();
      // The password is blanked when OAuth is chosen, while the client ID and secret are written
      // in either mode.
      t.RemotePassword = oauth ? "" : txtPass.Text;
      t.AuthMode = oauth ? 1 : 0;
      t.OAuthClientId = txtClientId.Text.Trim();
      t.OAuthClientSecret = txtClientSecret.Text.Trim();
      t.OAuthRefreshToken = oauthRefresh;
      t.OAuthEmail = oauthEmail;
      t.ForceSender = txtForce.Text.Trim();
      t.HeloName = txtHelo.Text.Trim();
      t.ListenAddress = txtListen.Text.Trim();
      t.ListenPort = (int)numListenPort.Value;
      t.AllowRemote = chkRemote.Checked;
      t.AllowedIps = txtAllowed.Text.Trim();
      t.MaxSizeMB = (int)numMaxSize.Value;
      t.LocalUser = txtLocalUser.Text.Trim();
      // Passwords are stored exactly as typed, without the trimming applied to the other text
      // fields.
      t.LocalPassword = txtLocalPass.Text;
      t.CheckIntervalSeconds = (int)numInterval.Value;
      t.MaxAttempts = (int)numAttempts.Value;
      t.KeepSentDays = (int)numKeep.Value;
      t.ForwardOnReceive = chkForward.Checked;
      t.DataDir = txtDataDir.Text.Trim();
      return true;
    }

    /// <summary>
    /// Tests the outgoing connection with the unsaved values in a throwaway Settings; SmtpOut.Test
    /// blocks the UI thread, and its info text is shown whether it passes or fails.
    /// </summary>
    private void OnTest(object sender, EventArgs e) {
      Settings t = new Settings();
      if (!Collect(t)) return;
      string info; bool ok;
      Cursor = Cursors.WaitCursor;
      try { ok = SmtpOut.Test(t, out info); }
      finally { Cursor = Cursors.Default; }
      MessageBox.Show(this, info, ok ? "Prueba correcta" : "Prueba fallida", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    /// <summary>
    /// On a save exception the dialog stays open and shows the error with an administrator hint.
    /// DialogResult OK is set only after a successful save, before Close.
    /// </summary>
    private void OnSave(object sender, EventArgs e) {
      Settings t = new Settings();
      if (!Collect(t)) return;
      try { ConfigStore.Save(t); }
      catch (Exception ex) {
        MessageBox.Show(this, "No se pudo guardar la configuración:\r\n" + ex.Message + "\r\n\r\nEjecute el programa como Administrador.",
          "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      DialogResult = DialogResult.OK;
      Close();
    }
  }
}
