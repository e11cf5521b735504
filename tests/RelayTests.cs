/*
 * Holds shared helpers for the relay tests, plus tests of the queue Engine, the local SmtpServer,
 * ConfigStore and EventLogger. Relay.For builds Settings with a fresh data directory and a free
 * listening port, forwarding to the StandIn fixture. SendLocal feeds that port with the Enviador
 * client, reached through the Mail alias. WaitFor polls until a condition holds. The engine tests
 * follow each message between the queue, sent and failed directories. The server tests speak raw
 * SMTP through Talk, and the store tests check encrypted secrets and per-kind log files.
 */
extern alias Enviador;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WorkspaceRelay;
using Xunit;
using Mail = Enviador::EnviadorSmtp;

namespace Tests
{
    public static class Relay
    {
        /// <summary>
        /// These are the local credentials the relay demands; SendLocal and the raw AUTH PLAIN
        /// strings below both use them.
        /// </summary>
        public const string LocalUser = "equipo", LocalPassword = "local-clave";

        public static string TempDir()
        {
            // A fresh GUID-named directory per call keeps each test's spool and logs apart.
            string d = Path.Combine(Path.GetTempPath(), "relay-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Settings for a relay on a free local port that forwards to the stand-in.</summary>
        public static Settings For(StandIn g)
        {
            // BaseDir is set on the class itself, so it applies to every later ConfigStore call in
            // the process.
            ConfigStore.BaseDir = Path.Combine(Path.GetTempPath(), "relay-base");
            Settings s = new Settings();
            s.DataDir = TempDir();
            s.RemoteHost = "localhost";
            s.RemotePort = g.Smtp;
            s.RemoteUser = StandIn.User;
            s.RemotePassword = StandIn.Password;
            s.ListenAddress = "127.0.0.1";
            // Each relay gets its own free port, so several can listen at once.
            s.ListenPort = StandIn.FreePort();
            s.LocalUser = LocalUser;
            s.LocalPassword = LocalPassword;
            s.CheckIntervalSeconds = 2;
            return s;
        }

        /// <summary>Sends a mail to the relay's local port with the Enviador's SMTP client.</summary>
        public static void SendLocal(Settings s, string to, string subject)
        {
            Mail.SmtpConfig c = new Mail.SmtpConfig();
            // The Enviador client authenticates with the relay's local credentials, and Security
            // is left at its default.
            c.Host = "127.0.0.1"; c.Port = s.ListenPort; c.User = LocalUser; c.Password = LocalPassword;
            Mail.MailData m = new Mail.MailData();
            m.FromAddress = "impresora@example.com";
            m.To.Add(to);
            m.Subject = subject;
            m.Body = "cuerpo";
            Mail.SmtpSender.Send(c, m, delegate { });
        }

        public static void WaitFor(Func<bool> cond)
        {
            // Polling stops with a TimeoutException once 30 seconds pass without the condition
            // holding.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!cond())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met");
                // Windows shown by the test get their events meanwhile.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }

    public class RelayEngineTests : IClassFixture<StandIn>
    {
        private readonly StandIn g;
        public RelayEngineTests(StandIn g) { this.g = g; }

        [Fact]
        public void QueuedMailIsForwardedAndLandsInEnviados()
        {
            Settings s = Relay.For(g);
            Engine e = new Engine();
            e.Start(s);
            try
            {
                int before = g.Arrived().Length;
                Relay.SendLocal(s, "destino@example.com", "Factura 15");
                // The message moves through the queue into SentDir; one ENVIADOS_ and one EN_COLA_
                // log file show one file per kind.
                Relay.WaitFor(() => Spool.Count(s.SentDir()) == 1);
                Assert.Equal(0, Spool.Count(s.QueueDir()));
                Assert.Equal(before + 1, g.Arrived().Length);
                Envelope sent = Spool.List(s.SentDir(), 0)[0];
                Assert.Equal("Factura 15", sent.Subject);
                // The relay adds a Received header before forwarding.
                Assert.Contains("Received: from", File.ReadAllText(g.Arrived()[before]));
                Assert.Single(Directory.GetFiles(s.LogDir(), "ENVIADOS_*.txt"));
                Assert.Single(Directory.GetFiles(s.LogDir(), "EN_COLA_*.txt"));
            }
            finally { e.Stop(); }
        }

        [Fact]
        public void RetryBackOffThenFailedThenRequeued()
        {
            Settings s = Relay.For(g);
            // The wrong password makes the fixture answer 535, and MaxAttempts of 2 allows one
            // retry.
            s.RemotePassword = "caducada";
            s.MaxAttempts = 2;
            Engine e = new Engine();
            e.Start(s);
            try
            {
                DateTime t0 = DateTime.UtcNow;
                Relay.SendLocal(s, "destino@example.com", "Reintento");
                Relay.WaitFor(() => Spool.List(s.QueueDir(), 0).Count == 1 && Spool.List(s.QueueDir(), 0)[0].Attempts == 1);
                Envelope q = Spool.List(s.QueueDir(), 0)[0];
                // The first failure schedules the next try about a minute later: no earlier than
                // 55 s after t0 and no later than 61 s from now.
                Assert.InRange(q.NextTry, t0.AddSeconds(55), DateTime.UtcNow.AddSeconds(61));
                Assert.Contains("535", q.LastError);

                // RetryNow skips the wait, and the second failure reaches MaxAttempts, so the
                // message moves to FailedDir with Attempts equal to 2.
                e.RetryNow();
                Relay.WaitFor(() => Spool.Count(s.FailedDir()) == 1);
                Assert.Equal(2, Spool.List(s.FailedDir(), 0)[0].Attempts);
                Assert.Single(Directory.GetFiles(s.LogDir(), "ERRORES_*.txt"));

                // The password is restored on the same Settings object passed to Start before
                // RequeueFailed resends the message.
                s.RemotePassword = StandIn.Password;
                e.RequeueFailed();
                Relay.WaitFor(() => Spool.Count(s.SentDir()) == 1);
                Assert.Equal(0, Spool.Count(s.FailedDir()));
            }
            finally { e.Stop(); }
        }

        [Fact]
        public void PermanentRefusalFailsAtOnce()
        {
            Settings s = Relay.For(g);
            Engine e = new Engine();
            e.Start(s);
            try
            {
                // A 550 is permanent, so the message fails after one attempt without waiting for
                // MaxAttempts.
                Relay.SendLocal(s, StandIn.Refused, "Sin destino");
                Relay.WaitFor(() => Spool.Count(s.FailedDir()) == 1);
                Envelope f = Spool.List(s.FailedDir(), 0)[0];
                Assert.Equal(1, f.Attempts);
                Assert.Contains("550", f.LastError);
            }
            finally { e.Stop(); }
        }
    }

    public class RelayServerTests
    {
        /// <summary>
        /// Reads the greeting, then sends each line and reads replies until the fourth character is
        /// not '-', which marks the last line of a multi-line reply. A null reply on close also
        /// stops the loop.
        /// </summary>
        internal static string Talk(Settings s, params string[] lines)
        {
            StringBuilder sb = new StringBuilder();
            using (TcpClient c = new TcpClient("127.0.0.1", s.ListenPort))
            {
                c.ReceiveTimeout = 10000;
                LineStream ls = new LineStream(c.GetStream());
                sb.Append(ls.ReadLine(1000)).Append('\n');
                foreach (string l in lines)
                {
                    ls.Write(l + "\r\n");
                    string r;
                    do { r = ls.ReadLine(100000); sb.Append(r).Append('\n'); } while (r != null && r.Length > 3 && r[3] == '-');
                }
            }
            return sb.ToString();
        }

        private static Settings Local()
        {
            Settings s = new Settings();
            s.DataDir = Relay.TempDir();
            s.ListenAddress = "127.0.0.1";
            s.ListenPort = StandIn.FreePort();
            s.LocalUser = Relay.LocalUser;
            s.LocalPassword = Relay.LocalPassword;
            // A 1 MB limit is what the SIZE and DATA checks below hit.
            s.MaxSizeMB = 1;
            return s;
        }

        [Fact]
        public void RefusesBeforeAuthOverSizeAndUnlistedIp()
        {
            Settings s = Local();
            SmtpServer srv = new SmtpServer(s);
            srv.Start();
            try
            {
                // MAIL before AUTH is refused with 530, though EHLO already advertised the AUTH
                // mechanisms.
                string r = Talk(s, "EHLO prueba", "MAIL FROM:<a@x.com>");
                Assert.Contains("250-AUTH PLAIN LOGIN", r);
                Assert.Contains("530 5.7.0", r);

                // AUTH PLAIN carries base64 of "\0user\0password"; the wrong password gets 535.
                string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Relay.LocalUser + "\0mala"));
                Assert.Contains("535 5.7.8", Talk(s, "EHLO prueba", "AUTH PLAIN " + plain));

                plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Relay.LocalUser + "\0" + Relay.LocalPassword));
                // A declared SIZE of 2,000,000 bytes exceeds the 1 MB limit, so MAIL is refused
                // with 552.
                Assert.Contains("552 5.3.4", Talk(s, "EHLO prueba", "AUTH PLAIN " + plain, "MAIL FROM:<a@x.com> SIZE=2000000"));
                StringBuilder big = new StringBuilder();
                // 1100 lines of 1000 characters plus CRLF make 1,102,200 bytes, more than
                // 1,048,576, so DATA is refused even without SIZE and nothing is queued.
                for (int i = 0; i < 1100; i++) big.Append(new string('x', 1000)).Append("\r\n");
                r = Talk(s, "EHLO prueba", "AUTH PLAIN " + plain, "MAIL FROM:<a@x.com>", "RCPT TO:<b@x.com>", "DATA", big + ".");
                Assert.Contains("552 5.3.4", r);
                Assert.Equal(0, Spool.Count(s.QueueDir()));
            }
            finally { srv.Stop(); }

            // Listening on every IPv6 address, an IPv4 client arrives as ::ffff:127.0.0.1, which
            // is not loopback for the allow-list: with remote clients off it is refused.
            s.ListenAddress = "::";
            srv = new SmtpServer(s);
            srv.Start();
            try
            {
                // With no commands, Talk returns only the greeting, which here is a 554 refusal,
                // and the refusal is logged to an ERRORES_ file.
                Assert.StartsWith("554 5.7.1", Talk(s));
                Assert.Single(Directory.GetFiles(s.LogDir(), "ERRORES_*.txt"));
            }
            finally { srv.Stop(); }
        }
    }

    public class RelayStoreTests
    {
        [Fact]
        public void ConfigSecretsAreStoredEncryptedAndLoadBack()
        {
            // A fresh BaseDir has no saved config, so Load returns defaults whose DataDir is
            // BaseDir itself.
            ConfigStore.BaseDir = Relay.TempDir();
            Settings s = ConfigStore.Load();
            Assert.Equal("smtp.gmail.com", s.RemoteHost);
            Assert.Equal(2525, s.ListenPort);
            Assert.Equal(ConfigStore.BaseDir, s.DataDir);
            s.RemotePassword = "secreto-app-1";
            s.LocalPassword = "secreto-local-2";
            s.OAuthClientSecret = "secreto-cliente-3";
            s.OAuthRefreshToken = "secreto-token-4";
            s.Security = SecurityMode.SslImplicit;
            s.AllowRemote = true;
            ConfigStore.Save(s);
            // After Save, the config is the only file in BaseDir, and none of the four secrets
            // appear in its text, yet Load gives them back.
            string text = File.ReadAllText(Directory.GetFiles(ConfigStore.BaseDir)[0]);
            Assert.DoesNotContain("secreto", text);
            Settings b = ConfigStore.Load();
            Assert.Equal("secreto-app-1", b.RemotePassword);
            Assert.Equal("secreto-local-2", b.LocalPassword);
            Assert.Equal("secreto-cliente-3", b.OAuthClientSecret);
            Assert.Equal("secreto-token-4", b.OAuthRefreshToken);
            Assert.Equal(SecurityMode.SslImplicit, b.Security);
            Assert.True(b.AllowRemote);
        }

        [Fact]
        public void LogStatsAndPurgeByKind()
        {
            Settings s = new Settings();
            s.DataDir = Relay.TempDir();
            List<string> seen = new List<string>();
            // Logged is static, so the handler keeps only this test's "prueba" lines and is
            // removed right after the writes.
            Action<EventKind, string> h = delegate(EventKind k, string text) { if (text.StartsWith("prueba")) seen.Add(k + ":" + text); };
            EventLogger.Logged += h;
            EventLogger.Write(s, EventKind.Sent, "T", "prueba 1", "Estado", "ENVIADO");
            EventLogger.Write(s, EventKind.Sent, "T", "prueba 2");
            EventLogger.Write(s, EventKind.Error, "T", "prueba 3");
            EventLogger.Logged -= h;
            Assert.Equal(new List<string> { "Sent:prueba 1", "Sent:prueba 2", "Error:prueba 3" }, seen);
            // An older dated ENVIADOS_ file is added beside today's, so Stats counts 2 Sent files
            // and Purge removes both, leaving the Error file.
            File.WriteAllText(Path.Combine(s.LogDir(), "ENVIADOS_2020-01-01.txt"), "viejo");
            int n; long bytes;
            EventLogger.Stats(s.LogDir(), EventKind.Sent, out n, out bytes);
            Assert.Equal(2, n);
            Assert.True(bytes > 5);
            // The extra "Estado", "ENVIADO" pair passed to the first write ends up in today's sent
            // log.
            Assert.Contains("Estado", File.ReadAllText(Directory.GetFiles(s.LogDir(), "ENVIADOS_" + DateTime.Now.ToString("yyyy") + "*")[0]));
            Assert.Equal(2, EventLogger.Purge(s.LogDir(), EventKind.Sent));
            EventLogger.Stats(s.LogDir(), EventKind.Error, out n, out bytes);
            Assert.Equal(1, n);
            EventLogger.Stats(s.LogDir(), EventKind.Sent, out n, out bytes);
            Assert.Equal(0, n);
        }
    }
}
