/*
 * The program's log: one file a day in its folder, a time-stamped line per message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace QuariRel.Core.Util
{
    public sealed class FileLog
    {
        private readonly string _dir;
        private readonly object _lock = new object();

        public FileLog(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
        }

        public void Write(string message)
        {
            var now = DateTime.Now;
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(_dir, now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>En yeni günlük dosyasının son satırları.</summary>
        public string Tail(int lines)
        {
            lock (_lock)
            {
                var newest = Directory.GetFiles(_dir, "*.log").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
                if (newest == null) return string.Empty;
                var all = File.ReadAllLines(newest, Encoding.UTF8);
                return string.Join(Environment.NewLine, all.Skip(Math.Max(0, all.Length - lines)));
            }
        }
    }
}
