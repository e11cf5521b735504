using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WorkspaceRelay
{
    public class OAuthResult
    {
        public string RefreshToken = "";
        public string Email = "";
    }

    /// <summary>
    /// Tokens de OAuth 2.0 de Google: renueva el token de acceso con el refresh token (cacheado
    /// hasta poco antes de vencer) y revoca la autorizacion. La variable de entorno
    /// WORKSPACERELAY_GOOGLE_OAUTH, si existe, reemplaza la direccion de todos los puntos de Google.
    /// </summary>
    public static class OAuthClient
    {
        private static readonly object Sync = new object();
        private static string cachedToken, cachedFor;
        private static DateTime cachedUntil;

        internal static string Endpoint(string google, string path)
        {
            string b = Environment.GetEnvironmentVariable("WORKSPACERELAY_GOOGLE_OAUTH");
            return string.IsNullOrEmpty(b) ? google : b.TrimEnd('/') + path;
        }

        internal static string AuthUrl { get { return Endpoint("https://accounts.google.com/o/oauth2/v2/auth", "/auth"); } }
        internal static string TokenUrl { get { return Endpoint("https://oauth2.googleapis.com/token", "/token"); } }
        internal static string RevokeUrl { get { return Endpoint("https://oauth2.googleapis.com/revoke", "/revoke"); } }
        internal static string UserInfoUrl { get { return Endpoint("https://openidconnect.googleapis.com/v1/userinfo", "/userinfo"); } }

        internal static string Form(params string[] pairs)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(pairs[i]).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? ""));
            }
            return sb.ToString();
        }

        /// <summary>Hace la peticion y devuelve el JSON de la respuesta; un error lleva el texto de Google.</summary>
        internal static Dictionary<string, object> Call(string url, string body, string bearer)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000;
            if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] b = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            string text;
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = r.ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                using (StreamReader r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    text = r.ReadToEnd();
                throw new InvalidOperationException("Google respondió con error: " + text.Trim());
            }
            return text.Trim().Length == 0 ? new Dictionary<string, object>()
                : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        internal static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        public static string GetAccessToken(Settings s, bool forceRefresh)
        {
            lock (Sync)
            {
                if (!forceRefresh && cachedToken != null && cachedFor == s.OAuthRefreshToken && DateTime.UtcNow < cachedUntil)
                    return cachedToken;
                if (string.IsNullOrEmpty(s.OAuthRefreshToken))
                    throw new InvalidOperationException("La cuenta no está autorizada con OAuth 2.0 (falta el token).");
                Dictionary<string, object> d = Call(TokenUrl, Form("client_id", s.OAuthClientId, "client_secret", s.OAuthClientSecret,
                    "refresh_token", s.OAuthRefreshToken, "grant_type", "refresh_token"), null);
                int expires;
                if (!int.TryParse(Str(d, "expires_in"), out expires)) expires = 3600;
                cachedToken = Str(d, "access_token");
                cachedFor = s.OAuthRefreshToken;
                // se renueva cinco minutos antes de que venza
                cachedUntil = DateTime.UtcNow.AddSeconds(Math.Max(0, expires - 300));
                return cachedToken;
            }
        }

        public static void Invalidate()
        {
            lock (Sync) { cachedToken = null; cachedFor = null; }
        }

        public static void Revoke(string refreshToken)
        {
            Call(RevokeUrl, Form("token", refreshToken), null);
            Invalidate();
        }
    }

    /// <summary>
    /// Autorizacion con Google para aplicaciones de escritorio: redireccion a un puerto local
    /// (127.0.0.1), state y PKCE S256.
    /// </summary>
    public class OAuthFlow
    {
        private readonly string clientId, clientSecret, loginHint;
        private readonly ManualResetEvent cancel = new ManualResetEvent(false);
        private HttpListener listener;
        private string state, verifier, redirectUri;
        public string AuthorizeUrl = "";

        public OAuthFlow(string clientId, string clientSecret, string loginHint)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.loginHint = loginHint ?? "";
        }

        private static string Random64(int bytes)
        {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return Url64(b);
        }

        private static string Url64(byte[] b)
        {
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public void Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            redirectUri = "http://127.0.0.1:" + port + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            state = Random64(16);
            verifier = Random64(48);
            string challenge;
            using (SHA256 sha = SHA256.Create()) challenge = Url64(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            AuthorizeUrl = OAuthClient.AuthUrl + "?" + OAuthClient.Form("client_id", clientId, "redirect_uri", redirectUri,
                "response_type", "code", "scope", "https://mail.google.com/ email", "access_type", "offline",
                "prompt", "consent", "state", state, "code_challenge", challenge, "code_challenge_method", "S256") +
                (loginHint.Length > 0 ? "&login_hint=" + Uri.EscapeDataString(loginHint) : "");
        }

        public void Cancel() { cancel.Set(); }

        private static void Answer(HttpListenerContext ctx, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"><title>JalneRio WorkSpace Mail Relay</title></head>" +
                "<body style=\"font-family:Segoe UI,Arial\"><h2>JalneRio WorkSpace Mail Relay</h2><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        /// <summary>Espera la respuesta del navegador y canjea el codigo por los tokens.</summary>
        public OAuthResult Complete(int seconds)
        {
            try
            {
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                while (true)
                {
                    IAsyncResult ar = listener.BeginGetContext(null, null);
                    int left = (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds);
                    if (WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, cancel }, left) != 0)
                        throw new OperationCanceledException("Autorización cancelada o tiempo de espera agotado.");
                    HttpListenerContext ctx = listener.EndGetContext(ar);
                    System.Collections.Specialized.NameValueCollection q = ctx.Request.QueryString;
                    if (q["error"] != null)
                    {
                        Answer(ctx, "No se autorizó el acceso. Puede cerrar esta ventana.");
                        throw new InvalidOperationException("Google respondió con error: " + q["error"]);
                    }
                    if (q["code"] == null) { Answer(ctx, "Esperando la autorización de Google..."); continue; }
                    if (q["state"] != state)
                    {
                        Answer(ctx, "La respuesta no corresponde a esta autorización.");
                        throw new InvalidOperationException("La respuesta de Google no corresponde a esta autorización (state).");
                    }
                    Answer(ctx, "Autorización recibida. Puede cerrar esta ventana y volver al programa.");
                    Dictionary<string, object> d = OAuthClient.Call(OAuthClient.TokenUrl, OAuthClient.Form("code", q["code"],
                        "client_id", clientId, "client_secret", clientSecret, "redirect_uri", redirectUri,
                        "grant_type", "authorization_code", "code_verifier", verifier), null);
                    OAuthResult res = new OAuthResult();
                    res.RefreshToken = OAuthClient.Str(d, "refresh_token");
                    if (res.RefreshToken.Length == 0)
                        throw new InvalidOperationException("Google no devolvió un token de actualización (refresh token).");
                    try { res.Email = OAuthClient.Str(OAuthClient.Call(OAuthClient.UserInfoUrl, null, OAuthClient.Str(d, "access_token")), "email"); }
                    catch { res.Email = ""; }
                    return res;
                }
            }
            finally
            {
                try { listener.Close(); } catch { }
            }
        }
    }
}
