/*
 * Holds the relay's settings as public fields and stores them in config.ini under BaseDir as one
 * name=value line per field. Load and Save find fields by reflection, so every public field is
 * written and any line whose name matches a field is read back. Secret fields are encrypted with
 * machine-scope DPAPI plus a fixed entropy and kept as Base64. Load starts from the field defaults
 * and keeps a default whenever a line names no field or its value does not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace WorkspaceRelay
{
    // ---------------------------------------------------------------------
    //  Configuracion del relay (valores por defecto = los de la plantilla 0)
    // ---------------------------------------------------------------------
    public class Settings
    {
        public int Preset = 0;
        public string RemoteHost = "smtp.gmail.com";
        public int RemotePort = 587;
        public SecurityMode Security = SecurityMode.StartTls;
        public int AuthMode = 0;                // 0 = contrasena de aplicacion / por IP, 1 = OAuth 2.0
        public string RemoteUser = "";
        public string RemotePassword = "";
        public string OAuthClientId = "";
        public string OAuthClientSecret = "";
        public string OAuthRefreshToken = "";
        public string OAuthEmail = "";
        public string ForceSender = "";
        public string HeloName = "";
        public string ListenAddress = "0.0.0.0";
        public int ListenPort = 2525;
        public bool AllowRemote = false;
        public string AllowedIps = "";
        public int MaxSizeMB = 25;
        public string LocalUser = "";
        public string LocalPassword = "";
        public int CheckIntervalSeconds = 30;
        public int MaxAttempts = 12;
        public int KeepSentDays = 30;
        public bool ForwardOnReceive = true;
        /// <summary>
        /// Load sets this to BaseDir before reading the file; because DataDir is itself a field, a
        /// saved DataDir line then overrides it.
        /// </summary>
        public string DataDir = ConfigStore.BaseDir;

        public string QueueDir() { return Path.Combine(DataDir, "Cola"); }
        public string SentDir() { return Path.Combine(DataDir, "Enviados"); }
        public string FailedDir() { return Path.Combine(DataDir, "Fallidos"); }
        public string LogDir() { return Path.Combine(DataDir, "Logs"); }
    }

    /// <summary>
    /// Lee y guarda la configuracion (archivo clave=valor en la carpeta base). Las contrasenas,
    /// el Client Secret y el token de OAuth se guardan cifrados con DPAPI del equipo.
    /// </summary>
    public static class ConfigStore
    {
        public static string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WorkspaceRelay");
        private static readonly string[] Secrets = { "RemotePassword", "LocalPassword", "OAuthClientSecret", "OAuthRefreshToken" };
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalneRio.WorkspaceRelay");

        private static string FilePath() { return Path.Combine(BaseDir, "config.ini"); }

        public static void EnsureBase() { Directory.CreateDirectory(BaseDir); }

        public static Settings Load()
        {
            Settings s = new Settings();
            s.DataDir = BaseDir;
            if (!File.Exists(FilePath())) return s;
            foreach (string line in File.ReadAllLines(FilePath(), Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // eq <= 0 skips lines with no '=' or an empty name; only the first '=' splits, so
                // a value may itself contain '='.
                if (eq <= 0) continue;
                FieldInfo f = typeof(Settings).GetField(line.Substring(0, eq));
                if (f == null) continue;
                string v = line.Substring(eq + 1);
                try
                {
                    // An empty secret stays empty; anything else must be Base64 of DPAPI data made
                    // with this entropy on this machine, or Unprotect throws and the default
                    // stays.
                    if (Array.IndexOf(Secrets, f.Name) >= 0)
                        v = v.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            Convert.FromBase64String(v), Entropy, DataProtectionScope.LocalMachine));
                    // A bool is true only for exactly "1"; any other non-string, non-int type is
                    // taken as an enum and parsed from the name that Save writes.
                    if (f.FieldType == typeof(string)) f.SetValue(s, v);
                    else if (f.FieldType == typeof(int)) f.SetValue(s, int.Parse(v, CultureInfo.InvariantCulture));
                    else if (f.FieldType == typeof(bool)) f.SetValue(s, v == "1");
                    else f.SetValue(s, Enum.Parse(f.FieldType, v));
                }
                catch { }   // un valor ilegible deja el valor por defecto
            }
            return s;
        }

        public static void Save(Settings s)
        {
            EnsureBase();
            List<string> lines = new List<string>();
            foreach (FieldInfo f in typeof(Settings).GetFields())
            {
                object o = f.GetValue(s);
                // Booleans become 1/0 and numbers use the invariant culture so Load parses them
                // back the same way; a null string becomes empty.
                string v = o is bool ? ((bool)o ? "1" : "0") : Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
                if (Array.IndexOf(Secrets, f.Name) >= 0 && v.Length > 0)
                    v = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(v), Entropy, DataProtectionScope.LocalMachine));
                // Line breaks turn into spaces so a value cannot spill onto another line and be
                // read as a separate name=value pair.
                lines.Add(f.Name + "=" + v.Replace("\r", " ").Replace("\n", " "));
            }
            // Writing to a .part file first leaves the old config.ini intact if writing fails; the
            // old file is deleted before the move because File.Move does not overwrite.
            string tmp = FilePath() + ".part";
            File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
            if (File.Exists(FilePath())) File.Delete(FilePath());
            File.Move(tmp, FilePath());
        }
    }
}
