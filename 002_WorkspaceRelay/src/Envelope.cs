/*
 * Stores a queued message's metadata as key=value text lines next to its .eml body and reads it
 * back. Save writes one line per field and one line per recipient to a temporary .part file, then
 * moves or replaces it into place. Load parses those lines, derives the .eml path from the .env
 * path, and takes the file name as the id when none is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WorkspaceRelay
{
    // ---------------------------------------------------------------------
    //  Sobre de un mensaje en cola (.env junto al .eml)
    // ---------------------------------------------------------------------
    public class Envelope
    {
        public string Id = "";
        public string From = "";
        public List<string> Rcpt = new List<string>();
        public DateTime Received = DateTime.UtcNow;
        public DateTime NextTry = DateTime.UtcNow;
        public int Attempts;
        public string LastError = "";
        public string ClientIp = "";
        public string Subject = "";
        public long Size;
        public string EmlPath = "";
        public string EnvPath = "";

        /// <summary>
        /// Turns CR and LF into spaces so a value can't spill onto a new line and be read back as
        /// another key; null becomes an empty string.
        /// </summary>
        private static string Clean(string v)
        {
            return (v ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            lines.Add("id=" + Id);
            lines.Add("from=" + Clean(From));
            foreach (string rc in Rcpt) lines.Add("rcpt=" + Clean(rc));
            // Dates are written as UTC in the round-trip "o" format, which ParseDate reads back
            // with RoundtripKind.
            lines.Add("received=" + Received.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            lines.Add("attempts=" + Attempts.ToString(CultureInfo.InvariantCulture));
            lines.Add("next=" + NextTry.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            lines.Add("error=" + Clean(LastError));
            lines.Add("ip=" + Clean(ClientIp));
            lines.Add("subject=" + Clean(Subject));
            lines.Add("size=" + Size.ToString(CultureInfo.InvariantCulture));

            // escritura atomica: primero a .part, luego se reemplaza
            string tmp = Path.ChangeExtension(EnvPath, ".part");
            // The .part file is fully written before the real file is touched, so a failed write
            // leaves any earlier .env unchanged. It is written as UTF-8 without a BOM.
            File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save of a message uses Move
            // instead.
            if (File.Exists(EnvPath)) File.Replace(tmp, EnvPath, null);
            else File.Move(tmp, EnvPath);
        }

        public static Envelope Load(string envPath)
        {
            Envelope env = new Envelope();
            env.EnvPath = envPath;
            env.EmlPath = Path.ChangeExtension(envPath, ".eml");
            foreach (string line in File.ReadAllLines(envPath, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Skips lines with no '=' or an empty key. The value is split at the first '=', so
                // a subject such as "a=b" survives intact.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq);
                string val = line.Substring(eq + 1);
                switch (key)
                {
                    case "id": env.Id = val; break;
                    case "from": env.From = val; break;
                    case "rcpt": env.Rcpt.Add(val); break;
                    case "received": env.Received = ParseDate(val); break;
                    // If the text isn't a number, TryParse leaves the field at 0.
                    case "attempts": int.TryParse(val, out env.Attempts); break;
                    case "next": env.NextTry = ParseDate(val); break;
                    case "error": env.LastError = val; break;
                    case "ip": env.ClientIp = val; break;
                    case "subject": env.Subject = val; break;
                    case "size": long.TryParse(val, out env.Size); break;
                }
            }
            // An .env file with no id line gets an id taken from its file name.
            if (env.Id.Length == 0) env.Id = Path.GetFileNameWithoutExtension(envPath);
            return env;
        }

        /// <summary>
        /// Text that can't be parsed gives the current UTC time instead of throwing, so one damaged
        /// line doesn't stop the envelope from loading.
        /// </summary>
        private static DateTime ParseDate(string v)
        {
            DateTime d;
            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
                return d.ToUniversalTime();
            return DateTime.UtcNow;
        }
    }
}
