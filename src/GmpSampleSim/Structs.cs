/*
 * Plain data-holder classes with public fields and no methods beyond constructors, so every value
 * is set and read directly by callers. Some constructors replace null strings with "" or allocate
 * fixed-length arrays. ST_E_BELGE_CUSTOMER_INQUIRY is the only one that also fills its array with
 * objects. Elsewhere, nested object fields and array slots start null, and the caller must create
 * them before writing into them.
 */
using System;

namespace GmpSampleSim
{
    /// <summary>
    /// Three ushort fields with no constructor, so each starts at zero and can hold at most 65535.
    /// </summary>
    public class ST_CLOSE
    {
        public ushort EkuNo;
        public ushort ZNo;
        public ushort FisNo;
    }


    /// <summary>
    /// The constructor sets name to "", so a freshly built instance can be read or concatenated
    /// without a null check. The numeric fields stay zero.
    /// </summary>
    public class ST_BankSubPaymentInfo
    {
        public ushort type;
        public UInt32 amount;
        public string name;

        public ST_BankSubPaymentInfo()
        {
            name = "";
        }
    }

    /// <summary>
    /// lineLen is a byte (0 to 255) and is never derived from line.Length here, so the two values
    /// stay in step only if the caller sets both.
    /// </summary>
    public class ST_printerDataForOneLine
    {
        public UInt32 Flag;
        public byte lineLen;
        public string line;

        public ST_printerDataForOneLine()
        {
            line = "";
        }
    }

    public class ST_VATDetail
    {
        public UInt32 u32VAT;
        public UInt32 u32Amount;
        public UInt16 u16VATPercentage;

        /// <summary>
        /// Sets the same zeros the runtime already gives numeric fields, so a new instance always
        /// reads as all zero.
        /// </summary>
        public ST_VATDetail()
        {
            u32VAT = 0;
            u32Amount = 0;
            u16VATPercentage = 0;
        }
    }

    /// <summary>
    /// Unlike most totals in this file these are signed Int64, so they can hold negative values.
    /// They have no constructor and start at zero.
    /// </summary>
    public class Z_tax
    {
        public Int64 totalAmount;
        public Int64 totalTax;
        public ushort taxRate;
    }
    public class Z_cashier
    {
        public Int64 totalAmount;
        public Byte[] name;

        /// <summary>
        /// name is a raw 12-byte buffer that starts all zero, not a string. Callers copying text in
        /// must stay within 12 bytes or the array index throws.
        /// </summary>
        public Z_cashier()
        {
            name = new byte[12];
        }
    }

    /// <summary>
    /// No constructor, so sale, refund and invoiceSale are null on a new instance and must be
    /// assigned before their members are used.
    /// </summary>
    public class Z_cinema
    {
        public Z_sale sale;
        public Z_refund refund;
        public Z_invoiceSale invoiceSale;
    }

    public class Z_sectorData
    {
        public Z_cinema[] cinema;

        public Z_sectorData()
        {
            // Allocates eight slots, indices 0 to 7, each null until the caller stores a Z_cinema
            // in it.
            cinema = new Z_cinema[8];
        }
    }

    public class ST_ZReportP16_InfoTicketDetail
    {
        public UInt16 Count;
        public UInt64 CashAmount;
        public UInt64 CreditAmount;
        public UInt64 OtherAmount;
    }

    public class ST_ZReportP16_ECR_Document
    {
        public UInt16 TotalCount;
        public UInt64 TotalAmount;
        public UInt64 TaxAmount_1;
        public UInt64 TaxAmount_2;
        public UInt64 TaxAmount_3;
        public UInt64 TaxAmount_4;
        public UInt64 CashPayment;
        public UInt64 CreditPayment;
        public UInt64 OtherPayment;
    }
    public class ST_ZReportP16_PaymentInfo_Currency
    {
        public string CurrencyCode;
        public UInt16 Count;
        public UInt64 TotalAmount;
        public UInt64 TotalAmountInTL;
    }
    public class ST_ZReportP16_PaymentInfo
    {
        /// <summary>
        /// CurrencyCount is a separate int and is not tied to the array. The array always has six
        /// slots, whatever this field holds.
        /// </summary>
        public int CurrencyCount;
        public ST_ZReportP16_PaymentInfo_Currency[] currency;
        public ST_ZReportP16_PaymentInfo()
        {
            // The six slots start null. Each must be given an ST_ZReportP16_PaymentInfo_Currency
            // before its fields are written.
            currency = new ST_ZReportP16_PaymentInfo_Currency[6];
        }
    }
    
    public class ST_ZReportP16_VatTable
    {
        public UInt64 TotalAmount;
        public UInt16 Rate;
        public UInt64 TotalVat;
        public UInt64 TaxlessAmount;
    }

    public class ST_ZReportP16_Department
    {
        public string Name;
        public UInt64 TotalAmount;
        public UInt64 Count;
        public UInt16 VatRate;

        public ST_ZReportP16_Department()
        {
            Name = "";
        }
    }

    public class ST_ZReportP16_Cashier
    {
        public string Name;
        public UInt64 TotalAmount;

        public ST_ZReportP16_Cashier()
        {
            Name = "";
        }
    }

    public class ST_ZReportP16_MatrahsizPayment
    {
        public UInt64 CashAmount;
        public UInt64 CreditAmount;
        public UInt64 OtherAmount;
    }

    public class ST_ZReportP16_Matrahsiz
    {
        public UInt16 Count;
        public UInt64 TotalAmount;
        /// <summary>
        /// With no constructor, stPayment is null until the caller assigns it, even though the
        /// Count and TotalAmount fields are usable at once.
        /// </summary>
        public ST_ZReportP16_MatrahsizPayment stPayment;
    }
    
    public class ST_E_BELGE_CUSTOMER_INFO
    {
        public string szPKAlias;
        public string szName;
        public string szSurname;
        public string szVKNTCKN;
        public string szTaxOfficeName;
        public string szPhoneNumber;
        public string szMail;
        public string szWebsite;
        public string szCity;
        public string szDistrict;
        public string szStreetName;
        public string szBuildingName;
        public string szPostalZone;
        public string szBuildingNumber;
        public string szRegion;

        /// <summary>
        /// Every string field starts as "", so the whole record can be formatted or measured
        /// without null checks even when only a few fields are filled in.
        /// </summary>
        public ST_E_BELGE_CUSTOMER_INFO()
        {
            szPKAlias = "";
            szName = "";
            szSurname = "";
            szVKNTCKN = "";
            szTaxOfficeName = "";
            szPhoneNumber = "";
            szMail = "";
            szWebsite = "";
            szCity = "";
            szDistrict = "";
            szStreetName = "";
            szBuildingName = "";
            szPostalZone = "";
            szBuildingNumber = "";
            szRegion = "";
        }
    }

    public class ST_E_BELGE_ALIAS_INFO
    {
        public string szAlias;
        public string szName;
        public ST_E_BELGE_ALIAS_INFO()
        {
            szAlias = "";
            szName = "";
        }
    }

    public class ST_E_BELGE_CUSTOMER_INQUIRY
    {
        public int documentType;
        /// <summary>
        /// aliasCount is a byte kept apart from aliasInfos.Length, which is fixed at eight by the
        /// constructor.
        /// </summary>
        public byte aliasCount;
        public ST_E_BELGE_ALIAS_INFO[] aliasInfos;

        public ST_E_BELGE_CUSTOMER_INQUIRY()
        {
            documentType = 0;
            aliasCount = 0;
            aliasInfos = new ST_E_BELGE_ALIAS_INFO[8];
            // Each of the eight entries is created here, so aliasInfos[i].szAlias reads "" right
            // away instead of throwing.
            for (int i = 0; i < aliasInfos.Length; i++)
                aliasInfos[i] = new ST_E_BELGE_ALIAS_INFO();
        }
    }

    /// <summary>
    /// No constructor, so every string here starts null, unlike ST_E_BELGE_CUSTOMER_INFO, whose
    /// strings start as "".
    /// </summary>
    public class ST_E_BELGE_INFO_HEADER
    {
        public string szEttn;
        public string szIrsaliyeNo;
        public string szUrl;
        public string szImzaDegeri;
        public string szNot;
    }

    /// <summary>
    /// All amounts are unsigned uint, so none can go below zero.
    /// </summary>
    public class ST_E_INVOICE_INFO
    {
        public byte FaturaTipi;
        public byte ScenarioCode;
        public byte IsIrsaliye;
        public string szIrsaliyeNo;
        public string szIrsaliyeTarihi;
        public uint KdvHaricToplam;
        public uint HesaplananOtv;
        public uint HesaplananKdv;
        public uint VergiDahilToplam;
        public uint KdvTevkifatOrani;
        public uint TevkitEdilenKdvTutari;
        public uint OtvTevkifatOrani;
        public uint TevkitEdilenOtvTutari;
        public uint TevkifatHaricToplam;

    }

    public class ST_E_IRSALIYE_INFO
    {
        public byte Senaryo;
        public byte IrsaliyeTipi;
        public string szSevkTarihi;
        public string szSevkAdresi;
        public string szSurucuAdi;
        public string szSurucuTcknVkn;
        public string szPlakaNo;
    }

    public class ST_E_SMM_INFO
    {
        public ushort StopajOrani;
        public ushort TevkifatOrani;
        public uint BrutTutar;
        public uint ToplamStopaj;
        public uint NetUcretToplami;
        public uint KdvToplam;
        public uint TevkifatToplam;
        public uint TahsilEdilenToplamKdv;
        public uint NetToplam;
    }

    public class ST_E_GIDER_PUSULASI_INFO
    {
        public byte ScenarioCode;
        public byte GiderPusulasiTipi;
        public ushort StopajOrani;
        public string szIliskiliBelgeEttn;
        public string szIliskiliBelgeBelgeNo;
        public string szIliskiliBelgeTarihi;
        public uint BrutUcretToplami;
        public uint NetToplam;
        public uint ToplamStopaj;
    }
    
    public class ST_E_BELGE_INFO
    {
        public ST_E_BELGE_CUSTOMER_INFO stCustomerInfo;
        public ST_E_BELGE_INFO_HEADER stHeader;
        public ST_E_INVOICE_INFO stEInvoiceInfo;
        public ST_E_IRSALIYE_INFO stEIrsaliye;
        public ST_E_SMM_INFO stESMM;
        public ST_E_GIDER_PUSULASI_INFO stEGiderPusulasi;

        /// <summary>
        /// Each sub-part starts null explicitly. A caller must create every section it intends to
        /// fill, for example stHeader = new ST_E_BELGE_INFO_HEADER(), before setting its fields;
        /// otherwise the write throws NullReferenceException. Sections left null stay null.
        /// </summary>
        public ST_E_BELGE_INFO()
        {
            stCustomerInfo = null;
            stHeader = null;
            stEInvoiceInfo = null;
            stEIrsaliye = null;
            stESMM = null;
            stEGiderPusulasi = null;
        }
    }

}
