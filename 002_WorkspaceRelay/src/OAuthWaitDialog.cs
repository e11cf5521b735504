/*
 * Shows a fixed-size modal wait window with the flow's authorize address in a read-only box and a
 * Cancel button that only calls Cancel on the flow. CloseSafe and the Shown handler share the
 * closeRequested flag under one lock, so a close asked for before the window has a handle is kept
 * and carried out as soon as the window is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WorkspaceRelay
{
    /// <summary>Espera modal mientras el usuario autoriza en el navegador.</summary>
    public class OAuthWaitDialog : Form
    {
        private readonly object sync = new object();
        private bool closeRequested;

        public OAuthWaitDialog(OAuthFlow flow)
        {
            Text = "Autorizar con Google";
            Icon = Branding.MakeIcon(32);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box there is no close button, so the window goes away only through
            // CloseSafe.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 200);
            Font = new Font("Segoe UI", 9f);

            Label l = new Label();
            l.Text = "Inicie sesión con Google en el navegador y acepte el acceso.\r\n" +
                "Si el navegador no se abrió, copie esta dirección y ábrala a mano:";
            l.SetBounds(14, 14, 490, 40);
            TextBox url = new TextBox();
            url.Text = flow.AuthorizeUrl;
            url.ReadOnly = true;
            url.Multiline = true;
            url.ScrollBars = ScrollBars.Vertical;
            url.SetBounds(14, 58, 490, 80);
            Button btnCancel = new Button();
            btnCancel.Text = "Cancelar";
            btnCancel.SetBounds(404, 152, 100, 32);
            btnCancel.Click += delegate { flow.Cancel(); };
            Controls.Add(l);
            Controls.Add(url);
            Controls.Add(btnCancel);
            Shown += delegate { lock (sync) { if (closeRequested) Close(); } };
        }

        /// <summary>Cierra el dialogo desde cualquier hilo, aunque todavia no se haya mostrado.</summary>
        public void CloseSafe()
        {
            lock (sync)
            {
                closeRequested = true;
                // Without a handle BeginInvoke cannot be used; the flag set above makes the Shown
                // handler close the window instead.
                if (!IsHandleCreated) return;
            }
            try { BeginInvoke((MethodInvoker)Close); } catch { }
        }
    }
}
