/*
 * Declares the store that a job runner uses to read, write and reset its progress record.
 */
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Storage
{
    /// <summary>Persists the fiscal job progress and returns it whole on load.</summary>
    public interface IJobJournal
    {
        JobProgress Load();
        void Save(JobProgress progress);
        void Clear();
    }
}
