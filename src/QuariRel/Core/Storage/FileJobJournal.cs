/*
 * Keeps the half-done job as one JSON file in the data folder, replaced whole on each save.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Storage
{
    public sealed class FileJobJournal : IJobJournal
    {
        private readonly string _path;

        public FileJobJournal(string dataDir)
        {
            _path = Path.Combine(dataDir, "yarim-is.json");
        }

        public JobProgress Load()
        {
            try
            {
                return File.Exists(_path) ? JsonConvert.DeserializeObject<JobProgress>(File.ReadAllText(_path, Encoding.UTF8)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Save(JobProgress progress)
        {
            WriteReplacing(_path, JsonConvert.SerializeObject(progress, Formatting.Indented));
        }

        public void Clear()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }

        /// <summary>Önce geçici dosyaya yazar; eski dosya ancak yeni içerik tamamen yazıldıktan sonra değişir.</summary>
        internal static void WriteReplacing(string path, string text)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, text, Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
                return;
            }
            File.Move(temp, path);
        }
    }
}
