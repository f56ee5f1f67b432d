/*
 * The plain data the runner and the device wrapper pass between them: what the device reports
 * about itself, its tables and its open ticket, and what the runner asks it to print or collect.
 */
using System.Collections.Generic;
using GmpSampleSim;

namespace QuariRel.Core.Fiscal
{
    public sealed class EchoInfo
    {
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public ulong OpenHandle { get; set; }
        public string ActiveCashier { get; set; } = string.Empty;
    }

    public sealed class DeviceIdentity
    {
        public string Serial { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        /// <summary>yyyyMMdd</summary>
        public string HashExpireDate { get; set; } = string.Empty;
    }

    public sealed class DeviceDepartment
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public int TaxIndex { get; set; }
        public bool MealVoucher { get; set; }
    }

    public sealed class PaymentApp
    {
        public string Name { get; set; } = string.Empty;
        public int BkmId { get; set; }
        public int AppId { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
    }

    public sealed class EInvoiceCustomer
    {
        public string Alias { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string TaxNo { get; set; } = string.Empty;
        public string TaxOffice { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string BuildingNumber { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
    }

    public sealed class DeviceTicketPayment
    {
        public int Index { get; set; }
        public ulong Type { get; set; }
        public uint Amount { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }

    /// <summary>Cihazdaki açık fişin durumu.</summary>
    public sealed class DeviceTicket
    {
        public uint TransactionFlags { get; set; }
        public int TicketType { get; set; }
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public int EJNo { get; set; }
        public uint TotalAmount { get; set; }
        public uint TotalTax { get; set; }
        public uint TotalPayment { get; set; }
        public int ItemCount { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public string LastPaymentError { get; set; } = string.Empty;
        public List<DeviceTicketPayment> Payments { get; } = new List<DeviceTicketPayment>();

        public bool HeaderPrinted => Has(ETransactionFlags.FLG_XTRANS_TICKET_HEADER_PRINTED);
        public bool TotalsPrinted => Has(ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED);
        public bool BeforeMfPrinted => Has(ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED);
        public bool MfPrinted => Has(ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_MF_PRINTED);

        /// <summary>Ödenmesi kalan tutar; fazla ödemede 0.</summary>
        public uint Remaining => TotalPayment >= TotalAmount ? 0u : TotalAmount - TotalPayment;

        private bool Has(ETransactionFlags flag) => (TransactionFlags & (uint)flag) != 0;
    }

    public sealed class DeviceItem
    {
        public string Name { get; set; } = string.Empty;
        public int DepartmentIndex { get; set; }
        /// <summary>Birim fiyat, kuruş.</summary>
        public uint UnitAmount { get; set; }
        /// <summary>Miktar = Count / 10^CountPrecision.</summary>
        public uint Count { get; set; }
        public byte CountPrecision { get; set; }
    }

    public sealed class DevicePayment
    {
        public DevicePaymentKind Kind { get; set; }
        public uint Amount { get; set; }
        public string Label { get; set; } = string.Empty;
        public ulong DeviceType { get; set; }
        public int AppId { get; set; }
        public uint Subtype { get; set; }
        public string UniqueId { get; set; } = string.Empty;
    }

    /// <summary>Bir işin cihaza gidecek hali: departmanı seçilmiş kalemler ve indirimler.</summary>
    public sealed class JobPlan
    {
        public List<DeviceItem> Items { get; } = new List<DeviceItem>();
        /// <summary>Kalem başına indirim, kuruş (Items ile aynı sırada).</summary>
        public List<long> Discounts { get; } = new List<long>();
        public long Total { get; set; }
        public long ReceiptDiscount { get; set; }
    }
}
