using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace WorkspaceRelay
{
    /// <summary>
    /// Une el servidor SMTP local con la cola: recibe, guarda y reenvia a Google con reintentos
    /// (1, 5, 15, 30 min, 1 h, 2 h, 4 h, 8 h y luego cada 8 h) hasta agotar los intentos.
    /// </summary>
    public class Engine
    {
        private static readonly int[] DelayMinutes = { 1, 5, 15, 30, 60, 120, 240, 480 };
        private readonly object passLock = new object();
        private Settings s;
        private SmtpServer server;
        private Timer timer;
        private volatile bool running;

        public bool IsRunning { get { return running; } }

        public void Start(Settings cfg)
        {
            if (running) return;
            s = cfg;
            Spool.EnsureDirs(s);
            server = new SmtpServer(s);
            server.MessageReceived += OnReceived;
            server.Start();
            running = true;
            timer = new Timer(delegate { Pass(); }, null, 1000, Math.Max(2, s.CheckIntervalSeconds) * 1000);
            EventLogger.Write(s, EventKind.Info, "SERVIDOR INICIADO",
                "Servidor iniciado en el puerto " + s.ListenPort + ", reenvía a " + s.RemoteHost + ":" + s.RemotePort,
                "Estado", "ACTIVO", "Escucha", s.ListenAddress + ":" + s.ListenPort,
                "Destino", s.RemoteHost + ":" + s.RemotePort, "Carpeta de datos", s.DataDir);
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            try { timer.Dispose(); } catch { }
            server.Stop();
            EventLogger.Write(s, EventKind.Info, "SERVIDOR DETENIDO", "Servidor detenido", "Estado", "DETENIDO");
        }

        /// <summary>Adelanta el proximo intento de todos los correos en cola y revisa la cola ya.</summary>
        public void RetryNow()
        {
            if (!running) return;
            foreach (Envelope e in Spool.List(s.QueueDir(), 0))
            {
                try { e.NextTry = DateTime.UtcNow; e.Save(); } catch { }
            }
            ThreadPool.QueueUserWorkItem(delegate { Pass(); });
        }

        public void RequeueFailed()
        {
            RequeueFailedFiles(s);
            RetryNow();
        }

        public static void RequeueFailedFiles(Settings cfg)
        {
            foreach (Envelope e in Spool.List(cfg.FailedDir(), 0))
            {
                try { Spool.Requeue(cfg, e); } catch { }
            }
            EventLogger.Write(cfg, EventKind.Info, "FALLIDOS REENVIADOS", "Los correos fallidos volvieron a la cola",
                "Estado", "EN COLA", "Detalle", "Acción manual del usuario.");
        }

        private void OnReceived(Envelope e)
        {
            EventLogger.Write(s, EventKind.Queue, "CORREO RECIBIDO - EN COLA",
                "En cola: " + e.Subject + " (de " + e.From + " para " + string.Join(", ", e.Rcpt.ToArray()) + ")",
                "Estado", "EN COLA", "Id", e.Id, "De", e.From, "Para", string.Join(", ", e.Rcpt.ToArray()),
                "Asunto", e.Subject, "Tamaño", FormatSize(e.Size), "IP de origen", e.ClientIp);
            if (s.ForwardOnReceive) ThreadPool.QueueUserWorkItem(delegate { Pass(); });
        }

        /// <summary>Envia los correos de la cola cuyo proximo intento ya llego.</summary>
        private void Pass()
        {
            if (!running) return;
            lock (passLock)
            {
                try
                {
                    List<Envelope> list = Spool.List(s.QueueDir(), 0);
                    list.Reverse();     // los mas antiguos primero
                    foreach (Envelope e in list)
                    {
                        if (!running) break;
                        if (e.NextTry > DateTime.UtcNow || !File.Exists(e.EnvPath)) continue;
                        if (!SendOne(e)) break;
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Write(s, EventKind.Error, "ERROR AL REVISAR LA COLA", "Error al revisar la cola: " + ex.Message,
                        "Estado", "ERROR", "Motivo", ex.Message);
                }
                Spool.Cleanup(s);
            }
        }

        /// <summary>Devuelve false cuando el fallo es de la cuenta o del servidor (se corta la pasada).</summary>
        private bool SendOne(Envelope e)
        {
            string rcpt = string.Join(", ", e.Rcpt.ToArray());
            SendResult r = SmtpOut.Send(s, e);
            if (r.Ok)
            {
                e.Attempts++;
                e.LastError = "";
                e.Save();
                Spool.Move(e, s.SentDir());
                EventLogger.Write(s, EventKind.Sent, "CORREO ENVIADO", "Enviado: " + e.Subject + " (para " + rcpt + ")",
                    "Estado", "ENVIADO", "Id", e.Id, "De", e.From, "Para", rcpt, "Asunto", e.Subject,
                    "Intentos", e.Attempts.ToString(), "Respuesta", r.Response,
                    "Rechazados", string.Join(" ; ", r.Rejected.ToArray()));
                return true;
            }
            e.Attempts++;
            e.LastError = r.Error;
            string hint = Hint(r.Error);
            if (r.Retry && e.Attempts < s.MaxAttempts)
            {
                e.NextTry = DateTime.UtcNow.AddMinutes(DelayMinutes[Math.Min(e.Attempts, DelayMinutes.Length) - 1]);
                e.Save();
                EventLogger.Write(s, EventKind.Queue, "ENVIO FALLIDO - SE REINTENTARA",
                    "Reintento " + e.Attempts + "/" + s.MaxAttempts + ": " + e.Subject + " -> " + r.Error,
                    "Estado", "EN COLA (REINTENTO)", "Id", e.Id, "De", e.From, "Para", rcpt, "Asunto", e.Subject,
                    "Intentos", e.Attempts + " de " + s.MaxAttempts, "Proximo intento", e.NextTry.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    "Motivo", r.Error, "Que hacer", hint);
            }
            else
            {
                e.Save();
                Spool.Move(e, s.FailedDir());
                EventLogger.Write(s, EventKind.Error, "ENVIO FALLIDO", "Fallido: " + e.Subject + " -> " + r.Error,
                    "Estado", "FALLIDO", "Id", e.Id, "De", e.From, "Para", rcpt, "Asunto", e.Subject,
                    "Intentos", e.Attempts.ToString(), "Motivo", r.Error, "Que hacer", hint);
            }
            return !r.Systemic;
        }

        public static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        /// <summary>Sugerencia para el usuario segun el texto del error.</summary>
        public static string Hint(string error)
        {
            string e = (error ?? "").ToLowerInvariant();
            if (e.Contains("invalid_grant"))
                return "La autorización OAuth fue revocada o venció. Abra Configuración y pulse «Autorizar con Google...» otra vez.";
            if (e.Contains("535") || e.Contains("534") || e.Contains("badcredentials") || e.Contains("not accepted"))
                return "Google rechazó el usuario o la contraseña. Use una contraseña de aplicación (no la contraseña normal) " +
                    "de una cuenta con verificación en dos pasos, o autorice con OAuth 2.0.";
            if (e.Contains("quota") || e.Contains("5.4.5") || e.Contains("rate limit") || e.Contains("too many"))
                return "Se superó el límite de envío de la cuenta de Google. Los correos se reintentarán más tarde.";
            if (e.Contains("tiempo de espera") || e.Contains("timed out") || e.Contains("timeout"))
                return "El servidor no respondió a tiempo. Revise la conexión a Internet, el firewall o el antivirus.";
            if (e.Contains("refused") || e.Contains("rechaz"))
                return "La conexión fue rechazada. Revise el servidor, el puerto y el firewall.";
            if (e.Contains("ssl") || e.Contains("tls") || e.Contains("certific") || e.Contains("authentication failed"))
                return "Falló la conexión segura. Revise que el puerto coincida con la seguridad (587 = STARTTLS, 465 = SSL) " +
                    "y que el equipo tenga TLS 1.2.";
            return "";
        }
    }
}
