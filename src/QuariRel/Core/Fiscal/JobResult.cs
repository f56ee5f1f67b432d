/*
 * What a job ended in, as reported to SelneNo and kept in the result store.
 */
using System.Collections.Generic;

namespace QuariRel.Core.Fiscal
{
    public sealed class JobResult
    {
        public string JobId { get; set; } = string.Empty;
        public JobOutcome Outcome { get; set; }
        public uint Code { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Document { get; set; } = string.Empty;
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public int EJNo { get; set; }
        public long Total { get; set; }
        public long Paid { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public List<ResultPayment> Payments { get; } = new List<ResultPayment>();
        public List<string> Notes { get; } = new List<string>();

        public static JobResult Fail(string jobId, uint code, string message, JobOutcome outcome)
        {
            return new JobResult { JobId = jobId, Code = code, Message = message, Outcome = outcome };
        }
    }

    public sealed class ResultPayment
    {
        public string Type { get; set; } = string.Empty;
        public long Amount { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }
}
