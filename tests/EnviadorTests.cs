/*
 * Tests the Enviador assembly, reached through an extern alias, which parses and validates
 * addresses, builds MIME text, explains errors and sends over SMTP. The core tests run without a
 * server. The send tests share one StandIn instance per class through IClassFixture. They check
 * what actually landed by reading the newest file from its Arrived list. Sec names the
 * SecurityMode type under the WorkspaceRelay namespace of the aliased assembly, which
 * SmtpConfig.Security takes here.
 */
extern alias Enviador;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Enviador::EnviadorSmtp;
using Xunit;
using Sec = Enviador::WorkspaceRelay.SecurityMode;

namespace Tests
{
    public class EnviadorCoreTests
    {
        [Fact]
        public void AddressListsAndChecks()
        {
            Assert.Equal(new List<string> { "a@x.com", "b@y.org", "c@z.net" },
                Util.ParseAddresses(" Ana <a@x.com>; b@y.org,, \"Pérez, C\" <c@z.net>".Replace("\"Pérez, C\"", "Perez")));
            Assert.True(Util.IsValidAddress("a.b@dominio.com"));
            // Each rejected input breaks the address shape in one way: empty, no '@', empty local
            // part, empty domain, a doubled '@', a space, a leading dot in the domain, a trailing
            // dot, or a non-ASCII character.
            foreach (string bad in new string[] { "", "sin-arroba", "@x.com", "a@", "a@@x.com", "a b@x.com", "a@.x.com", "a@x.", "ñ@x.com" })
                Assert.False(Util.IsValidAddress(bad), bad);
        }

        [Fact]
        public void MimeBuildWritesEncodedHeadersAndAttachment()
        {
            // A GUID in the name keeps runs from clashing, and the .pdf extension is what the
            // application/pdf Content-Type check below relies on.
            string file = Path.Combine(Path.GetTempPath(), "informe-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(file, new byte[200]);
            MailData m = new MailData();
            m.FromName = "José Núñez";
            m.FromAddress = "jose@x.com";
            m.To.Add("a@x.com");
            m.Bcc.Add("oculto@x.com");
            m.Subject = "Presupuesto año 2026 – revisión del señor Muñoz, versión definitiva";
            m.Body = "Hola\nañadido";
            m.Attachments.Add(file);
            string msg = MimeBuilder.Build(m);

            // A non-ASCII display name must appear as one B-encoded word of its UTF-8 bytes,
            // followed by the bare address in angle brackets.
            Assert.Contains("From: =?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("José Núñez")) + "?= <jose@x.com>\r\n", msg);
            // Bcc addresses must not appear anywhere in the built text.
            Assert.DoesNotContain("oculto@x.com", msg);
            // The subject value runs from just after "Subject: " (9 characters) to the CRLF that
            // starts the Date header, so this extraction assumes Date follows Subject directly.
            int s = msg.IndexOf("Subject: "), e = msg.IndexOf("\r\nDate:");
            // Folded header lines continue with CRLF plus a space, so each piece is one encoded
            // word, and more than one piece proves the long subject was folded.
            string[] words = msg.Substring(s + 9, e - s - 9).Split(new string[] { "\r\n " }, StringSplitOptions.None);
            Assert.True(words.Length > 1);
            StringBuilder subject = new StringBuilder();
            foreach (string w in words)
            {
                // Each word is "=?UTF-8?B?" (10 characters), then base64, then "?=" (2
                // characters), so the substring keeps just the base64. At most 42 decoded bytes
                // means at most 56 base64 characters per word.
                byte[] b = Convert.FromBase64String(w.Substring(10, w.Length - 12));
                Assert.True(b.Length <= 42);
                subject.Append(Encoding.UTF8.GetString(b));
            }
            // Each chunk is decoded on its own, so a UTF-8 character split across two words would
            // decode to replacement characters and this equality would fail.
            Assert.Equal(m.Subject, subject.ToString());
            Assert.Contains("Content-Type: application/pdf; name=\"" + Path.GetFileName(file) + "\"\r\n", msg);
            Assert.Contains("Content-Type: multipart/mixed; boundary=", msg);
            // Lines with no space, colon or hyphen are taken to be base64 body lines, and each
            // must stay within 76 characters.
            foreach (string line in msg.Split(new string[] { "\r\n" }, StringSplitOptions.None))
                if (line.IndexOfAny(new char[] { ' ', ':', '-' }) < 0) Assert.True(line.Length <= 76, line);
        }

        [Fact]
        public void ExplainGivesTheHint()
        {
            // ErrorText.Explain turns SMTP codes, socket errors and missing files into Spanish
            // hints; code 535 gets the credentials hint.
            Assert.Contains("usuario o contraseña incorrectos", ErrorText.Explain(new SmtpError(535, "5.7.8 bad")));
            Assert.StartsWith("Conexión rechazada", ErrorText.Explain(new SocketException((int)SocketError.ConnectionRefused)));
            Assert.StartsWith("No se encontró un archivo adjunto", ErrorText.Explain(new FileNotFoundException("x.pdf")));
        }
    }

    /// <summary>
    /// All tests in this class share one fixture, so arrivals are counted relative to a "before"
    /// value or by taking the last file.
    /// </summary>
    public class EnviadorSendTests : IClassFixture<StandIn>
    {
        private readonly StandIn g;
        public EnviadorSendTests(StandIn g) { this.g = g; }

        /// <summary>
        /// Only the security mode, port and password vary, so a test can pick STARTTLS or implicit
        /// TLS, or force a 535 with a wrong password.
        /// </summary>
        private SmtpConfig Cfg(Sec sec, int port, string pass)
        {
            SmtpConfig c = new SmtpConfig();
            c.Host = "localhost"; c.Port = port; c.Security = sec;
            c.User = StandIn.User; c.Password = pass;
            return c;
        }

        private static MailData Mail(params string[] to)
        {
            MailData m = new MailData();
            m.FromAddress = "remitente@example.com";
            m.To.AddRange(to);
            m.Subject = "Prueba";
            // The body's first line begins with '.', which SMTP DATA requires the sender to double
            // on the wire.
            m.Body = ".linea con punto\nfin";
            return m;
        }

        [Fact]
        public void StartTlsSendsWithCcBccAttachmentAndListsTheRefused()
        {
            string file = Path.Combine(Path.GetTempPath(), "adjunto.txt");
            File.WriteAllText(file, "contenido");
            MailData m = Mail("para@example.com", StandIn.Refused);
            m.Cc.Add("copia@example.com");
            m.Bcc.Add("oculta@example.com");
            m.Attachments.Add(file);
            List<string> log = new List<string>();
            // Every protocol line is passed to log.Add; the assertions below show that the AUTH
            // line is logged with the credentials masked.
            SendResult r = SmtpSender.Send(Cfg(Sec.StartTls, g.Smtp, StandIn.Password), m, log.Add);

            Assert.Contains("stand-in", r.ServerReply);
            // The StandIn.Refused recipient is rejected with 550 and listed in Refused as "address
            // (code…", yet the send still returns for the other recipients.
            Assert.Single(r.Refused);
            Assert.StartsWith(StandIn.Refused + "  (550", r.Refused[0]);
            Assert.Contains("C: AUTH PLAIN [credenciales]", log);
            // The newest arrival has a .env file beside it holding the envelope recipients, which
            // is the only place the Bcc address shows up.
            string eml = g.Arrived()[g.Arrived().Length - 1];
            string body = File.ReadAllText(eml);
            string env = File.ReadAllText(Path.ChangeExtension(eml, ".env"));
            Assert.DoesNotContain("oculta@example.com", body);
            Assert.Contains("rcpt=oculta@example.com", env);
            Assert.Contains("Cc: copia@example.com", body);
            Assert.Contains("Content-Disposition: attachment; filename=\"adjunto.txt\"", body);
        }

        [Fact]
        public void SslFromConnectSends()
        {
            // SslImplicit on the Smtps port starts TLS at connect instead of through STARTTLS; the
            // empty delegate discards the log.
            SendResult r = SmtpSender.Send(Cfg(Sec.SslImplicit, g.Smtps, StandIn.Password), Mail("para@example.com"), delegate { });
            Assert.Empty(r.Refused);
        }

        [Fact]
        public void WrongPasswordIs535WithTheHint()
        {
            // Authentication failure surfaces as a thrown SmtpError carrying the code, not as a
            // SendResult.
            SmtpError e = Assert.Throws<SmtpError>(() =>
                SmtpSender.Send(Cfg(Sec.StartTls, g.Smtp, "mala"), Mail("para@example.com"), delegate { }));
            Assert.Equal(535, e.Code);
            Assert.Contains("contraseña de aplicación", ErrorText.Explain(e));
        }

        [Fact]
        public void WindowSendsThroughTheServerAndRefusesABadAddress()
        {
            using (MainForm f = new MainForm())
            {
                List<string> shown = new List<string>();
                // Replacing Notify captures each message with an E: or OK: prefix, so the test can
                // read them without dialogs.
                f.Notify = delegate(string text, bool error) { shown.Add((error ? "E:" : "OK:") + text); };
                f.Show();
                f.txtHost.Text = "localhost";
                f.numPort.Value = g.Smtp;
                f.txtUser.Text = StandIn.User;
                f.txtPass.Text = StandIn.Password;
                f.txtFrom.Text = "remitente@example.com";
                f.txtTo.Text = "Ana <ventana@example.com>";
                f.txtCc.Text = "mal@";
                f.txtSubject.Text = "Desde la ventana";
                int before = g.Arrived().Length;
                // The bad CC is rejected before any connection, as the unchanged arrival count
                // shows.
                f.btnSend.PerformClick();
                Assert.Equal("E:La dirección \"mal@\" de CC no es válida.", shown[0]);
                Assert.Equal(before, g.Arrived().Length);

                f.txtCc.Text = "";
                f.btnSend.PerformClick();
                // The valid send completes after PerformClick returns, so the test polls with
                // WaitFor, which also pumps window events.
                Relay.WaitFor(() => shown.Count == 2);
                Assert.StartsWith("OK:El correo se envió correctamente.", shown[1]);
                Assert.Contains("RCPT TO:<ventana@example.com>", f.txtLog.Text);
                // The "Ana" display name typed in the window does not reach the To header.
                Assert.Contains("To: ventana@example.com", File.ReadAllText(g.Arrived()[g.Arrived().Length - 1]));
            }
        }
    }
}
