/*
 * The journal record of a job on its way through the device, enough to resume it after a restart.
 */
using System;

namespace QuariRel.Core.Jobs
{
    public sealed class JobProgress
    {
        public string JobId { get; set; } = string.Empty;
        public string JobJson { get; set; } = string.Empty;
        public string Step { get; set; } = string.Empty;
        public DateTime StartedUtc { get; set; }
        public ulong Handle { get; set; }
        public int ItemsSent { get; set; }
        public int PaymentsDone { get; set; }
    }
}
