/*
 * Builds a MIME message from form data and delivers it to a single SMTP server over plain TCP,
 * implicit SSL/TLS or STARTTLS, passing every exchanged line to a LogHandler callback.
 * SmtpSender.Send first has MimeBuilder render the whole message as one string, then runs SendOnce
 * up to twice, retrying with TLS 1.0 only when the handshake throws TlsHandshakeError. SendOnce
 * drives an SmtpConnection through greeting, EHLO, optional STARTTLS and authentication, MAIL
 * FROM, one RCPT TO per recipient, and DATA. Server rejections surface as SmtpError carrying the
 * reply code, and ErrorText.Explain turns these, network and file exceptions into user-facing
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using WorkspaceRelay;

namespace EnviadorSmtp
{
    /// <summary>Recibe cada linea del registro de la conversacion SMTP.</summary>
    delegate void LogHandler(string line);

    /// <summary>Respuesta negativa del servidor SMTP (codigo 4xx/5xx).</summary>
    class SmtpError : Exception
    {
        /// <summary>
        /// Reply code of the failing response; 0 marks an error raised by this code itself rather
        /// than by a server reply, and Explain then shows only the message.
        /// </summary>
        public int Code;
        public SmtpError(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>Fallo al negociar SSL/TLS.</summary>
    class TlsHandshakeError : Exception
    {
        /// <summary>
        /// Send catches only this type to decide on the TLS 1.0 retry, so wrapping every handshake
        /// failure here keeps other errors from causing a retry.
        /// </summary>
        public TlsHandshakeError(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// User must not be null, because SendOnce reads User.Length; an empty User skips
    /// authentication entirely.
    /// </summary>
    class SmtpConfig
    {
        public string Host;
        public int Port;
        public SecurityMode Security;
        public string User;
        public string Password;
        public bool IgnoreCertErrors;
    }

    /// <summary>
    /// Fields start as empty strings and lists so Build can call Trim and Replace without null
    /// checks. FromAddress is expected to hold an '@'; Build takes the Message-ID domain after it.
    /// </summary>
    class MailData
    {
        public string FromName = "";
        public string FromAddress = "";
        public List<string> To = new List<string>();
        public List<string> Cc = new List<string>();
        public List<string> Bcc = new List<string>();
        public string Subject = "";
        public string Body = "";
        public List<string> Attachments = new List<string>();
    }

    /// <summary>
    /// Each Refused entry reads "address  (code reply)"; ServerReply is the text of the reply to
    /// the final dot.
    /// </summary>
    class SendResult
    {
        public List<string> Refused = new List<string>(); // destinatarios rechazados
        public string ServerReply = "";
    }

    static class Util
    {
        /// <summary>
        /// Only printable ASCII counts, so tab, CR and LF make this false and force encoding in
        /// EncodeHeader; an empty string returns true.
        /// </summary>
        public static bool IsAscii(string s)
        {
            foreach (char c in s)
                if (c < 32 || c > 126) return false;
            return true;
        }

        public static List<string> ParseAddresses(string text)
        {
            List<string> result = new List<string>();
            string[] parts = text.Replace(';', ',').Split(',');
            foreach (string part in parts)
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int lt = p.IndexOf('<'), gt = p.IndexOf('>');
                if (lt >= 0 && gt > lt) p = p.Substring(lt + 1, gt - lt - 1).Trim();
                result.Add(p);
            }
            return result;
        }

        public static bool IsValidAddress(string a)
        {
            if (a == null || a.Length < 3) return false;
            if (!IsAscii(a)) return false;
            int at = a.IndexOf('@');
            if (at < 1 || at != a.LastIndexOf('@') || at == a.Length - 1) return false;
            if (a.IndexOfAny(new char[] { ' ', '<', '>', ',', ';', '"' }) >= 0) return false;
            string domain = a.Substring(at + 1);
            return domain[0] != '.' && domain[domain.Length - 1] != '.';
        }

        public static string FormatSize(long bytes)
        {
            // Divides by 1048576 and uses the current culture's decimal separator, so 1572864
            // bytes shows as "1.50 MB" or "1,50 MB".
            return (bytes / 1048576.0).ToString("0.00", CultureInfo.CurrentCulture) + " MB";
        }
    }

    static class MimeBuilder
    {
        /// <summary>
        /// Keys are lowercase because GetContentType lowers the extension before looking it up.
        /// </summary>
        private static Dictionary<string, string> types = new Dictionary<string, string>()
        {
            { ".txt",  "text/plain" },  { ".csv",  "text/csv" },
            { ".htm",  "text/html" },   { ".html", "text/html" },
            { ".xml",  "application/xml" }, { ".json", "application/json" },
            { ".pdf",  "application/pdf" }, { ".zip", "application/zip" },
            { ".rar",  "application/x-rar-compressed" },
            { ".7z",   "application/x-7z-compressed" },
            { ".jpg",  "image/jpeg" },  { ".jpeg", "image/jpeg" },
            { ".png",  "image/png" },   { ".gif",  "image/gif" },
            { ".bmp",  "image/bmp" },
            { ".doc",  "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls",  "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".ppt",  "application/vnd.ms-powerpoint" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { ".mp3",  "audio/mpeg" },  { ".mp4",  "video/mp4" }
        };

        private static string GetContentType(string path)
        {
            // Lowered so ".PDF" matches the ".pdf" entry.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string known;
            if (types.TryGetValue(ext, out known)) return known;
            // Tipo del registro de Windows (p.ej. el que define un programa instalado)
            try
            {
                // Any registry failure is swallowed and falls through to application/octet-stream.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ext))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("Content Type");
                        if (value != null)
                        {
                            string ct = value.ToString();
                            // The value is pasted unquoted into Content-Type, so it is accepted
                            // only if it looks like one type/subtype token: a '/' after the first
                            // character, printable ASCII, and no space, semicolon or quote.
                            if (ct.IndexOf('/') > 0 && Util.IsAscii(ct) && ct.IndexOfAny(new char[] { ' ', ';', '"' }) < 0)
                                return ct;
                        }
                    }
                }
            }
            catch { }
            return "application/octet-stream";
        }

        // Codifica palabras en texto para cabeceras.
        // UTF-8 + Base64 en bloques de como maximo 42 bytes, sin partir
        // caracteres que ocupan varios bytes.
        private static string Word(string text)
        {
            // Each chunk becomes one complete encoded-word: 42 bytes give 56 Base64 characters
            // plus 12 of wrapper, 68 in all.
            return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
        }

        /// <summary>
        /// Printable ASCII is returned unchanged; otherwise the text is cut into chunks of at most
        /// 42 UTF-8 bytes, each turned into its own encoded-word and joined with foldSeparator. For
        /// example, 'ñ' takes 2 bytes, so 21 of them fill a chunk and the 22nd starts the next.
        /// </summary>
        public static string EncodeHeader(string s, string foldSeparator)
        {
            if (Util.IsAscii(s)) return s;
            List<string> words = new List<string>();
            StringBuilder cur = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                string unit = s[i].ToString();
                // A high surrogate is taken with its low partner so a 4-byte character is never
                // split into two invalid halves across chunks.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length)
                { unit += s[i + 1]; i++; }
                // The cur.Length check means the first unit of a chunk is always placed, so no
                // chunk is ever emitted empty.
                if (cur.Length > 0 && Encoding.UTF8.GetByteCount(cur.ToString() + unit) > 42)
                { words.Add(Word(cur.ToString())); cur.Length = 0; }
                cur.Append(unit);
            }
            if (cur.Length > 0) words.Add(Word(cur.ToString()));
            // "\r\n " folds the words onto continuation header lines; " " keeps them on one line
            // inside a quoted parameter.
            return string.Join(foldSeparator, words.ToArray());
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled: a"b becomes "a\"b". Non-ASCII names become encoded-words inside the quotes.
        /// </summary>
        private static string QuoteParam(string s)
        {
            if (Util.IsAscii(s))
                return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            return "\"" + EncodeHeader(s, " ") + "\"";
        }

        /// <summary>
        /// An empty display name yields the bare address; CR and LF are replaced with spaces so the
        /// name cannot end the header line.
        /// </summary>
        private static string FormatFrom(MailData m)
        {
            string name = m.FromName.Trim();
            if (name.Length == 0) return m.FromAddress;
            name = name.Replace("\r", " ").Replace("\n", " ");
            if (Util.IsAscii(name))
                return "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" <" + m.FromAddress + ">";
            return EncodeHeader(name, "\r\n ") + " <" + m.FromAddress + ">";
        }

        private static string RfcDate(DateTime now)
        {
            // For a negative offset both Hours and Minutes are negative, hence Math.Abs on each:
            // -03:30 becomes "-0330".
            TimeSpan off = TimeZone.CurrentTimeZone.GetUtcOffset(now);
            string sign = off < TimeSpan.Zero ? "-" : "+";
            // Invariant culture keeps day and month names in English as mail date headers require.
            return now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                   + " " + sign + Math.Abs(off.Hours).ToString("00") + Math.Abs(off.Minutes).ToString("00");
        }

        /// <summary>
        /// Splits the Base64 text into lines of at most 76 characters, each ending in CRLF; 100
        /// bytes give 136 characters, written as lines of 76 and 60. Empty data appends nothing.
        /// </summary>
        private static void AppendBase64(StringBuilder sb, byte[] data)
        {
            string b = Convert.ToBase64String(data);
            for (int i = 0; i < b.Length; i += 76)
            {
                int n = Math.Min(76, b.Length - i);
                sb.Append(b, i, n);
                sb.Append("\r\n");
            }
        }

        /// <summary>
        /// Renders the complete message in memory, attachments included. Without attachments the
        /// body part headers sit directly in the top-level header; with attachments the body
        /// becomes the first part of a multipart/mixed message.
        /// </summary>
        public static string Build(MailData m)
        {
            StringBuilder sb = new StringBuilder();
            // If FromAddress had no '@', IndexOf gives -1, so the whole address becomes the
            // Message-ID domain.
            string domain = m.FromAddress.Substring(m.FromAddress.IndexOf('@') + 1);
            bool multi = m.Attachments.Count > 0;
            // Base64 lines never contain '-' or '_', so the "--=_Part_..." delimiter lines cannot
            // occur inside encoded content.
            string boundary = "=_Part_" + Guid.NewGuid().ToString("N");

            sb.Append("From: ").Append(FormatFrom(m)).Append("\r\n");
            // With only Cc or Bcc recipients, an empty group is written, since a To header is
            // always emitted.
            if (m.To.Count > 0) sb.Append("To: ").Append(string.Join(", ", m.To.ToArray())).Append("\r\n");
            else sb.Append("To: undisclosed-recipients:;\r\n");
            if (m.Cc.Count > 0) sb.Append("Cc: ").Append(string.Join(", ", m.Cc.ToArray())).Append("\r\n");
            // Bcc NO va en la cabecera del mensaje

            string subject = m.Subject.Replace("\r", " ").Replace("\n", " ");
            sb.Append("Subject: ").Append(EncodeHeader(subject, "\r\n ")).Append("\r\n");
            sb.Append("Date: ").Append(RfcDate(DateTime.Now)).Append("\r\n");
            sb.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@").Append(domain).Append(">\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("X-Mailer: JalneRio Enviador de Correo 1.0.0\r\n");

            // CRLF is collapsed first so it does not turn into a doubled break; then every bare CR
            // or LF becomes CRLF: "a\rb\nc" gives "a\r\nb\r\nc".
            string body = m.Body.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);

            if (multi)
            {
                sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
                sb.Append("This is a multi-part message in MIME format.\r\n");
                sb.Append("--").Append(boundary).Append("\r\n");
            }
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            AppendBase64(sb, bodyBytes);

            if (multi)
            {
                foreach (string f in m.Attachments)
                {
                    // Missing or unreadable files throw here, before any connection is opened, and
                    // Explain maps those exceptions to attachment messages.
                    byte[] data = File.ReadAllBytes(f);
                    string name = Path.GetFileName(f);
                    sb.Append("--").Append(boundary).Append("\r\n");
                    sb.Append("Content-Type: ").Append(GetContentType(f))
                      .Append("; name=").Append(QuoteParam(name)).Append("\r\n");
                    sb.Append("Content-Disposition: attachment; filename=").Append(QuoteParam(name)).Append("\r\n");
                    sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                    AppendBase64(sb, data);
                }
                sb.Append("--").Append(boundary).Append("--\r\n");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Owns the reader and writer over the current stream; after StartTls both are rebuilt over the
    /// SslStream. LastLines holds the text after the code for each line of the most recent reply.
    /// </summary>
    class SmtpConnection
    {
        private Stream stream;
        private StreamReader reader;
        private StreamWriter writer;
        private LogHandler log;
        public List<string> LastLines = new List<string>();

        public SmtpConnection(Stream s, LogHandler log)
        {
            this.log = log;
            SetStream(s);
        }

        private void SetStream(Stream s)
        {
            stream = s;
            reader = new StreamReader(s, Encoding.ASCII);
            // ASCII encoding suits SMTP commands; Build encodes non-ASCII header text and body, so
            // the message stays ASCII as long as the addresses are.
            writer = new StreamWriter(s, Encoding.ASCII);
            writer.NewLine = "\r\n";
            // AutoFlush sends each command line at once, before ReadResponse blocks waiting for
            // the reply.
            writer.AutoFlush = true;
        }

        private static bool AcceptAllCertificates(object sender, X509Certificate cert,
                                                  X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>
        /// Wraps the current stream, whether fresh after connect or after a 220 to STARTTLS, and
        /// rethrows any handshake failure as TlsHandshakeError so Send can decide on a retry.
        /// </summary>
        public void StartTls(string host, SslProtocols protocols, bool ignoreCertErrors)
        {
            try
            {
                SslStream ssl = ignoreCertErrors
                    ? new SslStream(stream, false, new RemoteCertificateValidationCallback(AcceptAllCertificates))
                    : new SslStream(stream, false);
                ssl.AuthenticateAsClient(host, new X509CertificateCollection(), protocols, false);
                // Rebuilding reader and writer sends all later commands through the encrypted
                // stream.
                SetStream(ssl);
            }
            catch (Exception ex)
            {
                throw new TlsHandshakeError("Fallo la negociacion TLS/SSL: " + ex.Message, ex);
            }
        }

        /// <summary>Lee una respuesta SMTP completa (puede ser multilinea) y devuelve el codigo.</summary>
        public int ReadResponse()
        {
            // A hyphen after the code marks a continuation line; the loop ends on the first line
            // without one. "250-host" then "250 AUTH PLAIN" give LastLines ["host", "AUTH PLAIN"]
            // and return 250, the code of the last line.
            List<string> lines = new List<string>();
            int code = 0;
            string line;
            do
            {
                line = reader.ReadLine();
                if (line == null)
                    throw new IOException("El servidor cerro la conexion inesperadamente (revisa el puerto y el tipo de seguridad).");
                // A line shorter than three characters, or one without a numeric code, raises
                // SmtpError with Code 0.
                if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), out code))
                    throw new SmtpError(0, "Respuesta no valida del servidor: " + line);
                // Strips the code and its separator character, keeping only the reply text.
                lines.Add(line.Length > 4 ? line.Substring(4) : "");
                log("S: " + line);
            } while (line.Length >= 4 && line[3] == '-');
            LastLines = lines;
            return code;
        }

        public string JoinLines() { return string.Join("\n", LastLines.ToArray()); }

        private static bool InList(int[] list, int value)
        {
            if (list.Length == 0) return true;  // lista vacia = se acepta cualquier codigo
            foreach (int x in list) if (x == value) return true;
            return false;
        }

        /// <summary>
        /// logText lets callers log a masked form of commands that carry credentials. A code
        /// outside expected raises SmtpError with the joined reply; otherwise that reply text is
        /// returned.
        /// </summary>
        public string Command(string command, string logText, params int[] expected)
        {
            log("C: " + logText);
            writer.WriteLine(command);
            int code = ReadResponse();
            if (!InList(expected, code)) throw new SmtpError(code, JoinLines());
            return JoinLines();
        }

        /// <summary>
        /// Used where a negative reply must not throw, as for RCPT, and for the message body, which
        /// is written without an added line ending.
        /// </summary>
        public void SendRaw(string text)
        {
            writer.Write(text);
            writer.Flush();
        }
    }

    static class SmtpSender
    {
        /// <summary>
        /// The first attempt allows TLS 1.0 to 1.2; the retry is limited to TLS 1.0.
        /// </summary>
        private static readonly SslProtocols ModernTls = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
        private static readonly SslProtocols LegacyTls = SslProtocols.Tls;
        private const int ConnectTimeoutMs = 30000;
        private const int IoTimeoutMs = 60000;
        /// <summary>
        /// Longer timeout for the reply to the final dot, applied only after the whole message is
        /// sent.
        /// </summary>
        private const int DataTimeoutMs = 180000;

        /// <summary>
        /// The message is built before connecting, so attachment errors appear before any network
        /// traffic. Recipients are To, Cc and Bcc in that order, duplicates kept; Bcc addresses
        /// only ever appear in RCPT commands.
        /// </summary>
        public static SendResult Send(SmtpConfig cfg, MailData mail, LogHandler log)
        {
            log("Preparando mensaje...");
            string message = MimeBuilder.Build(mail);
            log("Mensaje preparado (" + Util.FormatSize(message.Length) + ").");

            List<string> recipients = new List<string>();
            recipients.AddRange(mail.To);
            recipients.AddRange(mail.Cc);
            recipients.AddRange(mail.Bcc);

            // Si la negociacion TLS falla, se reintenta forzando TLS 1.0 (para servidores antiguos).
            // Sin seguridad no hay negociacion ni reintento.
            SslProtocols[] attempts = cfg.Security == SecurityMode.None
                ? new SslProtocols[1]
                : new SslProtocols[] { ModernTls, LegacyTls };

            for (int i = 0; i < attempts.Length; i++)
            {
                try
                {
                    return SendOnce(cfg, mail.FromAddress, recipients, message, attempts[i], log);
                }
                catch (TlsHandshakeError)
                {
                    // The last attempt rethrows the handshake error; any other exception leaves
                    // the loop on the first attempt with no retry.
                    if (i == attempts.Length - 1) throw;
                    log("TLS moderno no disponible o rechazado. Reintentando con TLS 1.0...");
                }
            }
            throw new InvalidOperationException("Estado no esperado.");
        }

        /// <summary>
        /// Keeps only ASCII letters, digits and hyphens of the machine name, so "PC_Ofi 1" becomes
        /// "PCOfi1"; if nothing is left, "localhost" is used.
        /// </summary>
        private static string LocalName()
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in Environment.MachineName)
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')
                    sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : "localhost";
        }

        private static string Ehlo(SmtpConnection c)
        {
            string cmd = "EHLO " + LocalName();
            try
            {
                return c.Command(cmd, cmd, 250);
            }
            catch (SmtpError e)
            {
                // Only a 5xx rejection of EHLO falls back to HELO; a 4xx or anything else
                // propagates. A HELO reply lists no extensions, so STARTTLS and AUTH are then
                // never found.
                if (e.Code < 500 || e.Code > 599) throw;
                // Algunos servidores antiguos no reconocen EHLO
                string helo = "HELO " + LocalName();
                return c.Command(helo, helo, 250);
            }
        }

        /// <summary>
        /// Gathers the tokens of every AUTH line, treating the "AUTH=" form like "AUTH ". Lines
        /// "AUTH LOGIN PLAIN" and "AUTH=LOGIN" give " LOGIN PLAIN  LOGIN "; the outer spaces let "
        /// PLAIN " match a whole token only.
        /// </summary>
        private static string GetAuthMechanisms(string ehloText)
        {
            string all = "";
            foreach (string line in ehloText.ToUpperInvariant().Split('\n'))
            {
                string l = line.Trim();
                if (l.StartsWith("AUTH")) all += " " + l.Substring(4).Replace('=', ' ');
            }
            return " " + all.Trim() + " ";
        }

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        private static void Authenticate(SmtpConnection c, SmtpConfig cfg, string ehloText)
        {
            // Uses the EHLO text from after STARTTLS when that path ran, because some servers
            // advertise AUTH only on encrypted connections.
            string mech = GetAuthMechanisms(ehloText);
            if (mech.Trim().Length == 0)
                throw new SmtpError(0, "El servidor no ofrece autenticacion en esta conexion. " +
                    "Si necesitas usuario y contrasena, activa SSL o STARTTLS.");

            if (mech.IndexOf(" PLAIN ") >= 0)
            {
                // PLAIN sends an empty authorization identity, NUL, user, NUL, password as one
                // UTF-8 Base64 token and expects 235; it is preferred over LOGIN when both are
                // offered.
                c.Command("AUTH PLAIN " + B64("\0" + cfg.User + "\0" + cfg.Password),
                          "AUTH PLAIN [credenciales]", 235);
            }
            else if (mech.IndexOf(" LOGIN ") >= 0)
            {
                // LOGIN takes three round trips: two 334 prompts answered with Base64 user and
                // password, then 235.
                c.Command("AUTH LOGIN", "AUTH LOGIN", 334);
                c.Command(B64(cfg.User), "[usuario]", 334);
                c.Command(B64(cfg.Password), "[contrasena]", 235);
            }
            else
                throw new SmtpError(0, "El servidor solo ofrece metodos de autenticacion no soportados (" +
                    mech.Trim() + "). Este programa admite PLAIN y LOGIN.");
        }

        private static SendResult SendOnce(SmtpConfig cfg, string mailFrom, List<string> recipients,
                                           string message, SslProtocols tls, LogHandler log)
        {
            SendResult result = new SendResult();
            // The TcpClient is closed in the finally block on every path, including timeouts and
            // SMTP errors.
            TcpClient tcp = new TcpClient();
            try
            {
                log("Conectando a " + cfg.Host + ":" + cfg.Port + "...");
                // BeginConnect plus a wait handle imposes the 30-second connect limit.
                IAsyncResult ar = tcp.BeginConnect(cfg.Host, cfg.Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMs, false))
                {
                    tcp.Close();
                    throw new TimeoutException("Tiempo de espera agotado al conectar con " + cfg.Host + ":" + cfg.Port + ".");
                }
                // EndConnect rethrows connection failures such as SocketException, which Explain
                // classifies.
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = IoTimeoutMs;
                tcp.SendTimeout = IoTimeoutMs;

                SmtpConnection conn = new SmtpConnection(tcp.GetStream(), log);

                // With implicit SSL the handshake precedes the greeting, which is then read over
                // TLS.
                if (cfg.Security == SecurityMode.SslImplicit)
                {
                    log("Iniciando SSL/TLS...");
                    conn.StartTls(cfg.Host, tls, cfg.IgnoreCertErrors);
                }

                int code = conn.ReadResponse();
                if (code != 220) throw new SmtpError(code, conn.JoinLines());

                // EHLO must come before STARTTLS because its reply lists whether STARTTLS is
                // supported.
                string ehloText = Ehlo(conn);

                // En STARTTLS se negocia el cifrado y solo despues se empieza a trabajar
                if (cfg.Security == SecurityMode.StartTls)
                {
                    if (ehloText.ToUpperInvariant().IndexOf("STARTTLS") < 0)
                        throw new SmtpError(0, "El servidor no soporta STARTTLS. Cambia el tipo de seguridad o el puerto.");
                    conn.Command("STARTTLS", "STARTTLS", 220);
                    log("Iniciando SSL/TLS...");
                    conn.StartTls(cfg.Host, tls, cfg.IgnoreCertErrors);
                    // EHLO is repeated after the handshake because capabilities, AUTH among them,
                    // may change once encrypted.
                    ehloText = Ehlo(conn);
                }

                if (cfg.User.Length > 0) Authenticate(conn, cfg, ehloText);

                conn.Command("MAIL FROM:<" + mailFrom + ">", "MAIL FROM:<" + mailFrom + ">", 250);

                int accepted = 0, firstRejected = 0;
                // RCPT goes through SendRaw so a refused recipient is recorded rather than
                // aborting; only 250 and 251 count as accepted. ReadResponse can still throw on a
                // closed connection or malformed reply.
                foreach (string rcpt in recipients)
                {
                    string cmd = "RCPT TO:<" + rcpt + ">";
                    log("C: " + cmd);
                    conn.SendRaw(cmd + "\r\n");
                    int rc = conn.ReadResponse();
                    if (rc == 250 || rc == 251) accepted++;
                    else
                    {
                        if (firstRejected == 0) firstRejected = rc;
                        result.Refused.Add(rcpt + "  (" + rc + " " + conn.JoinLines() + ")");
                    }
                }
                // The code of the first refusal becomes the error code, so Explain can offer a
                // hint for it.
                if (accepted == 0)
                    throw new SmtpError(firstRejected, "El servidor rechazo todos los destinatarios:\n" + string.Join("\n", result.Refused.ToArray()));

                conn.Command("DATA", "DATA", 354);

                // Dot-stuffing + terminador CRLF.CRLF
                string data = message;
                // Dot-stuffing doubles a dot at the start of any line, so ".x" is sent as "..x"
                // and cannot be taken for the terminator.
                if (data.StartsWith(".")) data = "." + data;
                data = data.Replace("\r\n.", "\r\n..");
                // Guarantees the terminating dot starts its own line.
                if (!data.EndsWith("\r\n")) data = data + "\r\n";
                log("C: [mensaje, " + Util.FormatSize(data.Length) + "]");
                conn.SendRaw(data + ".\r\n");

                // The server may process the whole message before replying, so the read timeout is
                // raised for this one reply.
                tcp.ReceiveTimeout = DataTimeoutMs;
                code = conn.ReadResponse();
                if (code != 250) throw new SmtpError(code, conn.JoinLines());
                result.ServerReply = conn.JoinLines();

                // QUIT failures are ignored because the message has already been accepted.
                try { conn.Command("QUIT", "QUIT", 221); } catch { }
            }
            finally { try { tcp.Close(); } catch { } }
            return result;
        }
    }

    static class ErrorText
    {
        /// <summary>
        /// Check order matters: FileNotFoundException and DirectoryNotFoundException derive from
        /// IOException, so they must be tested before the general IOException case.
        /// </summary>
        public static string Explain(Exception ex)
        {
            if (ex is SmtpError)
            {
                SmtpError e = (SmtpError)ex;
                string hint = null;
                // Only the listed codes get a hint; others show just the code and server text.
                switch (e.Code)
                {
                    case 530: case 538:
                        hint = "El servidor exige autenticación o cifrado (STARTTLS) antes de enviar. Revisa usuario, contraseña y tipo de seguridad."; break;
                    case 535: case 534: case 454:
                        hint = "Autenticación fallida: usuario o contraseña incorrectos.\nGmail, Outlook y Yahoo exigen una \"contraseña de aplicación\" en lugar de la contraseña normal."; break;
                    case 550: case 551: case 553:
                        hint = "El servidor rechazó una dirección (remitente o destinatario) o su política no permite este envío."; break;
                    case 552: case 452:
                        hint = "El mensaje es demasiado grande o se superó la cuota. Reduce el tamaño de los adjuntos."; break;
                    case 554:
                        hint = "El servidor rechazó el mensaje (posible bloqueo por spam o por política de seguridad)."; break;
                    case 450: case 451: case 421:
                        hint = "El servidor no puede atender la solicitud ahora (error temporal). Inténtalo más tarde."; break;
                }
                // Code 0 messages come from this program and are shown unchanged, without a code
                // prefix.
                if (e.Code == 0) return e.Message;
                string detail = "Respuesta del servidor: " + e.Code + " " + e.Message;
                return hint == null ? detail : hint + "\n\n" + detail;
            }
            if (ex is TlsHandshakeError)
            {
                return ex.Message + "\n\nComprueba que el puerto coincida con la seguridad (465 = SSL, 587 = STARTTLS).\n" +
                    "Si usas un certificado propio o autofirmado, marca \"Ignorar errores de certificado\".\n" +
                    "En Windows Server 2008 / Windows 7 sin .NET Framework 4.5 o superior no hay TLS 1.2, y los servidores modernos" +
                    " (Gmail, Microsoft 365...) lo exigen: instala .NET Framework 4.5.2 o superior.";
            }
            SocketException sex = ex as SocketException;
            // A SocketException is also found one level down as the inner exception.
            if (sex == null && ex.InnerException != null) sex = ex.InnerException as SocketException;
            if (sex != null)
            {
                switch (sex.SocketErrorCode)
                {
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                    case SocketError.TryAgain:
                        return "No se encontró el servidor SMTP. Revisa el nombre del servidor y tu conexión a Internet / DNS.";
                    case SocketError.ConnectionRefused:
                        return "Conexión rechazada por el servidor. Revisa el puerto o el firewall.";
                    case SocketError.TimedOut:
                        return "Tiempo de espera agotado. El servidor no responde (revisa puerto, firewall o antivirus).";
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:
                        return "No hay ruta hacia el servidor. Revisa tu conexión de red.";
                    default:
                        return "Error de red: " + sex.Message;
                }
            }
            if (ex is TimeoutException) return ex.Message;
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                return "No se encontró un archivo adjunto:\n" + ex.Message;
            if (ex is UnauthorizedAccessException)
                return "No hay permiso para leer un archivo adjunto:\n" + ex.Message;
            if (ex is IOException) return ex.Message;
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}
