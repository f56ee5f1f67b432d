/*
 * Defines the device operations the runner calls: each returns a uint result code, passes data
 * back through out parameters, and Describe turns a code into text. Ticket operations share the
 * handle obtained from Start or GetCurrentHandle, and ReadTaxRates reports a 20% rate as 2000.
 * Members are declared in the order a ticket moves from start to close, but the interface enforces
 * no order.
 */
using System.Collections.Generic;
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Fiscal
{
    /// <summary>Payment method class independent of connection/device specifics.</summary>
    public enum DevicePaymentKind { Cash, BankCard, MealVoucher, Other }

    /// <summary>Fiscal abstraction over the device driver.</summary>
    public interface IFiscalDevice
    {
        // ---------------- link / capabilities ----------------

        uint Echo(out EchoInfo echo);

        uint Pair(out DeviceIdentity identity);

        /// <summary>KDV rates of the device, percent × 100.</summary>
        uint ReadTaxRates(out List<int> taxRatesX100);

        uint ReadDepartments(out List<DeviceDepartment> departments);

        uint ReadBankApps(out List<PaymentApp> apps);

        uint ReadMealApps(out List<PaymentApp> apps);

        uint CustomerAliases(string taxNo, out List<string> aliases);

        // ---------------- ticket lifecycle ----------------

        uint GetCurrentHandle(out ulong handle);

        uint Start(out ulong handle);

        uint SetOptions(ulong handle);

        uint SetEInvoice(ulong handle, TicketKind kind, EInvoiceCustomer customer, out DeviceTicket ticket);

        uint TicketHeader(ulong handle, TicketKind kind);

        // ---------------- sale ----------------

        uint ItemSale(ulong handle, DeviceItem item, out DeviceTicket ticket);

        uint ItemDiscount(ulong handle, int itemIndex, uint amount, string text, out DeviceTicket ticket);

        uint Payment(ulong handle, DevicePayment payment, out DeviceTicket ticket);

        uint VoidPayment(ulong handle, int paymentIndex, out DeviceTicket ticket);

        uint VoidAll(ulong handle, out DeviceTicket ticket);

        uint PrintTotalsAndPayments(ulong handle);

        uint PrintBeforeMF(ulong handle);

        uint PrintUserMessages(ulong handle, IList<string> lines, out DeviceTicket ticket);

        /// <summary>
        /// RunnerOptions holds PrintMfTimeoutMs and PrintMfCardTimeoutMs, both in milliseconds like
        /// this parameter.
        /// </summary>
        uint PrintMF(ulong handle, int timeoutMs);

        uint Close(ulong handle, out int zNo, out int fNo, out int ejNo);

        uint GetTicket(ulong handle, out DeviceTicket ticket);

        /// <summary>Translates a driver code to its human text.</summary>
        string Describe(uint code);
    }
}
