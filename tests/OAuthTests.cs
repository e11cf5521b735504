/*
 * Drives the OAuth authorization flow against the StandIn's HTTP endpoint, which the constructor
 * selects through the WORKSPACERELAY_GOOGLE_OAUTH environment variable. A background thread plays
 * the browser while the test blocks in Complete. The refresh token it returns then authenticates a
 * relayed send. A revocation checks how the later failures are reported and that the settings
 * window still disconnects. The second test cancels a pending flow from another thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WorkspaceRelay;
using Xunit;

namespace Tests
{
    public class OAuthTests : IClassFixture<StandIn>
    {
        private readonly StandIn g;

        public OAuthTests(StandIn g)
        {
            this.g = g;
            // The variable is process-wide and set before any flow is created, so every OAuth call
            // in these tests goes to the fixture's port.
            Environment.SetEnvironmentVariable("WORKSPACERELAY_GOOGLE_OAUTH", "http://127.0.0.1:" + g.Http);
        }

        /// <summary>Does what the person does in the browser: opens the address and follows the redirect.</summary>
        private static void Browser(string url)
        {
            // Following redirects lets the request reach the flow's local callback, and the
            // "Autorización recibida" page confirms the callback accepted the code.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.AllowAutoRedirect = true;
            using (WebResponse r = req.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                Assert.Contains("Autorización recibida", sr.ReadToEnd());
        }

        private static SendResult Send(Settings s)
        {
            // The message is queued with Spool.Enqueue and then sent at once through SmtpOut.Send,
            // without an Engine running.
            Envelope e = Spool.Enqueue(s, "impresora@example.com", new List<string> { "destino@example.com" },
                Encoding.ASCII.GetBytes("Subject: OAuth\r\n\r\nhola\r\n"), "127.0.0.1");
            return SmtpOut.Send(s, e);
        }

        [Fact]
        public void AuthorizeSendWithXoauth2AndRevoke()
        {
            OAuthFlow flow = new OAuthFlow("cliente-id", "cliente-secreto", "");
            // Start must run before AuthorizeUrl is read. Complete then blocks, with a limit of
            // 30, until the browser thread delivers the callback.
            flow.Start();
            Thread browser = new Thread(delegate() { Browser(flow.AuthorizeUrl); });
            browser.Start();
            OAuthResult res = flow.Complete(30);
            browser.Join();
            Assert.StartsWith("1//", res.RefreshToken);
            Assert.Equal("cuenta@example.com", res.Email);

            Settings s = Relay.For(g);
            // AuthMode 1 with an empty password makes the send use the refresh token instead of a
            // password.
            s.AuthMode = 1;
            s.RemoteUser = res.Email;
            s.RemotePassword = "";
            s.OAuthClientId = "cliente-id";
            s.OAuthClientSecret = "cliente-secreto";
            s.OAuthRefreshToken = res.RefreshToken;
            int before = g.Arrived().Length;
            SendResult ok = Send(s);
            Assert.True(ok.Ok, ok.Error);
            Assert.Equal(before + 1, g.Arrived().Length);

            // Revoked elsewhere (the cached access token dies with it): 334 with Google's JSON, then 535.
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // The refresh token is revoked directly at the fixture's revoke endpoint, outside
                // the program.
                wc.UploadString("http://127.0.0.1:" + g.Http + "/revoke", "token=" + Uri.EscapeDataString(res.RefreshToken));
            }
            SendResult r = Send(s);
            Assert.False(r.Ok);
            Assert.Contains("535", r.Error);
            Assert.Contains("\"status\":\"400\"", r.Error);
            // Both flags are set because the failure concerns the account rather than this
            // message.
            Assert.True(r.Retry && r.Systemic);
            // The cache was invalidated: the next send asks for a new token and Google refuses it.
            r = Send(s);
            Assert.Contains("invalid_grant", r.Error);
            Assert.Contains("Autorizar con Google", Engine.Hint(r.Error));
            // A second revocation of the same token is reported as an InvalidOperationException
            // whose message carries invalid_token.
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => OAuthClient.Revoke(res.RefreshToken));
            Assert.Contains("invalid_token", ex.Message);

            // Desconectar in Configuración still clears the account when Google refuses the revocation.
            s.OAuthEmail = res.Email;
            using (SettingsForm f = new SettingsForm(s))
            using (Dialogs.Answer(DialogResult.Yes))
            {
                f.Show();
                Ui.Click(f, "Desconectar");
                Assert.NotNull(Ui.Find<Label>(f, "● Sin autorizar"));
            }
        }

        [Fact]
        public void CancelledFlowEndsInOperationCanceled()
        {
            OAuthFlow flow = new OAuthFlow("cliente-id", "cliente-secreto", "alguien@example.com");
            flow.Start();
            // The hint address is URL-encoded ('@' becomes %40), and the URL asks for an S256 code
            // challenge.
            Assert.Contains("login_hint=alguien%40example.com", flow.AuthorizeUrl);
            Assert.Contains("code_challenge_method=S256", flow.AuthorizeUrl);
            // The flow is cancelled after 300 ms from another thread, while Complete is blocked
            // waiting.
            new Thread(delegate() { Thread.Sleep(300); flow.Cancel(); }).Start();
            Assert.Throws<OperationCanceledException>(() => flow.Complete(30));
        }
    }
}
