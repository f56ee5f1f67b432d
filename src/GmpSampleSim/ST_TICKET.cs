/*
 * Ticket records: the header type, an item sale, a payment request, one received payment and the
 * ticket state the device returns after each step. Amounts are in kuruş; stPayment holds 24 slots,
 * of which numberOfPaymentsInThis are used.
 */
namespace GmpSampleSim
{
    public enum TTicketType : int
    {
        ttNormal = 0,
        ttEInvoice = 2,
        ttEArchive = 3,
    }

    public class ST_ITEM
    {
        public byte type;
        public byte subType;
        public byte deptIndex;
        public uint amount;
        public ushort currency;
        public uint count;
        public byte countPrecition;
        public byte unitType;
        public byte pluPriceIndex;
        public string name;
        public string barcode;

        public ST_ITEM()
        {
            name = "";
            barcode = "";
        }
    }

    public class ST_PAYMENT_REQUEST
    {
        public ulong typeOfPayment;
        public uint subtypeOfPayment;
        public uint payAmount;
        public ushort payAmountCurrencyCode;
        public byte numberOfinstallments;
        public ushort bankBkmId;
        public string paymentName;
        public string paymentInfo;
        public string BankPaymentUniqueId;

        public ST_PAYMENT_REQUEST()
        {
            paymentName = "";
            paymentInfo = "";
            BankPaymentUniqueId = "";
        }
    }

    public class ST_PAYMENT
    {
        public ulong typeOfPayment;
        public uint payAmount;
        public string paymentName;
        public string paymentInfo;

        public ST_PAYMENT()
        {
            paymentName = "";
            paymentInfo = "";
        }
    }

    public class ST_TICKET
    {
        public uint TransactionFlags;
        public byte ticketType;
        public ushort ZNo;
        public ushort FNo;
        public ushort EJNo;
        public uint TotalReceiptAmount;
        public uint TotalReceiptTax;
        public uint TotalReceiptPayment;
        public ushort totalNumberOfItems;
        public byte numberOfPaymentsInThis;
        public string szTicketDate;
        public string szTicketTime;
        public byte[] uniqueId;
        public string LastPaymentErrorCode;
        public string LastPaymentErrorMsg;
        public ST_PAYMENT[] stPayment;

        public ST_TICKET()
        {
            szTicketDate = "";
            szTicketTime = "";
            uniqueId = new byte[24];
            LastPaymentErrorCode = "";
            LastPaymentErrorMsg = "";
            stPayment = new ST_PAYMENT[24];
            for (int i = 0; i < stPayment.Length; i++)
                stPayment[i] = new ST_PAYMENT();
        }
    }
}
