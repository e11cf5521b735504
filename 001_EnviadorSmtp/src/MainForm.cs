using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WorkspaceRelay;

namespace EnviadorSmtp
{
    /// <summary>Ventana principal: datos del servidor, del mensaje y registro del envío.</summary>
    class MainForm : Form
    {
        internal TextBox txtHost = new TextBox();
        internal NumericUpDown numPort = new NumericUpDown();
        internal ComboBox cbSec = new ComboBox();
        internal TextBox txtUser = new TextBox();
        internal TextBox txtPass = new TextBox();
        internal CheckBox chkIgnoreCert = new CheckBox();
        internal TextBox txtFromName = new TextBox();
        internal TextBox txtFrom = new TextBox();
        internal TextBox txtTo = new TextBox();
        internal TextBox txtCc = new TextBox();
        internal TextBox txtBcc = new TextBox();
        internal TextBox txtSubject = new TextBox();
        internal TextBox txtBody = new TextBox();
        internal ListBox lstAttach = new ListBox();
        internal Button btnSend = new Button();
        internal TextBox txtLog = new TextBox();

        /// <summary>Muestra un aviso al usuario: texto y si es un error.</summary>
        internal Action<string, bool> Notify;

        public MainForm()
        {
            Text = "JalneRio Enviador de Correo";
            ClientSize = new Size(760, 720);
            MinimumSize = new Size(640, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            Notify = ShowBox;

            TableLayoutPanel t = new TableLayoutPanel();
            t.Dock = DockStyle.Fill;
            t.ColumnCount = 2;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.Padding = new Padding(10);
            t.AutoScroll = true;
            Controls.Add(t);

            txtHost.Width = 300; Row(t, "Servidor SMTP", txtHost);
            numPort.Minimum = 1; numPort.Maximum = 65535; numPort.Value = 587; numPort.Width = 90;
            Row(t, "Puerto", numPort);
            cbSec.DropDownStyle = ComboBoxStyle.DropDownList; cbSec.Width = 200;
            // El orden coincide con SecurityMode: None, StartTls, SslImplicit.
            cbSec.Items.AddRange(new object[] { "Ninguna", "STARTTLS", "SSL" });
            cbSec.SelectedIndex = 1;
            Row(t, "Seguridad", cbSec);
            txtUser.Width = 300; Row(t, "Usuario", txtUser);
            txtPass.Width = 300; txtPass.UseSystemPasswordChar = true; Row(t, "Contraseña", txtPass);
            chkIgnoreCert.Text = "Ignorar errores de certificado"; chkIgnoreCert.AutoSize = true;
            Row(t, "", chkIgnoreCert);
            txtFromName.Width = 300; Row(t, "Nombre del remitente", txtFromName);
            txtFrom.Width = 300; Row(t, "Dirección del remitente", txtFrom);
            txtTo.Width = 560; Row(t, "Para", txtTo);
            txtCc.Width = 560; Row(t, "CC", txtCc);
            txtBcc.Width = 560; Row(t, "CCO", txtBcc);
            txtSubject.Width = 560; Row(t, "Asunto", txtSubject);
            txtBody.Multiline = true; txtBody.ScrollBars = ScrollBars.Vertical; txtBody.Size = new Size(560, 120);
            Row(t, "Mensaje", txtBody);

            lstAttach.Size = new Size(440, 60);
            Button btnAdd = new Button();
            btnAdd.Text = "Agregar..."; btnAdd.Width = 100;
            btnAdd.Click += delegate
            {
                using (OpenFileDialog fd = new OpenFileDialog())
                {
                    fd.Multiselect = true;
                    if (fd.ShowDialog(this) == DialogResult.OK) lstAttach.Items.AddRange(fd.FileNames);
                }
            };
            Button btnRemove = new Button();
            btnRemove.Text = "Quitar"; btnRemove.Width = 100;
            btnRemove.Click += delegate { if (lstAttach.SelectedIndex >= 0) lstAttach.Items.RemoveAt(lstAttach.SelectedIndex); };
            FlowLayoutPanel fb = new FlowLayoutPanel();
            fb.FlowDirection = FlowDirection.TopDown; fb.AutoSize = true; fb.WrapContents = false;
            fb.Controls.Add(btnAdd);
            fb.Controls.Add(btnRemove);
            FlowLayoutPanel fa = new FlowLayoutPanel();
            fa.AutoSize = true; fa.WrapContents = false;
            fa.Controls.Add(lstAttach);
            fa.Controls.Add(fb);
            Row(t, "Adjuntos", fa);

            btnSend.Text = "Enviar"; btnSend.Size = new Size(120, 32);
            btnSend.Click += delegate { OnSend(); };
            Row(t, "", btnSend);
            txtLog.Multiline = true; txtLog.ReadOnly = true; txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Size = new Size(560, 130);
            Row(t, "Registro", txtLog);
        }

        private static void Row(TableLayoutPanel t, string label, Control c)
        {
            Label l = new Label();
            l.Text = label; l.AutoSize = true; l.Margin = new Padding(3, 6, 3, 0);
            c.Margin = new Padding(3, 3, 3, 6);
            int row = t.RowCount;
            t.RowCount = row + 1;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(l, 0, row);
            t.Controls.Add(c, 1, row);
        }

        private void ShowBox(string text, bool error)
        {
            MessageBox.Show(this, text, "JalneRio Enviador de Correo", MessageBoxButtons.OK,
                error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
        }

        private bool Fail(string m)
        {
            Notify(m, true);
            return false;
        }

        private bool CheckList(List<string> list, string field)
        {
            foreach (string a in list)
                if (!Util.IsValidAddress(a)) return Fail("La dirección \"" + a + "\" de " + field + " no es válida.");
            return true;
        }

        private bool Collect(SmtpConfig cfg, MailData m)
        {
            if (txtHost.Text.Trim().Length == 0) return Fail("Indique el servidor SMTP.");
            if (!Util.IsValidAddress(txtFrom.Text.Trim())) return Fail("La dirección del remitente no es válida.");
            m.To = Util.ParseAddresses(txtTo.Text);
            m.Cc = Util.ParseAddresses(txtCc.Text);
            m.Bcc = Util.ParseAddresses(txtBcc.Text);
            if (m.To.Count + m.Cc.Count + m.Bcc.Count == 0) return Fail("Indique al menos un destinatario (Para, CC o CCO).");
            if (!CheckList(m.To, "Para") || !CheckList(m.Cc, "CC") || !CheckList(m.Bcc, "CCO")) return false;
            foreach (object f in lstAttach.Items)
                if (!File.Exists(f.ToString())) return Fail("No se encuentra el adjunto:\r\n" + f);
            cfg.Host = txtHost.Text.Trim();
            cfg.Port = (int)numPort.Value;
            cfg.Security = (SecurityMode)cbSec.SelectedIndex;
            cfg.User = txtUser.Text.Trim();
            cfg.Password = txtPass.Text;
            cfg.IgnoreCertErrors = chkIgnoreCert.Checked;
            m.FromName = txtFromName.Text;
            m.FromAddress = txtFrom.Text.Trim();
            m.Subject = txtSubject.Text;
            m.Body = txtBody.Text;
            foreach (object f in lstAttach.Items) m.Attachments.Add(f.ToString());
            return true;
        }

        private void AddLog(string line)
        {
            txtLog.AppendText(line + "\r\n");
        }

        private void OnSend()
        {
            SmtpConfig cfg = new SmtpConfig();
            MailData m = new MailData();
            if (!Collect(cfg, m)) return;
            btnSend.Enabled = false;
            txtLog.Clear();
            LogHandler log = delegate(string line)
            {
                try { BeginInvoke((Action<string>)AddLog, line); } catch { }
            };
            Thread th = new Thread(delegate()
            {
                string text;
                bool error = false;
                try
                {
                    SendResult r = SmtpSender.Send(cfg, m, log);
                    text = "El correo se envió correctamente.\r\n\r\nRespuesta del servidor: " + r.ServerReply;
                    if (r.Refused.Count > 0)
                        text += "\r\n\r\nDestinatarios rechazados:\r\n" + string.Join("\r\n", r.Refused.ToArray());
                }
                catch (Exception ex)
                {
                    error = true;
                    text = "No se pudo enviar el correo.\r\n\r\n" + ErrorText.Explain(ex);
                }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        btnSend.Enabled = true;
                        Notify(text, error);
                    });
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }
    }
}
