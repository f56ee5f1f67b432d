/*
 * Summarizes the previously printed receipt: flags, date, types, totals, counters, per-payment
 * details and one refundable payment. The constructor pre-fills stPayment with 24
 * ST_LAST_TRANS_PAYMENT entries and creates stReversePayment, so readers can index and assign into
 * them without creating objects first.
 */
using System;
using System.Collections.Generic;
namespace GmpSampleSim
{
    /// <summary>
    /// Iade edilebilir odeme icin ozet bilgi
    /// </summary>
    public class ST_LAST_TRANS_REVERSE_PAYMENT
    {
        public uint AmountTobeRefund;
        public ushort currencyOfRefundAmount;
        public ulong TypeOfRefund;
        public ushort BkmId;
        public string Rrn;
        public string AuthorizationNumber;
        public string TerminalId;
        public uint Batch;
        public uint Stan;
        public uint flags;

        public ST_LAST_TRANS_REVERSE_PAYMENT()
        {
            Rrn = "";
            AuthorizationNumber = "";
            TerminalId = "";
        }
    }

    /// <summary>
    /// Onceki yazilmis fisle ilgili bilgiler
    /// </summary>
    public class ST_LAST_TRANS_INFO
    {
        public uint Flags;
        /// <summary>
        /// Has no constructor value, so it starts null, unlike the reverse payment's strings.
        /// </summary>
        public string DateOfTransaction;
        public byte transactionFiscalType;
        public byte ticketType;
        public byte SourceType;
        public List<ST_LAST_TRANS_PAYMENT> stPayment;
        public ST_LAST_TRANS_REVERSE_PAYMENT stReversePayment;
        public ulong TotalReceiptAmount;
        public ulong TotalReceiptTax;
        public ushort ZNo;
        public ushort FNo;
        public ushort EkuNo;

        public ST_LAST_TRANS_INFO()
        {
            stPayment = new List<ST_LAST_TRANS_PAYMENT>();
            // So stPayment.Count is 24 whatever the receipt held, and entries beyond the used
            // payments are still present.
            for (int i = 0; i < 24; i++)
            {
                stPayment.Add(new ST_LAST_TRANS_PAYMENT());
            }

            stReversePayment = new ST_LAST_TRANS_REVERSE_PAYMENT();

        }
    }
}
