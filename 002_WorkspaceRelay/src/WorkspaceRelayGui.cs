/*
 * Holds the outbound SMTP client (Session, SmtpOut), the exception and result types it reports
 * through, and the local SMTP listener (SmtpServer). Session.Open connects, adds TLS either from
 * the start or through STARTTLS, greets, and authenticates. SmtpOut.Send then runs MAIL FROM, RCPT
 * TO and DATA for one envelope and turns any failure into a SendResult whose retry and systemic
 * flags come from the reply code. SmtpServer accepts connections on a background thread and
 * handles each one on the thread pool. It applies an IP allow-list and an optional local login,
 * collects DATA, hands the message to Spool.Enqueue, and raises MessageReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WorkspaceRelay
{
    // ---------------------------------------------------------------------
    //  Excepcion SMTP (conserva codigo y respuesta exactos)
    // ---------------------------------------------------------------------
    public class SmtpReplyException : Exception
    {
        /// <summary>
        /// Code is the three-digit code that Session.Read parsed, or 0 when the last reply line had
        /// no numeric prefix. Reply keeps every line of a multiline reply, joined with " | ".
        /// </summary>
        public int Code;
        public string Reply;
        public string Stage;
        public SmtpReplyException(int code, string reply, string stage) : base(stage + ": " + reply)
        { Code = code; Reply = reply; Stage = stage; }
    }

    // ---------------------------------------------------------------------
    //  Cliente SMTP (salida).
    // ---------------------------------------------------------------------
    public class SendResult
    {
        public bool Ok;
        public bool Retry;          // reintentar mas tarde
        public bool Systemic;       // fallo de autenticacion/limites de cuenta
        public string Response = "";
        public string Error = "";
        /// <summary>
        /// Holds "address  -&gt;  reply" for each recipient the server refused. Other recipients
        /// may still have been accepted, so Ok can be true while this list has entries.
        /// </summary>
        public List<string> Rejected = new List<string>();
    }

    /// <summary>
    /// Wraps one outbound SMTP connection. Reply, Code and Lines always describe the most recent
    /// server reply, and each command overwrites them.
    /// </summary>
    internal class Session : IDisposable
    {
        public TcpClient Tcp;
        public LineStream L;
        public string Reply = "";
        public int Code;
        public List<string> Lines = new List<string>();
        private string host = "";

        /// <summary>
        /// Runs the steps in a fixed order: connect, add implicit TLS before reading the greeting,
        /// expect 220, EHLO, optionally STARTTLS followed by a second EHLO, then authenticate. If
        /// any step fails, the connection is disposed and the exception is rethrown.
        /// </summary>
        public static Session Open(Settings s, int timeoutMs)
        {
            Session ss = new Session();
            ss.host = s.RemoteHost;
            try
            {
                ss.Tcp = new TcpClient();
                IAsyncResult ar = ss.Tcp.BeginConnect(s.RemoteHost, s.RemotePort, null, null);
                // Waits at most timeoutMs for the connection. On timeout it closes the client and
                // throws an IOException, which Send treats as retryable.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false))
                {
                    try { ss.Tcp.Close(); } catch { }
                    throw new IOException("Tiempo de espera agotado conectando a " + s.RemoteHost + ":" + s.RemotePort);
                }
                ss.Tcp.EndConnect(ar);
                // From here on, the timeout applies to every read and write rather than to the
                // connect.
                ss.Tcp.ReceiveTimeout = timeoutMs;
                ss.Tcp.SendTimeout = timeoutMs;
                Stream st = ss.Tcp.GetStream();
                if (s.Security == SecurityMode.SslImplicit) st = ss.Ssl(st, s.RemoteHost);
                ss.L = new LineStream(st);
                ss.Read();
                ss.Check("CONEXION", 220);
                ss.Ehlo(s);
                if (s.Security == SecurityMode.StartTls)
                {
                    ss.Cmd("STARTTLS", "STARTTLS", 220);
                    ss.L = new LineStream(ss.Ssl(ss.L.Inner, s.RemoteHost));
                    // EHLO is sent again after TLS because the capability list may change once the
                    // channel is encrypted. HasMech reads the AUTH lines from this second reply.
                    ss.Ehlo(s);
                }
                // Authentication runs in OAuth mode or whenever a remote user is set; otherwise
                // the relay sends without logging in.
                if (s.AuthMode == 1 || !string.IsNullOrEmpty(s.RemoteUser)) ss.Auth(s);
                return ss;
            }
            catch
            {
                ss.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Accepts the server certificate only when the platform reports no policy errors. It
        /// offers TLS 1.0 through 1.2 and doesn't check revocation.
        /// </summary>
        private Stream Ssl(Stream inner, string host)
        {
            SslStream ssl = new SslStream(inner, false, delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors err)
            {
                return err == SslPolicyErrors.None;
            });
            ssl.AuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls |
                System.Security.Authentication.SslProtocols.Tls11 |
                System.Security.Authentication.SslProtocols.Tls12, false);
            return ssl;
        }

        /// <summary>
        /// Reads lines until one whose fourth character isn't '-', which is the SMTP continuation
        /// mark. Example: "250-host", "250-AUTH PLAIN", "250 OK" gives three Lines, Code 250, and
        /// Reply "250-host | 250-AUTH PLAIN | 250 OK". A closed connection throws an IOException.
        /// </summary>
        public void Read()
        {
            Lines.Clear();
            StringBuilder all = new StringBuilder();
            string line;
            do
            {
                line = L.ReadLine(65536);
                if (line == null) throw new IOException("El servidor cerro la conexion inesperadamente.");
                Lines.Add(line);
                if (all.Length > 0) all.Append(" | ");
                all.Append(line);
            } while (line.Length >= 4 && line[3] == '-');
            int c;
            // The code is taken from the last line only.
            if (line.Length >= 3 && int.TryParse(line.Substring(0, 3), out c)) Code = c; else Code = 0;
            Reply = all.ToString();
        }

        /// <summary>
        /// Throws an SmtpReplyException tagged with the stage unless the current Code is one of the
        /// allowed values.
        /// </summary>
        public void Check(string stage, params int[] ok)
        {
            foreach (int o in ok) if (Code == o) return;
            throw new SmtpReplyException(Code, Reply, stage);
        }

        public void Cmd(string cmd, string stage, params int[] ok)
        {
            L.Write(cmd + "\r\n");
            Read();
            Check(stage, ok);
        }

        /// <summary>
        /// Uses the machine name when no HELO name is set. If EHLO isn't answered with 250, it
        /// falls back to HELO; Lines then hold the HELO reply, so HasMech finds no mechanisms.
        /// </summary>
        private void Ehlo(Settings s)
        {
            string helo = string.IsNullOrEmpty(s.HeloName) ? Environment.MachineName : s.HeloName;
            L.Write("EHLO " + helo + "\r\n");
            Read();
            if (Code != 250)
            {
                L.Write("HELO " + helo + "\r\n");
                Read();
                Check("HELO", 250);
            }
        }

        /// <summary>
        /// Must be called right after EHLO, since it scans the current Lines. It skips the
        /// four-character code prefix and splits on spaces and '=', so both "AUTH LOGIN PLAIN" and
        /// "AUTH=LOGIN" list LOGIN.
        /// </summary>
        private bool HasMech(string mech)
        {
            foreach (string l in Lines)
            {
                if (l.Length <= 4) continue;
                string up = l.Substring(4).ToUpperInvariant();
                if (!up.StartsWith("AUTH")) continue;
                foreach (string m in up.Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries))
                    if (m == mech) return true;
            }
            return false;
        }

        private void AuthOAuth(Settings s)
        {
            string user = !string.IsNullOrEmpty(s.RemoteUser) ? s.RemoteUser : s.OAuthEmail;
            string token = OAuthClient.GetAccessToken(s, false);
            string payload = "user=" + user + "\u0001auth=Bearer " + token + "\u0001\u0001";
            L.Write("AUTH XOAUTH2 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\r\n");
            Read();
            // A 334 here carries a base64 error detail. Substring(4) skips the code and space, and
            // decoding is best-effort. An empty line asks the server for its final error reply,
            // and both are put into the exception.
            if (Code == 334)
            {
                // El servidor devolvio un desafio con detalle del error.
                string detail = Reply;
                string chal = "";
                try
                {
                    chal = Encoding.UTF8.GetString(Convert.FromBase64String(detail.Substring(4).Trim()));
                }
                catch { }
                L.Write("\r\n"); // solicitar codigos de error
                Read();
                OAuthClient.Invalidate();
                throw new SmtpReplyException(Code, Reply + (chal.Length > 0 ? " | " + chal : ""), "AUTENTICACION OAUTH2");
            }
            // Any reply other than 235 is a failure; the token is invalidated here too before
            // throwing.
            if (Code != 235)
            {
                OAuthClient.Invalidate();
                throw new SmtpReplyException(Code, Reply, "AUTENTICACION OAUTH2");
            }
        }

        /// <summary>
        /// With a password, PLAIN is preferred over LOGIN when both are offered. If neither is
        /// offered it throws code 530, which Classify treats as an authentication failure that is
        /// retried and systemic.
        /// </summary>
        private void Auth(Settings s)
        {
            if (s.AuthMode == 1) { AuthOAuth(s); return; }
            bool plain = HasMech("PLAIN");
            bool login = HasMech("LOGIN");
            if (!plain && !login)
                throw new SmtpReplyException(530, "El servidor no ofrece autenticacion PLAIN/LOGIN (verifique que use STARTTLS o SSL)", "AUTENTICACION");
            if (plain)
            {
                // PLAIN credentials are an empty authorization identity, NUL, the user, NUL, the
                // password, base64-encoded in one command.
                string creds = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + s.RemoteUser + "\0" + s.RemotePassword));
                Cmd("AUTH PLAIN " + creds, "AUTENTICACION", 235);
            }
            else
            {
                // LOGIN takes three exchanges: 334 after the command, 334 after the user, and 235
                // after the password.
                Cmd("AUTH LOGIN", "AUTENTICACION", 334);
                Cmd(Convert.ToBase64String(Encoding.UTF8.GetBytes(s.RemoteUser)), "AUTENTICACION", 334);
                Cmd(Convert.ToBase64String(Encoding.UTF8.GetBytes(s.RemotePassword)), "AUTENTICACION", 235);
            }
        }

        /// <summary>
        /// Only closes the socket and ignores errors; QUIT is sent by the callers before this.
        /// </summary>
        public void Dispose()
        {
            try { if (Tcp != null) Tcp.Close(); } catch { }
        }
    }

    public static class SmtpOut
    {
        // Envia un mensaje.
        public static SendResult Send(Settings s, Envelope env)
        {
            SendResult r = new SendResult();
            Session ss = null;
            try
            {
                // The whole .eml is read before connecting. If the file is missing or unreadable,
                // the generic catch handles it like a network failure.
                byte[] msg = File.ReadAllBytes(env.EmlPath);
                ss = Session.Open(s, 60000);
                // ForceSender replaces only the SMTP envelope sender; the message bytes are sent
                // unchanged.
                string mailFrom = string.IsNullOrEmpty(s.ForceSender) ? env.From : s.ForceSender;
                ss.Cmd("MAIL FROM:<" + mailFrom + ">", "MAIL FROM", 250);
                int okRcpt = 0;
                int lastCode = 0;
                string lastReply = "";
                // Each recipient is sent on its own. A refusal is recorded and the loop goes on,
                // keeping the code and reply of the last refusal.
                foreach (string rc in env.Rcpt)
                {
                    ss.L.Write("RCPT TO:<" + rc + ">\r\n");
                    ss.Read();
                    if (ss.Code == 250 || ss.Code == 251)
                    {
                        okRcpt++;
                    }
                    else
                    {
                        r.Rejected.Add(rc + "  ->  " + ss.Reply);
                        lastCode = ss.Code;
                        lastReply = ss.Reply;
                    }
                }
                // Reached only when every recipient was refused, and then the last refusal decides
                // how the failure is classified. Example: refusals 550 then 450 give code 450, so
                // Retry is true.
                if (okRcpt == 0) throw new SmtpReplyException(lastCode, lastReply, "DESTINATARIOS (RCPT TO)");
                ss.Cmd("DATA", "DATA", 354);
                WriteData(ss.L, msg);
                ss.Read();
                ss.Check("ENVIO DEL MENSAJE", 250);
                r.Ok = true;
                r.Response = ss.Reply;
                // The message is already accepted at this point, so a failed QUIT doesn't change
                // the result.
                try { ss.Cmd("QUIT", "QUIT", 221); } catch { }
            }
            catch (SmtpReplyException ex)
            {
                r.Ok = false;
                r.Error = ex.Stage + " -> " + ex.Reply;
                Classify(r, ex.Code, ex.Reply);
            }
            catch (Exception ex)
            {
                r.Ok = false;
                r.Retry = true;     // error de red o del sistema: reintentar
                r.Systemic = true;
                r.Error = ex.Message;
            }
            finally
            {
                if (ss != null) ss.Dispose();
            }
            return r;
        }

        /// <summary>
        /// Examples: 550 "mailbox unavailable" gives Retry false and Systemic false. 452 gives
        /// Retry true and Systemic false. 421 gives both true. 554 with "5.4.5" in the text counts
        /// as quota, so both are true. 535 counts as authentication, so both are true.
        /// </summary>
        private static void Classify(SendResult r, int code, string reply)
        {
            string up = (reply ?? "").ToLowerInvariant();
            bool auth = code == 530 || code == 534 || code == 535 || code == 538;
            bool quota = up.Contains("quota") || up.Contains("5.4.5") || up.Contains("rate limit") || up.Contains("too many");
            // 5xx permanente por mensaje: no reintentar; 4xx transitorio: reintentar
            r.Retry = (code < 500) || auth || quota;
            r.Systemic = auth || quota || code == 421 || code == 454;
        }

        /// <summary>
        /// Dot-stuffs the message and ends it with the terminator in one buffer, then writes it in
        /// a single call. Example: "a\r\n.b" becomes "a\r\n..b\r\n.\r\n". An empty message becomes
        /// "\r\n.\r\n".
        /// </summary>
        private static void WriteData(LineStream ls, byte[] data)
        {
            MemoryStream ms = new MemoryStream(data.Length + 1024);
            bool atLineStart = true;
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                // A '.' at the start of the data or just after an LF is doubled, so the server
                // won't read it as the end of DATA.
                if (atLineStart && b == (byte)'.') ms.WriteByte((byte)'.');
                ms.WriteByte(b);
                atLineStart = (b == 10);
            }
            // Adds a CRLF when the data doesn't already end with one, so the final "." sits on its
            // own line.
            if (data.Length < 2 || data[data.Length - 2] != 13 || data[data.Length - 1] != 10)
            {
                ms.WriteByte(13);
                ms.WriteByte(10);
            }
            byte[] end = Encoding.ASCII.GetBytes(".\r\n");
            ms.Write(end, 0, end.Length);
            ls.WriteBytes(ms.ToArray());
        }

        // Prueba de conexion+autenticacion
        public static bool Test(Settings s, out string message)
        {
            Session ss = null;
            try
            {
                ss = Session.Open(s, 20000);
                try { ss.Cmd("QUIT", "QUIT", 221); } catch { }
                message = "Conexion correcta con " + s.RemoteHost + ":" + s.RemotePort + ".\r\n" +
                    (s.AuthMode == 1 ? "Autenticacion OAuth 2.0 correcta para la cuenta " + s.RemoteUser + "."
                     : (string.IsNullOrEmpty(s.RemoteUser) ? "No hay usuario configurado (modo autorizado por IP)." :
                        "El usuario y la contrasena fueron aceptados."));
                return true;
            }
            catch (SmtpReplyException ex)
            {
                message = "El servidor respondio con error:\r\n" + ex.Stage + " -> " + ex.Reply + "\r\n\r\n" + Engine.Hint(ex.Reply);
                return false;
            }
            catch (Exception ex)
            {
                message = "No se pudo conectar:\r\n" + ex.Message + "\r\n\r\n" + Engine.Hint(ex.Message);
                return false;
            }
            finally
            {
                if (ss != null) ss.Dispose();
            }
        }
    }

    // ---------------------------------------------------------------------
    //  Servidor SMTP local.
    // ---------------------------------------------------------------------
    public class SmtpServer
    {
        /// <summary>
        /// Settings are read again on every connection (allow-list, local login, size limit); the
        /// listen address and port are used only in Start.
        /// </summary>
        private readonly Settings S;
        private TcpListener listener;
        private Thread acceptThread;
        /// <summary>
        /// Volatile so the accept thread sees a Stop issued from another thread.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Raised on the connection's pool thread after the message is queued and the 250 reply has
        /// been sent.
        /// </summary>
        public event Action<Envelope> MessageReceived;

        public SmtpServer(Settings s) { S = s; }

        public void Start()
        {
            IPAddress ip;
            // An address that can't be parsed means listening on all interfaces.
            if (!IPAddress.TryParse(S.ListenAddress, out ip)) ip = IPAddress.Any;
            listener = new TcpListener(ip, S.ListenPort);
            listener.Start(50);
            stopping = false;
            acceptThread = new Thread(AcceptLoop);
            // A background thread doesn't keep the process alive on exit.
            acceptThread.IsBackground = true;
            acceptThread.Name = "SmtpAccept";
            acceptThread.Start();
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, so the loop sees the flag
        /// and exits. Sessions already running are not interrupted.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            try { if (listener != null) listener.Stop(); } catch { }
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { if (stopping) break; Thread.Sleep(100); continue; }
                // client is declared inside the loop, so each queued delegate captures its own
                // connection.
                ThreadPool.QueueUserWorkItem(delegate(object o) { Handle(client); });
            }
        }

        private bool IsAllowed(IPAddress a)
        {
            if (IPAddress.IsLoopback(a)) return true;   // local siempre permitido
            if (!S.AllowRemote) return false;
            string[] pat = (S.AllowedIps ?? "").Split(new char[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string s = a.ToString();
            foreach (string p in pat)
            {
                if (p.IndexOf('/') > 0) { if (InCidr(a, p)) return true; continue; }
                if (p.EndsWith("*")) { if (s.StartsWith(p.Substring(0, p.Length - 1), StringComparison.Ordinal)) return true; continue; }
                if (p == s) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares whole bytes, then masks the last partial byte. Example: /20 compares two full
        /// bytes, then the third with 0xF0. /24 stops after three bytes, and /0 matches anything.
        /// Different address families or a malformed pattern give false.
        /// </summary>
        private static bool InCidr(IPAddress a, string cidr)
        {
            try
            {
                string[] pa = cidr.Split('/');
                IPAddress net = IPAddress.Parse(pa[0]);
                int bits = int.Parse(pa[1]);
                byte[] x = a.GetAddressBytes(), n = net.GetAddressBytes();
                if (x.Length != n.Length) return false;
                for (int i = 0; i < x.Length && bits > 0; i++, bits -= 8)
                {
                    int mask = bits >= 8 ? 0xFF : ((0xFF << (8 - bits)) & 0xFF);
                    if ((x[i] & mask) != (n[i] & mask)) return false;
                }
                return true;
            }
            catch { return false; }
        }

        // Extrae la direccion entre <> de "MAIL FROM:<a@b>" / "RCPT TO:<a@b>"
        private static string AddrOf(string cmd)
        {
            int colon = cmd.IndexOf(':');
            string rest = colon >= 0 ? cmd.Substring(colon + 1) : cmd;
            int l = rest.IndexOf('<');
            int r = rest.IndexOf('>');
            if (l >= 0 && r > l) return rest.Substring(l + 1, r - l - 1).Trim();
            string bare = rest.Trim();
            int sp = bare.IndexOf(' ');
            if (sp > 0) bare = bare.Substring(0, sp);
            return bare;
        }

        /// <summary>
        /// Returns null for invalid base64, which the AUTH code then treats as wrong credentials.
        /// </summary>
        private static string B64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String((s ?? "").Trim())); }
            catch { return null; }
        }

        /// <summary>
        /// Keeps only visible ASCII, so "my host" becomes "my_host"; empty input gives "unknown".
        /// This keeps each name in the Received header a single token.
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "unknown";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) sb.Append((c > 32 && c < 127) ? c : '_');
            return sb.ToString();
        }

        private static string ReceivedHeader(string helo, string ip, string host)
        {
            DateTime now = DateTime.Now;
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(now);
            // Builds the numeric zone from the local offset. Example: -3:30 gives hours -3 and
            // minutes -30, written as "-0330".
            string tz = (off < TimeSpan.Zero ? "-" : "+") + Math.Abs(off.Hours).ToString("00") + Math.Abs(off.Minutes).ToString("00");
            return "Received: from " + Safe(helo) + " ([" + ip + "]) by " + Safe(host) + " with ESMTP; " +
                   now.ToString("ddd, dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + tz + "\r\n";
        }

        private void Handle(TcpClient c)
        {
            string ip = "?";
            try
            {
                IPEndPoint ep = (IPEndPoint)c.Client.RemoteEndPoint;
                ip = ep.Address.ToString();
                // A client that stays silent for 120 s makes the read throw, and the outer catch
                // then ends the session.
                c.ReceiveTimeout = 120000;
                c.SendTimeout = 120000;
                LineStream ls = new LineStream(c.GetStream());
                // A refused address gets a 554 and a log entry, and finally then closes the
                // connection.
                if (!IsAllowed(ep.Address))
                {
                    ls.Write("554 5.7.1 Acceso denegado\r\n");
                    EventLogger.Write(S, EventKind.Error, "CONEXION RECHAZADA",
                        "Conexion rechazada desde " + ip,
                        new string[] { "Estado", "RECHAZADA", "IP de origen", ip,
                            "Motivo", "La IP no esta en la lista de permitidos.",
                            "Que hacer", "Si es un equipo suyo: Configuracion > Servidor local > marque 'Permitir clientes remotos' y agregue su IP." });
                    return;
                }

                string host = Environment.MachineName;
                ls.Write("220 " + host + " WorkspaceRelay listo\r\n");

                // With no local user set, no login is asked for, and any client that passed the IP
                // check may send.
                bool needAuth = !string.IsNullOrEmpty(S.LocalUser);
                bool authed = !needAuth;
                string heloName = "";
                string mailFrom = null;
                List<string> rcpts = new List<string>();
                // MaxSizeMB is raised to at least 1. Example: 25 gives 26214400 bytes, which is
                // both advertised in SIZE and enforced during DATA.
                long maxBytes = (long)Math.Max(1, S.MaxSizeMB) * 1024 * 1024;

                while (true)
                {
                    string line = ls.ReadLine(4096);
                    if (line == null) break;
                    string trimmed = line.Trim();
                    string up = trimmed.ToUpperInvariant();

                    if (up.StartsWith("EHLO") || up.StartsWith("HELO"))
                    {
                        // The name is the text after the five characters of "EHLO " or "HELO".
                        // Greeting again also drops any transaction in progress.
                        heloName = trimmed.Length > 5 ? trimmed.Substring(5).Trim() : "";
                        mailFrom = null;
                        rcpts.Clear();
                        if (up.StartsWith("HELO")) ls.Write("250 " + host + "\r\n");
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("250-" + host + "\r\n");
                            sb.Append("250-SIZE " + maxBytes + "\r\n");
                            sb.Append("250-8BITMIME\r\n");
                            // AUTH is advertised only when a local login is configured.
                            if (needAuth) sb.Append("250-AUTH PLAIN LOGIN\r\n");
                            sb.Append("250 OK\r\n");
                            ls.Write(sb.ToString());
                        }
                    }
                    else if (up.StartsWith("AUTH"))
                    {
                        if (!needAuth) { ls.Write("503 5.5.1 Autenticacion no requerida\r\n"); continue; }
                        string[] p = trimmed.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        string mech = p.Length > 1 ? p[1].ToUpperInvariant() : "";
                        string user = null, pass = null;
                        bool badMech = false;
                        try
                        {
                            if (mech == "PLAIN")
                            {
                                string cred = p.Length > 2 ? p[2] : null;
                                // With no initial response, an empty 334 asks for the credentials
                                // on the next line. They decode as authzid, NUL, user, NUL,
                                // password, and at least three parts are required.
                                if (cred == null) { ls.Write("334 \r\n"); cred = ls.ReadLine(4096); }
                                string raw = B64(cred);
                                if (raw != null)
                                {
                                    string[] parts = raw.Split('\0');
                                    if (parts.Length >= 3) { user = parts[1]; pass = parts[2]; }
                                }
                            }
                            else if (mech == "LOGIN")
                            {
                                string u = p.Length > 2 ? p[2] : null;
                                // The username may come on the command line or after the first
                                // prompt. The password always comes after the second prompt.
                                if (u == null) { ls.Write("334 VXNlcm5hbWU6\r\n"); u = ls.ReadLine(4096); }
                                ls.Write("334 UGFzc3dvcmQ6\r\n");
                                string pw = ls.ReadLine(4096);
                                user = B64(u); pass = B64(pw);
                            }
                            else
                            {
                                badMech = true;
                            }
                        }
                        catch (IOException) { throw; }
                        catch { user = null; }
                        if (badMech) ls.Write("504 5.5.4 Mecanismo no soportado\r\n");
                        else if (user != null && user == S.LocalUser && pass == S.LocalPassword)
                        {
                            authed = true; ls.Write("235 2.7.0 Autenticacion correcta\r\n");
                        }
                        else { ls.Write("535 5.7.8 Credenciales incorrectas\r\n"); }
                    }
                    else if (up.StartsWith("MAIL FROM"))
                    {
                        if (!authed) { ls.Write("530 5.7.0 Se requiere autenticacion\r\n"); continue; }
                        // The SIZE= parameter is checked against the limit before the sender is
                        // accepted; a value that isn't a number is ignored. The address itself
                        // comes from trimmed, so its case is kept.
                        int sz = up.IndexOf("SIZE=", StringComparison.Ordinal);
                        if (sz >= 0)
                        {
                            string v = up.Substring(sz + 5).Split(' ')[0];
                            long n;
                            if (long.TryParse(v, out n) && n > maxBytes)
                            {
                                ls.Write("552 5.3.4 Mensaje demasiado grande\r\n"); continue;
                            }
                        }
                        mailFrom = AddrOf(trimmed);
                        // A new MAIL FROM drops any recipients from an earlier transaction.
                        rcpts.Clear();
                        ls.Write("250 2.1.0 OK\r\n");
                    }
                    else if (up.StartsWith("RCPT TO"))
                    {
                        if (!authed) { ls.Write("530 5.7.0 Se requiere autenticacion\r\n"); continue; }
                        if (mailFrom == null) { ls.Write("503 5.5.1 Primero MAIL FROM\r\n"); continue; }
                        string rc = AddrOf(trimmed);
                        // A recipient is accepted only if it contains an '@'; nothing else about
                        // it is checked.
                        if (rc.Length == 0 || rc.IndexOf('@') < 0)
                        {
                            ls.Write("501 5.1.3 Direccion de destino invalida\r\n"); continue;
                        }
                        rcpts.Add(rc);
                        ls.Write("250 2.1.5 OK\r\n");
                    }
                    else if (up == "DATA")
                    {
                        if (mailFrom == null || rcpts.Count == 0)
                        {
                            ls.Write("503 5.5.1 Primero MAIL FROM y RCPT TO\r\n"); continue;
                        }
                        ls.Write("354 Envie el mensaje, termine con <CRLF>.<CRLF>\r\n");
                        MemoryStream body = new MemoryStream();
                        // The Received header goes first, so it becomes the first line of the
                        // stored message.
                        byte[] hdr = Encoding.ASCII.GetBytes(ReceivedHeader(heloName, ip, host));
                        body.Write(hdr, 0, hdr.Length);
                        bool over = false;
                        while (true)
                        {
                            byte[] ln = ls.ReadLineBytes(1048576);
                            if (ln == null) throw new IOException("Conexion cerrada durante DATA");
                            // A line holding only "." ends DATA.
                            if (ln.Length == 1 && ln[0] == (byte)'.') break;
                            if (!over)
                            {
                                // Removes one leading dot, which undoes the sender's dot-stuffing;
                                // CRLF is then added back after each line.
                                int start = (ln.Length > 0 && ln[0] == (byte)'.') ? 1 : 0;   // des-escapar
                                body.Write(ln, start, ln.Length - start);
                                body.WriteByte(13); body.WriteByte(10);
                                // Once over the limit, the buffer is emptied, but lines are still
                                // read and dropped until the final "." so the session stays in
                                // step with the client.
                                if (body.Length > maxBytes) { over = true; body.SetLength(0); }
                            }
                        }
                        if (over)
                        {
                            ls.Write("552 5.3.4 Mensaje demasiado grande\r\n");
                            EventLogger.Write(S, EventKind.Error, "MENSAJE RECHAZADO (DEMASIADO GRANDE)",
                                "Rechazado por tamano, desde " + ip,
                                new string[] { "Estado", "RECHAZADO", "De", mailFrom, "Para", string.Join(", ", rcpts.ToArray()),
                                    "IP de origen", ip, "Limite", S.MaxSizeMB + " MB" });
                        }
                        else
                        {
                            try
                            {
                                // The stored bytes include the Received header. The 250 reply with
                                // the id is sent only after Enqueue returns.
                                Envelope env = Spool.Enqueue(S, mailFrom, rcpts, body.ToArray(), ip);
                                ls.Write("250 2.0.0 OK mensaje en cola id=" + env.Id + "\r\n");
                                Action<Envelope> h = MessageReceived;
                                if (h != null) h(env);
                            }
                            catch (Exception ex)
                            {
                                // A storage failure gets the temporary 451, so the client can send
                                // the message again later.
                                ls.Write("451 4.3.0 Error local al guardar el mensaje\r\n");
                                EventLogger.Write(S, EventKind.Error, "NO SE PUDO GUARDAR EL MENSAJE EN LA COLA",
                                    "Error al guardar mensaje de " + ip + ": " + ex.Message,
                                    new string[] { "Estado", "ERROR", "De", mailFrom, "IP de origen", ip,
                                        "Motivo", ex.Message,
                                        "Que hacer", "Revise el espacio en disco y los permisos de la carpeta de datos." });
                            }
                        }
                        // The transaction is reset after every DATA, whatever the outcome, so the
                        // next message needs a new MAIL FROM.
                        mailFrom = null; rcpts.Clear();
                    }
                    else if (up == "RSET") { mailFrom = null; rcpts.Clear(); ls.Write("250 2.0.0 OK\r\n"); }
                    else if (up == "NOOP") { ls.Write("250 2.0.0 OK\r\n"); }
                    else if (up.StartsWith("VRFY")) { ls.Write("252 2.5.2 No se verifica\r\n"); }
                    else if (up == "QUIT") { ls.Write("221 2.0.0 Hasta luego\r\n"); break; }
                    else if (up.StartsWith("STARTTLS")) { ls.Write("502 5.5.1 STARTTLS no disponible en el servidor local\r\n"); }
                    else if (trimmed.Length > 0) { ls.Write("502 5.5.2 Comando no reconocido\r\n"); }
                }
            }
            catch { }
            finally { try { c.Close(); } catch { } }
        }
    }
}
