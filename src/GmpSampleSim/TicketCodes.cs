/*
 * Defines the protocol codes a ticket carries: its fiscal type, a set of per-transaction flag
 * bits, and the unit in which an item's quantity is measured. These are plain values that other
 * code passes through.
 */
namespace GmpSampleSim {
    public enum ETransactionFiscalType : int {
        TRANSACTION_FISCAL_TYPE_SALE = 0,
        TRANSACTION_FISCAL_TYPE_REFUND = 1,
        TRANSACTION_FISCAL_TYPE_VOID = 2,
        TRANSACTION_FISCAL_TYPE_NON_FISCAL_SALE = 3,
        TRANSACTION_FISCAL_TYPE_INFO = 4,
    }

    /// <summary>
    /// Each member is a single bit, so flags combine with | and are tested with &amp;:
    /// FLG_XTRANS_GMP3 | FLG_XTRANS_INVOICE_PARAMETERS_SET is 2 + 32768 = 32770, and (value &amp;
    /// FLG_XTRANS_GMP3) != 0 detects the first. Bits 0, 3–7, 10, 11 and 16 have no name here.
    /// </summary>
    public enum ETransactionFlags : int {
        FLG_XTRANS_GMP3 = (1 << 1),
        FLG_XTRANS_FROM_FILE = (1 << 2),
        FLG_XTRANS_TAXFREE_PARAMETERS_SET = (1 << 8),
        FLG_XTRANS_TICKETTING_EXISTS = (1 << 9),
        FLG_XTRANS_FULL_RCPT_CANCEL = (1 << 12),
        FLG_XTRANS_NONEY_COLLECTION_EXISTS = (1 << 13),
        FLG_XTRANS_TAXLESS_ITEM_EXISTS = (1 << 14),
        FLG_XTRANS_INVOICE_PARAMETERS_SET = (1 << 15),
        FLG_XTRANS_TICKET_HEADER_PRINTED = (1 << 17),
        FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED = (1 << 18),
        FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED = (1 << 19),
        FLG_XTRANS_TICKET_FOOTER_MF_PRINTED = (1 << 20),
        FLG_XTRANS_ONLINE_INVOICE_PARAMETERS_SET = (1 << 21),
    }

    /// <summary>
    /// Codes come in separate blocks (0x1–0x4, 0xB–0xE, 0x1F–0x25, 0x33–0x3E, 0x47–0x53,
    /// 0x5B–0x64), so casting an int that falls in a gap, such as 5, gives a value with no member,
    /// which Enum.IsDefined detects. ITEM_NONE is 0, and an unset field holds it.
    /// </summary>
    public enum EItemUnitTypes : int {
        ITEM_NONE = 0x0,
        ITEM_NUMBER = 0x1,
        ITEM_KILOGRAM = 0x2,
        ITEM_GRAM = 0x3,
        ITEM_LITRE = 0x4,
        ITEM_DUZINE = 0xB,
        ITEM_DEMET = 0xC,
        ITEM_KASA = 0xD,
        ITEM_BAG = 0xE,
        ITEM_MILIGRAM = 0x1F,
        ITEM_TON = 0x20,
        ITEM_ONS = 0x21,
        ITEM_DESIGRAM = 0x22,
        ITEM_SANTIGRAM = 0x23,
        ITEM_POUND = 0x24,
        ITEM_KENTAL = 0x25,
        ITEM_METRE = 0x33,
        ITEM_SANTIMETRE = 0x34,
        ITEM_MILIMETRE = 0x35,
        ITEM_DEKAMETRE = 0x36,
        ITEM_HEKTAMETRE = 0x37,
        ITEM_KILOMETRE = 0x38,
        ITEM_DESIMETRE = 0x39,
        ITEM_MIKRON = 0x3A,
        ITEM_INC = 0x3B,
        ITEM_FOOT = 0x3C,
        ITEM_YARD = 0x3D,
        ITEM_MIL = 0x3E,
        ITEM_METREKUP = 0x47,
        ITEM_DESIMETREKUP = 0x48,
        ITEM_SANTIMETREKUP = 0x49,
        ITEM_MILIMETREKUP = 0x4A,
        ITEM_DEKALITRE = 0x4B,
        ITEM_HEKTOLITRE = 0x4C,
        ITEM_KILOLITRE = 0x4D,
        ITEM_DESILITRE = 0x4E,
        ITEM_SANTILITRE = 0x4F,
        ITEM_MILILITRE = 0x50,
        ITEM_INCKUP = 0x51,
        ITEM_GALLON = 0x52,
        ITEM_BUSHEL = 0x53,
        ITEM_METREKARE = 0x5B,
        ITEM_DEKAMETREKARE = 0x5C,
        ITEM_AR = 0x5D,
        ITEM_KILOMETREKARE = 0x5E,
        ITEM_DESIMETREKARE = 0x5F,
        ITEM_SANTIMETREKARE = 0x60,
        ITEM_MILIMETREKARE = 0x61,
        ITEM_DONUM = 0x62,
        ITEM_HEKTAR = 0x63,
        ITEM_INCKARE = 0x64,
    }
}
