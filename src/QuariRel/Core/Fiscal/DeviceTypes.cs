/*
 * Two small enums, one for the ticket kinds a device can open and one for the outcome a job phase
 * ends in; Sale and Done are the zero defaults.
 */
namespace QuariRel.Core.Fiscal
{
    /// <summary>Kind of outgoing ticket.</summary>
    public enum TicketKind
    {
        Sale,
        EArchive,
        EInvoice
    }

    /// <summary>Terminal classification of a job phase.</summary>
    public enum JobOutcome
    {
        Done,
        Failed,
        Interrupted,
        NeedsAttention
    }
}
