/*
 * Keeps each job's result as JSON in the data folder, newest last, until SelneNo has it, so a job
 * that comes again is answered from here instead of being printed twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using QuariRel.Core.Fiscal;

namespace QuariRel.Core.Storage
{
    public sealed class ResultStore
    {
        private const int MaxEntries = 500;

        private readonly string _path;
        private readonly object _lock = new object();
        private readonly List<Entry> _entries;

        public ResultStore(string dataDir)
        {
            _path = Path.Combine(dataDir, "sonuclar.json");
            try
            {
                _entries = File.Exists(_path) ? JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(_path, Encoding.UTF8)) : null;
            }
            catch (Exception)
            {
                _entries = null;
            }
            _entries ??= new List<Entry>();
        }

        /// <summary>Sonucu bildirilmemiş olarak ekler; aynı işin önceki sonucu yerine geçer.</summary>
        public void Add(JobResult result)
        {
            lock (_lock)
            {
                _entries.RemoveAll(e => e.Result.JobId == result.JobId);
                _entries.Add(new Entry { Result = result });
                if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
                Save();
            }
        }

        /// <summary>İşin kesin sonucu (yarıda kalan değil); yoksa null.</summary>
        public JobResult Find(string jobId)
        {
            lock (_lock)
                return _entries.LastOrDefault(e => e.Result.JobId == jobId && e.Result.Outcome != JobOutcome.Interrupted)?.Result;
        }

        public void MarkReported(string jobId)
        {
            lock (_lock)
            {
                foreach (var entry in _entries.Where(e => e.Result.JobId == jobId)) entry.Reported = true;
                Save();
            }
        }

        public List<JobResult> Unreported()
        {
            lock (_lock)
                return _entries.Where(e => !e.Reported).Select(e => e.Result).ToList();
        }

        /// <summary>En yeni önce.</summary>
        public List<JobResult> Recent(int count)
        {
            lock (_lock)
                return _entries.AsEnumerable().Reverse().Take(count).Select(e => e.Result).ToList();
        }

        private void Save()
        {
            FileJobJournal.WriteReplacing(_path, JsonConvert.SerializeObject(_entries, Formatting.Indented));
        }

        private sealed class Entry
        {
            public JobResult Result { get; set; }
            public bool Reported { get; set; }
        }
    }
}
