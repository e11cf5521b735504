using System;
using System.IO;
using System.Text;

namespace WorkspaceRelay
{
    /// <summary>
    /// Registros de eventos en texto: Logs\ENVIADOS_yyyy-MM-dd.txt, EN_COLA_..., ERRORES_... y
    /// SISTEMA_..., uno por dia y por tipo.
    /// </summary>
    public static class EventLogger
    {
        /// <summary>Nombre del servicio de Windows (el instalador usa el mismo).</summary>
        public const string ServiceName = "JalneRioWorkspaceRelay";

        public static event Action<EventKind, string> Logged;
        private static readonly object Sync = new object();

        private static string Prefix(EventKind kind)
        {
            switch (kind)
            {
                case EventKind.Sent: return "ENVIADOS";
                case EventKind.Queue: return "EN_COLA";
                case EventKind.Error: return "ERRORES";
                default: return "SISTEMA";
            }
        }

        public static void Write(Settings s, EventKind kind, string title, string summary, params string[] pairs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("============================================================\r\n");
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("  ").Append(title).Append("\r\n");
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                sb.Append("  ").Append(pairs[i].PadRight(18)).Append(": ").Append(pairs[i + 1]).Append("\r\n");
            sb.Append("\r\n");
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(s.LogDir());
                    File.AppendAllText(Path.Combine(s.LogDir(), Prefix(kind) + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"),
                        sb.ToString(), Encoding.UTF8);
                }
            }
            catch { }   // un registro que no se puede escribir no detiene el relay
            Action<EventKind, string> h = Logged;
            if (h != null) h(kind, summary);
        }

        private static FileInfo[] Files(string logDir, EventKind kind)
        {
            if (!Directory.Exists(logDir)) return new FileInfo[0];
            return new DirectoryInfo(logDir).GetFiles(Prefix(kind) + "_*.txt");
        }

        public static void Stats(string logDir, EventKind kind, out int files, out long bytes)
        {
            files = 0; bytes = 0;
            try
            {
                foreach (FileInfo f in Files(logDir, kind)) { files++; bytes += f.Length; }
            }
            catch { }
        }

        public static int Purge(string logDir, EventKind kind)
        {
            int n = 0;
            try
            {
                foreach (FileInfo f in Files(logDir, kind))
                {
                    try { lock (Sync) f.Delete(); n++; } catch { }
                }
            }
            catch { }
            return n;
        }
    }
}
