// STAND-IN, not part of the product: a small loopback replacement for Google's SMTP servers
// (smtp.gmail.com / smtp-relay.gmail.com) and for Google sign-in (OAuth 2.0 authorization, token,
// revoke and userinfo endpoints), so the suite can send and authorize on a machine without
// Internet. It does the real protocol work; it knows no real account.
//
//   GoogleStandIn --out DIR [--smtp PORT] [--smtps PORT] [--http PORT] [--cert PFX --certpass PW]
//                 [--user USER --pass PASS] [--email ADDR] [--refuse a@x,b@y]
//
// Each accepted message is written to DIR as HHmmss-N.eml with HHmmss-N.env beside it (from=, rcpt=).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace GoogleStandIn
{
    class Program
    {
        static string outDir = ".", user = "", pass = "", email = "cuenta@example.com";
        static List<string> refused = new List<string>();
        static X509Certificate2 cert;
        static int counter;
        static readonly object Sync = new object();
        // access token -> refresh token; refresh tokens that are still valid; code -> challenge
        static Dictionary<string, string> access = new Dictionary<string, string>();
        static HashSet<string> refresh = new HashSet<string>();
        static Dictionary<string, string> codes = new Dictionary<string, string>();

        static int Main(string[] args)
        {
            int smtp = 0, smtps = 0, http = 0;
            string pfx = null, pfxPass = "";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--out": outDir = v; break;
                    case "--smtp": smtp = int.Parse(v); break;
                    case "--smtps": smtps = int.Parse(v); break;
                    case "--http": http = int.Parse(v); break;
                    case "--cert": pfx = v; break;
                    case "--certpass": pfxPass = v; break;
                    case "--user": user = v; break;
                    case "--pass": pass = v; break;
                    case "--email": email = v; break;
                    case "--refuse": refused.AddRange(v.ToLowerInvariant().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            Directory.CreateDirectory(outDir);
            if (pfx != null) cert = new X509Certificate2(pfx, pfxPass);
            if (smtp > 0) Listen(smtp, false);
            if (smtps > 0) Listen(smtps, true);
            if (http > 0) StartHttp(http);
            Console.WriteLine("stand-in ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // ------------------------------------------------------------------ SMTP

        static void Listen(int port, bool implicitTls)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { try { Handle(c, implicitTls); } catch { } finally { c.Close(); } });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        static Stream Tls(Stream s)
        {
            SslStream ssl = new SslStream(s, false);
            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            return ssl;
        }

        static string ReadLine(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') break;
                ms.WriteByte((byte)b);
            }
            if (b < 0 && ms.Length == 0) return null;
            byte[] d = ms.ToArray();
            int n = d.Length > 0 && d[d.Length - 1] == '\r' ? d.Length - 1 : d.Length;
            return Encoding.GetEncoding(28591).GetString(d, 0, n);
        }

        static void Send(Stream s, string line)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        static string B64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); } catch { return null; }
        }

        static void Handle(TcpClient c, bool implicitTls)
        {
            Stream s = c.GetStream();
            if (implicitTls) s = Tls(s);
            bool tls = implicitTls, authed = user.Length == 0;
            string from = null;
            List<string> rcpts = new List<string>();
            Send(s, "220 localhost ESMTP stand-in");
            string line;
            while ((line = ReadLine(s)) != null)
            {
                string up = line.ToUpperInvariant();
                if (up.StartsWith("EHLO"))
                {
                    Send(s, "250-localhost");
                    if (!tls && cert != null) Send(s, "250-STARTTLS");
                    Send(s, "250-AUTH PLAIN LOGIN XOAUTH2");
                    Send(s, "250 8BITMIME");
                }
                else if (up.StartsWith("HELO")) Send(s, "250 localhost");
                else if (up == "STARTTLS" && !tls && cert != null)
                {
                    Send(s, "220 2.0.0 Ready to start TLS");
                    s = Tls(s);
                    tls = true;
                    from = null; rcpts.Clear();
                }
                else if (up.StartsWith("AUTH "))
                {
                    string[] p = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    string mech = p[1].ToUpperInvariant();
                    string arg = p.Length > 2 ? p[2] : null;
                    if (mech == "PLAIN")
                    {
                        if (arg == null) { Send(s, "334 "); arg = ReadLine(s); }
                        string raw = B64(arg ?? "");
                        string[] parts = raw == null ? new string[0] : raw.Split('\0');
                        authed = parts.Length == 3 && parts[1] == user && parts[2] == pass;
                    }
                    else if (mech == "LOGIN")
                    {
                        if (arg == null) { Send(s, "334 VXNlcm5hbWU6"); arg = ReadLine(s); }
                        Send(s, "334 UGFzc3dvcmQ6");
                        string pw = ReadLine(s);
                        authed = B64(arg ?? "") == user && B64(pw ?? "") == pass;
                    }
                    else if (mech == "XOAUTH2")
                    {
                        string raw = B64(arg ?? "") ?? "";
                        string token = "";
                        foreach (string kv in raw.Split('\x01'))
                            if (kv.StartsWith("auth=Bearer ")) token = kv.Substring(12);
                        lock (Sync) authed = access.ContainsKey(token);
                        if (!authed)
                        {
                            Send(s, "334 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                                "{\"status\":\"400\",\"schemes\":\"Bearer\",\"scope\":\"https://mail.google.com/\"}")));
                            ReadLine(s);
                        }
                    }
                    else { Send(s, "504 5.7.4 Unrecognized authentication type"); continue; }
                    Send(s, authed ? "235 2.7.0 Accepted" : "535 5.7.8 Username and Password not accepted");
                }
                else if (up.StartsWith("MAIL FROM:"))
                {
                    if (!authed) { Send(s, "530 5.7.0 Authentication Required"); continue; }
                    from = Addr(line); rcpts.Clear();
                    Send(s, "250 2.1.0 OK");
                }
                else if (up.StartsWith("RCPT TO:"))
                {
                    if (from == null) { Send(s, "503 5.5.1 MAIL first"); continue; }
                    string a = Addr(line);
                    if (refused.Contains(a.ToLowerInvariant())) { Send(s, "550 5.1.1 The email account that you tried to reach does not exist"); continue; }
                    rcpts.Add(a);
                    Send(s, "250 2.1.5 OK");
                }
                else if (up == "DATA")
                {
                    if (from == null || rcpts.Count == 0) { Send(s, "503 5.5.1 RCPT first"); continue; }
                    Send(s, "354 Go ahead");
                    MemoryStream body = new MemoryStream();
                    Encoding latin1 = Encoding.GetEncoding(28591);
                    while ((line = ReadLine(s)) != null && line != ".")
                    {
                        if (line.StartsWith(".")) line = line.Substring(1);
                        byte[] b = latin1.GetBytes(line + "\r\n");
                        body.Write(b, 0, b.Length);
                    }
                    int n;
                    lock (Sync) n = ++counter;
                    string name = Path.Combine(outDir, DateTime.Now.ToString("HHmmss") + "-" + n);
                    File.WriteAllBytes(name + ".eml", body.ToArray());
                    List<string> env = new List<string>();
                    env.Add("from=" + from);
                    foreach (string r in rcpts) env.Add("rcpt=" + r);
                    File.WriteAllLines(name + ".env", env.ToArray());
                    from = null; rcpts.Clear();
                    Send(s, "250 2.0.0 OK " + n + " - stand-in");
                }
                else if (up == "RSET") { from = null; rcpts.Clear(); Send(s, "250 2.0.0 OK"); }
                else if (up == "NOOP") Send(s, "250 2.0.0 OK");
                else if (up == "QUIT") { Send(s, "221 2.0.0 closing connection"); return; }
                else Send(s, "502 5.5.1 Unrecognized command");
            }
        }

        static string Addr(string cmd)
        {
            string rest = cmd.Substring(cmd.IndexOf(':') + 1);
            int l = rest.IndexOf('<'), r = rest.IndexOf('>');
            return l >= 0 && r > l ? rest.Substring(l + 1, r - l - 1) : rest.Trim().Split(' ')[0];
        }

        // ------------------------------------------------------------------ Google sign-in

        static void StartHttp(int port)
        {
            HttpListener h = new HttpListener();
            h.Prefixes.Add("http://127.0.0.1:" + port + "/");
            h.Start();
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext ctx = h.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate { try { Serve(ctx); } catch { } finally { ctx.Response.Close(); } });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        static string NewToken(string prefix)
        {
            byte[] b = new byte[24];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return prefix + Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        static void Reply(HttpListenerResponse r, int status, string json)
        {
            r.StatusCode = status;
            r.ContentType = "application/json";
            byte[] b = Encoding.UTF8.GetBytes(json);
            r.OutputStream.Write(b, 0, b.Length);
        }

        static string Issue(string refreshToken, bool withRefresh)
        {
            string at = NewToken("ya29.");
            // expires_in says 3599, but here an access token stays valid until revoked; Google's
            // access tokens expire after about an hour.
            access[at] = refreshToken;
            return "{\"access_token\":\"" + at + "\",\"expires_in\":3599,\"token_type\":\"Bearer\"," +
                (withRefresh ? "\"refresh_token\":\"" + refreshToken + "\"," : "") +
                "\"scope\":\"https://mail.google.com/ email\",\"email\":\"" + email + "\"}";
        }

        static void Serve(HttpListenerContext ctx)
        {
            HttpListenerRequest q = ctx.Request;
            string path = q.Url.AbsolutePath.TrimEnd('/');
            System.Collections.Specialized.NameValueCollection form = q.QueryString;
            if (q.HttpMethod == "POST")
                using (StreamReader sr = new StreamReader(q.InputStream, Encoding.UTF8))
                    form = HttpUtility.ParseQueryString(sr.ReadToEnd());
            lock (Sync)
            {
                if (path.EndsWith("/auth"))
                {
                    // Issues a code at once with no sign-in, consent or client_id check, unlike
                    // Google's authorization endpoint, which signs the user in and validates the
                    // client and redirect URI.
                    string code = NewToken("4/");
                    codes[code] = (form["code_challenge"] ?? "") + "|" + (form["redirect_uri"] ?? "");
                    string redirect = form["redirect_uri"] + (form["redirect_uri"].Contains("?") ? "&" : "?") +
                        "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(form["state"] ?? "") +
                        "&scope=" + Uri.EscapeDataString("https://mail.google.com/ email");
                    ctx.Response.Redirect(redirect);
                }
                else if (path.EndsWith("/token"))
                {
                    string grant = form["grant_type"];
                    if (grant == "authorization_code")
                    {
                        // Unlike Google, this stub checks no client_id or client_secret and does
                        // not compare redirect_uri with the one saved with the code.
                        string c = form["code"] ?? "", saved;
                        if (!codes.TryGetValue(c, out saved)) { Reply(ctx.Response, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Malformed auth code.\"}"); return; }
                        codes.Remove(c);
                        string challenge = saved.Split('|')[0];
                        // A stored challenge with no code_verifier is accepted here; Google
                        // rejects that exchange.
                        if (challenge.Length > 0 && form["code_verifier"] != null)
                        {
                            byte[] h;
                            using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"]));
                            string expect = Convert.ToBase64String(h).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                            if (expect != challenge) { Reply(ctx.Response, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid code verifier.\"}"); return; }
                        }
                        string rt = NewToken("1//");
                        refresh.Add(rt);
                        Reply(ctx.Response, 200, Issue(rt, true));
                    }
                    else if (grant == "refresh_token")
                    {
                        // Refreshing works without client credentials in this stub, unlike Google.
                        string rt = form["refresh_token"] ?? "";
                        if (!refresh.Contains(rt)) { Reply(ctx.Response, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Token has been expired or revoked.\"}"); return; }
                        Reply(ctx.Response, 200, Issue(rt, false));
                    }
                    else Reply(ctx.Response, 400, "{\"error\":\"unsupported_grant_type\"}");
                }
                else if (path.EndsWith("/revoke"))
                {
                    string tok = form["token"] ?? "";
                    if (!refresh.Remove(tok) && !access.ContainsKey(tok)) { Reply(ctx.Response, 400, "{\"error\":\"invalid_token\"}"); return; }
                    // Revoking an access token here leaves its refresh token valid; Google also
                    // revokes the refresh token paired with an access token.
                    access.Remove(tok);
                    foreach (string at in new List<string>(access.Keys)) if (access[at] == tok) access.Remove(at);
                    Reply(ctx.Response, 200, "{}");
                }
                else if (path.EndsWith("/userinfo"))
                {
                    string auth = q.Headers["Authorization"] ?? "";
                    if (auth.StartsWith("Bearer ") && access.ContainsKey(auth.Substring(7)))
                        Reply(ctx.Response, 200, "{\"email\":\"" + email + "\",\"email_verified\":true}");
                    else Reply(ctx.Response, 401, "{\"error\":\"invalid_token\"}");
                }
                else Reply(ctx.Response, 404, "{\"error\":\"not_found\"}");
            }
        }
    }
}
