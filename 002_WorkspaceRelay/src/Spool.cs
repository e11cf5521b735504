/*
 * Keeps each message on disk as a pair of files with the same id, the raw message in a .eml file
 * and its envelope in a .env file, inside queue, sent and failed folders under the data folder.
 * Enqueue writes a new pair into the queue. List and Count look only at .env files. Move carries a
 * pair to another folder and updates the envelope's paths, and Requeue resets the retry fields
 * before moving a pair back. PurgeDir and Cleanup delete pairs. Mime reads the Subject header from
 * the raw bytes so Enqueue can store it in the envelope.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace WorkspaceRelay
{
    /// <summary>Gestiona las carpetas de cola: cola (pending), sent (enviados) y error.</summary>
    public static class Spool
    {
        /// <summary>
        /// One shared generator for id suffixes; IdLock serializes access to it because Random is
        /// not thread-safe.
        /// </summary>
        private static readonly Random Rng = new Random();
        private static readonly object IdLock = new object();

        /// <summary>
        /// Safe to call repeatedly: Directory.CreateDirectory does nothing for folders that already
        /// exist, so Enqueue calls this before every write.
        /// </summary>
        public static void EnsureDirs(Settings s)
        {
            ConfigStore.EnsureBase();
            Directory.CreateDirectory(s.DataDir);
            Directory.CreateDirectory(s.QueueDir());
            Directory.CreateDirectory(s.SentDir());
            Directory.CreateDirectory(s.FailedDir());
            Directory.CreateDirectory(s.LogDir());
        }

        private static string NewId()
        {
            // Local time to the second plus a random suffix; Next excludes its upper bound, so the
            // suffix runs from 0x100000 to 0xFFFFFE and always has six hex digits, giving ids
            // shaped like "yyyyMMdd-HHmmss-1a2b3c".
            lock (IdLock) { return DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Rng.Next(0x100000, 0xFFFFFF).ToString("x"); }
        }

        public static Envelope Enqueue(Settings s, string from, List<string> rcpt, byte[] data, string ip)
        {
            EnsureDirs(s);
            Envelope e = new Envelope();
            e.Id = NewId();
            e.From = from;
            // Copies the recipient list so later changes by the caller do not alter the envelope.
            e.Rcpt = new List<string>(rcpt);
            e.ClientIp = ip;
            e.Size = data.Length;
            e.Subject = Mime.GetSubject(data);
            e.EmlPath = Path.Combine(s.QueueDir(), e.Id + ".eml");
            e.EnvPath = Path.Combine(s.QueueDir(), e.Id + ".env");
            // The message bytes are written before the envelope, so any .env that List or Count
            // finds already has its .eml beside it.
            File.WriteAllBytes(e.EmlPath, data);
            e.Save();
            return e;
        }

        /// <summary>Lista envelopes de una carpeta (los más recientes primero).</summary>
        public static List<Envelope> List(string dir, int max)
        {
            List<Envelope> res = new List<Envelope>();
            if (!Directory.Exists(dir)) return res;
            DirectoryInfo di = new DirectoryInfo(dir);
            FileInfo[] files = di.GetFiles("*.env");
            // Sorts newest first by the .env write time; Move refreshes that time, so a message
            // that was just moved sorts to the top of its new folder.
            Array.Sort(files, delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            // A max of zero or less means no limit.
            for (int i = 0; i < files.Length && (max <= 0 || res.Count < max); i++)
            {
                // An envelope that fails to load is skipped and does not count toward max.
                try { res.Add(Envelope.Load(files[i].FullName)); } catch { }
            }
            return res;
        }

        public static int Count(string dir)
        {
            // A missing folder or any error counts as zero.
            try { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.env").Length : 0; } catch { return 0; }
        }

        public static void Move(Envelope e, string destDir)
        {
            Directory.CreateDirectory(destDir);
            string newEml = Path.Combine(destDir, Path.GetFileName(e.EmlPath));
            string newEnv = Path.Combine(destDir, Path.GetFileName(e.EnvPath));
            // File.Move throws when the target exists, so files with the same name in the
            // destination are replaced.
            if (File.Exists(newEml)) File.Delete(newEml);
            if (File.Exists(newEnv)) File.Delete(newEnv);
            File.Move(e.EmlPath, newEml);
            File.Move(e.EnvPath, newEnv);
            // The paths are updated only after both moves have succeeded.
            e.EmlPath = newEml;
            e.EnvPath = newEnv;
            try { File.SetLastWriteTime(newEnv, DateTime.Now); } catch { }
        }

        public static void Requeue(Settings s, Envelope e)
        {
            e.Attempts = 0;
            e.NextTry = DateTime.UtcNow;
            e.LastError = "";
            // Save runs after Move has pointed EnvPath into the queue folder, so the reset fields
            // are written there.
            Move(e, s.QueueDir());
            e.Save();
        }

        /// <summary>Borra todos los archivos de una carpeta (.eml/.env y .part). Devuelve cuántos mensajes se borraron.</summary>
        public static int PurgeDir(string dir)
        {
            int n = 0;
            try
            {
                if (!Directory.Exists(dir)) return 0;
                string[] envs = Directory.GetFiles(dir, "*.env");
                for (int i = 0; i < envs.Length; i++)
                {
                    try
                    {
                        // The .eml is deleted first; File.Delete does not throw for a missing
                        // file, so an envelope with no message file still counts.
                        File.Delete(Path.ChangeExtension(envs[i], ".eml"));
                        File.Delete(envs[i]);
                        n++;
                    }
                    catch { }
                }
                // Leftover .part files are removed but are not counted in the result.
                string[] parts = Directory.GetFiles(dir, "*.part");
                for (int i = 0; i < parts.Length; i++) { try { File.Delete(parts[i]); } catch { } }
            }
            catch { }
            return n;
        }

        public static void Cleanup(Settings s)
        {
            try
            {
                string folder = s.SentDir();
                if (!Directory.Exists(folder)) return;
                // A negative KeepSentDays is treated as zero; with 7, every .env last written more
                // than 7 days ago is deleted.
                DateTime cutoff = DateTime.Now.AddDays(-Math.Max(0, s.KeepSentDays));
                DirectoryInfo di = new DirectoryInfo(folder);
                FileInfo[] files = di.GetFiles("*.env");
                for (int i = 0; i < files.Length; i++)
                {
                    // KeepSentDays of zero or less empties the sent folder completely.
                    if (s.KeepSentDays <= 0 || files[i].LastWriteTime < cutoff)
                    {
                        try { File.Delete(Path.ChangeExtension(files[i].FullName, ".eml")); files[i].Delete(); } catch { }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>Extrae información básica (asunto) de un mensaje MIME.</summary>
    public static class Mime
    {
        public static string GetSubject(byte[] data)
        {
            try
            {
                // Code page 28591 (ISO-8859-1) maps each byte to exactly one char, so string
                // offsets match byte offsets and GetBytes gives back the original bytes.
                Encoding latin1 = Encoding.GetEncoding(28591);
                // leer hasta el final de las cabeceras (limitado a 64 KB)
                int limit = Math.Min(data.Length, 65536);
                string head = latin1.GetString(data, 0, limit);
                // A blank line ends the header; if none is found, the whole chunk is searched.
                int end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0) head = head.Substring(0, end);
                string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 8 is the length of "Subject:".
                        string v = lines[i].Substring(8);
                        // Unfolds continuation lines that start with a space or tab, joined by one
                        // space: "Subject: Hello\r\n world" gives "Hello world".
                        while (i + 1 < lines.Length && lines[i + 1].Length > 0 && (lines[i + 1][0] == ' ' || lines[i + 1][0] == '\t'))
                        {
                            i++;
                            v = v + " " + lines[i].Trim();
                        }
                        v = v.Trim();
                        if (v.IndexOf("=?", StringComparison.Ordinal) < 0)
                        {
                            // Sin codificación MIME: interpretar los bytes como UTF-8
                            string s = Encoding.UTF8.GetString(latin1.GetBytes(v));
                            // U+FFFD appears when the bytes are not valid UTF-8, and then the
                            // ISO-8859-1 reading is kept; the bytes C3 A9 read as "é".
                            return s.IndexOf('�') < 0 ? s : v;
                        }
                        return Decode(v);
                    }
                }
            }
            catch { }
            // Returns an empty string when no Subject header is found or any step throws.
            return "";
        }

        private static string Decode(string s)
        {
            // quitar espacios entre secuencias codificadas consecutivas
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(\?=)\s+(=\?)", "$1$2");
            // Replaces each encoded-word =?charset?B|Q?text?= with its decoded text; a word that
            // fails to decode stays as written.
            return System.Text.RegularExpressions.Regex.Replace(s, @"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=",
                delegate(System.Text.RegularExpressions.Match m)
                {
                    try
                    {
                        string charset = m.Groups[1].Value;
                        int star = charset.IndexOf('*');
                        // Drops a language suffix after '*', so "utf-8*es" becomes "utf-8"; a
                        // leading '*' is left alone.
                        if (star > 0) charset = charset.Substring(0, star);
                        // Throws for an unknown charset, which falls back to the original token.
                        Encoding enc = Encoding.GetEncoding(charset);
                        byte[] bytes;
                        if (m.Groups[2].Value.ToUpperInvariant() == "B")
                            bytes = Convert.FromBase64String(m.Groups[3].Value);
                        else
                            bytes = DecodeQ(m.Groups[3].Value);
                        return enc.GetString(bytes);
                    }
                    catch { return m.Value; }
                });
        }

        private static byte[] DecodeQ(string q)
        {
            List<byte> o = new List<byte>();
            for (int i = 0; i < q.Length; i++)
            {
                char c = q[i];
                // Q encoding: '_' is a space, "=XX" is one byte with hex value XX, and any other
                // char keeps its low 8 bits. "caf=C3=A9" gives 63 61 66 C3 A9.
                if (c == '_') o.Add(0x20);
                else if (c == '=' && i + 2 < q.Length && Uri.IsHexDigit(q[i + 1]) && Uri.IsHexDigit(q[i + 2]))
                {
                    o.Add(Convert.ToByte(q.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else o.Add((byte)c);
            }
            return o.ToArray();
        }
    }
}
