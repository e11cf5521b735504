using System;
using System.IO;
using System.Text;

namespace WorkspaceRelay
{
    /// <summary>Lectura por lineas (CRLF o LF) y escritura sobre un Stream de red.</summary>
    public class LineStream
    {
        public readonly Stream Inner;
        private readonly byte[] buf = new byte[8192];
        private int pos, len;

        public LineStream(Stream s) { Inner = s; }

        /// <summary>Una linea sin su fin de linea; null al terminar el flujo.</summary>
        public byte[] ReadLineBytes(int max)
        {
            MemoryStream line = new MemoryStream();
            while (true)
            {
                if (pos == len)
                {
                    len = Inner.Read(buf, 0, buf.Length);
                    pos = 0;
                    if (len <= 0) { len = 0; return line.Length > 0 ? line.ToArray() : null; }
                }
                int lf = Array.IndexOf(buf, (byte)10, pos, len - pos);
                int end = lf < 0 ? len : lf;
                line.Write(buf, pos, end - pos);
                pos = lf < 0 ? len : lf + 1;
                if (line.Length > max + 1) throw new IOException("Linea demasiado larga.");
                if (lf >= 0) break;
            }
            byte[] d = line.ToArray();
            if (d.Length > 0 && d[d.Length - 1] == 13) Array.Resize(ref d, d.Length - 1);
            if (d.Length > max) throw new IOException("Linea demasiado larga.");
            return d;
        }

        public string ReadLine(int max)
        {
            byte[] d = ReadLineBytes(max);
            return d == null ? null : Encoding.UTF8.GetString(d);
        }

        public void Write(string s) { WriteBytes(Encoding.UTF8.GetBytes(s)); }

        public void WriteBytes(byte[] data)
        {
            Inner.Write(data, 0, data.Length);
            Inner.Flush();
        }
    }
}
