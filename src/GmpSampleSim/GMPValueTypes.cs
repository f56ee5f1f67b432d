/*
 * Holds the protocol's value types: bit flags for invoices and bank card results, small enums for
 * statuses, conditions, scenarios and invoice kinds, and structs for report totals, dates and
 * function parameters. The structs only carry data, and other code fills and reads them.
 */
using System;
using System.Runtime.InteropServices;
namespace GmpSampleSim {
#pragma warning disable 649

  public enum EInvoiceFlags : int {
    INVOICE_FLAG_IRSALIYE = 0x00000001,
  }

  /// <summary>
  /// Like several enums below, this one starts at 1, so default(EItemPromotionType), which is what
  /// an unset field holds, is 0 and matches no member.
  /// </summary>
  public enum EItemPromotionType : int {
    ITEM_PROMOTION_DISCOUNT = 1,
    ITEM_PROMOTION_INCREASE = 2,
  }

  public enum EItemOptions : int {
    ITEM_OPTION_TAX_EXCEPTION_TAXLESS = 0x1000,
    ITEM_TAX_EXCEPTION_VAT_INCLUDED_TO_PRICE = 0x1000,
    ITEM_TAX_EXCEPTION_VAT_NOT_INCLUDED_TO_PRICE = 0x8000,
  }

  public enum DiscountSubtypes : int {
    DICOUNT_SUBTYPE_BANKING_INDIRIM = 1,
    DICOUNT_SUBTYPE_RECEIPT_INDIRIM = 2,
    DICOUNT_SUBTYPE_BANKING_INDIRIM_MATRAHSIZ = 3,
    DICOUNT_SUBTYPE_VAS_INDIRIM = 4,
  }

  /// <summary>
  /// Each member is one bit within a single byte, and a byte is decoded by testing each mask with
  /// &amp;: 0x81 has IMP_APP_TRANS_INFO_FLAG_DEBIT_CARD (0x80) and
  /// IMP_APP_TRANS_INFO_FLAG_ONUS_CARD (0x01) set.
  /// </summary>
  public enum EBANK_APLICATION_TRANSACTION_FLAGS_BYTE_0_t : int {
    IMP_APP_TRANS_INFO_FLAG_DEBIT_CARD                      = 0x80,
    IMP_APP_TRANS_INFO_FLAG_INTERNATIONAL_CARD              = 0x40,
    IMP_APP_TRANS_INFO_FLAG_CARD_IN_CHIP_READER             = 0x20,
    IMP_APP_TRANS_INFO_FLAG_VALIDATOR_AKTARMA_ISLEM         = 0x10,
    IMP_APP_TRANS_INFO_FLAG_VALIDATOR_NO_CONNECTTION_FOR_SETTLEMENT = 0x08,
    IMP_APP_TRANS_INFO_FLAG_FALLBACK_TO_MAGSTIPE            = 0x04,
    IMP_APP_TRANS_INFO_FLAG_SALE_WITHOUT_CAMPAIGN           = 0x02,
    IMP_APP_TRANS_INFO_FLAG_ONUS_CARD                       = 0x01,
  }

  /// <summary>
  /// Read the same way as the first byte: 0x48 has IMP_APP_TRANS_INFO_FLAG_APPROVED (0x40) and
  /// IMP_APP_TRANS_INFO_FLAG_SIGNATURE_REQUIRED (0x08) set.
  /// </summary>
  public enum EBANK_APLICATION_TRANSACTION_FLAGS_BYTE_1_t : int {
    IMP_APP_TRANS_INFO_FLAG_APPROVED_OFFLINE                = 0x80,
    IMP_APP_TRANS_INFO_FLAG_APPROVED                        = 0x40,
    IMP_APP_TRANS_INFO_FLAG_TRANSACTION_VOIDED              = 0x20,
    IMP_APP_TRANS_INFO_FLAG_PIN_USED                        = 0x10,
    IMP_APP_TRANS_INFO_FLAG_SIGNATURE_REQUIRED              = 0x08,
    IMP_APP_TRANS_INFO_FLAG_NOT_PRINT_CARD_HOLDER_COPY      = 0x04,
    IMP_APP_TRANS_INFO_FLAG_NOT_PRINT_MERCHANT_COPY         = 0x02,
    IMP_APP_TRANS_INFO_FLAG_AMOUNT_FROM_ECR                 = 0x01,
  }

  /// <summary>
  /// Members take the implicit values 0 to 3 in declaration order, so reordering them changes their
  /// numbers.
  /// </summary>
  public enum EKU_STATUS_t {
    EKU_STATUS_VIRGIN = 0,
    EKU_STATUS_ACTIVE,
    EKU_STATUS_CLOSED,
    EKU_STATUS_UNDEFINED,
  }

  public enum EConditionIds : int {
    GMP3_CONTITION_ID_PAYMENT_TOTAL_AMOUNT = 1,
    /// <summary>
    /// Implicitly 2, one more than the explicit 1 above it.
    /// </summary>
    GMP3_CONTITION_ID_IS_TICKET_PAYMENT_COMPLETED,
  }

  public enum EConditionTest : int {
    EIsEqual = 0,
    EIsBigger,
    EIsEqualOrBigger,
    EIsSmaller,
    EIsEqualOrSmaller,
  }

  /// <summary>
  /// Pairs a condition id and a comparison kind with a 64-bit unsigned test value and two 16-bit
  /// fields named for the true and false results; nothing here evaluates the condition.
  /// </summary>
  public struct ST_CONDITIONAL_IF {
    public EConditionIds id;
    public EConditionTest eTestFormule;
    public UInt64 ui64TestValue;
    public UInt16 IfTrue_GOTO;
    public UInt16 IfFalse_GOTO;
  }
  
  /// <summary>
  /// These report structs keep counts and amounts as strings, so no numeric parsing or rounding
  /// happens at this level.
  /// </summary>
  public struct ST_BilgiFisi {
    public string Adedi;
    public string ToplamTutari;
  }
  
  public struct ST_KDV_Grubu {
    public string VergiToplamTutari;
    public string VergiOrani;
    public string VergiToplamKDV;
  }
  
  public struct ST_OKC_BelgeTipi {
    public string ToplamAdedi;
    public string KDV_Toplami;
    public string SatisTutariToplami;
  }
  
  public struct ST_Diger {
    public ST_OKC_BelgeTipi stFatura;
    public ST_OKC_BelgeTipi stSMM;
    public ST_OKC_BelgeTipi stGiderPusulasi;
    public ST_OKC_BelgeTipi stMM;
    public ST_OKC_BelgeTipi stBilet;
  }
  
  public struct ST_BilgiFisleri {
    public ST_BilgiFisi stSatis;
    public ST_BilgiFisi stIade;
    public ST_BilgiFisi stIptal;
    public ST_BilgiFisi stFiskalOlmayanSatisFisi;
  }
  
  public struct ST_OKC_Belge {
    public ST_OKC_BelgeTipi stOKCFisi;
    public ST_BilgiFisleri stBilgiFisleri;
    public ST_Diger stDiger;
  }

 /// <summary>
 /// These amounts are unsigned 64-bit and cannot be negative, unlike the signed Int64 totals in the
 /// structs that follow.
 /// </summary>
 public struct Z_trKarekod {
  public UInt64 cardAmount;
  public UInt64 fastAmount;
  public UInt64 mobileAmount;
  public UInt64 otherAmount;
 }
 
 public struct Z_sale {
  public UInt16 KoltukSayisi;
  public UInt16 reserved;
  public Int64 totalAmount;
  public Int64 totalTax;
 }

 public struct Z_invoice {
  public Int64 TotalAmount;
  public Int64 classicTotalAmount;
  public Int64 e_invoiceTotalAmount;
  public Int64 e_archiveTotalAmount;
  public Int64 creditTotalAmount;
  public Int64 cashTotalAmount;
 }

 public struct Z_invoiceSale {
  public UInt16 KoltukSayisi;
  public UInt16 reserved;
  public Int64 totalAmount;
  public Int64 totalTax;
 }

 public struct Z_refund {
  public UInt16 KoltukSayisi;
  public UInt16 reserved;
  public Int64 totalAmount;
  public Int64 totalTax;
 }
 
 /// <summary>
 /// DateTime is a plain UInt32, not a .NET DateTime, and ZNo and FNo are 16-bit, so they stop at
 /// 65535.
 /// </summary>
 public struct EKU_INI_CLS_t {
  public UInt32 DateTime;
  public UInt16 ZNo;
  public UInt16 FNo;
 }

  /// <summary>
  /// Fields run from year down to second, while ST_DATE below stores day, month, then year, so copy
  /// between the two by field name, not by position.
  /// </summary>
  public struct ST_DATE_TIME {
    public UInt16 year;   /* wyear */
    public Byte month;    /* nmon */
    public Byte day;      /* nday */
    public Byte hour;     /* nhour */
    public Byte minute;   /* nmin */
    public Byte second;   /* nsec */
  }

  public struct ST_PLU_GROUP_RECORD {
    public UInt32 groupId;
    public UInt32 groupFlag;
    public string name;
  }

  [Serializable]
  public struct ST_TAX_RATE {
    /// <summary>
    /// Marshals as a 2-byte unsigned value when the struct crosses into unmanaged code;
    /// Serializable allows binary serialization.
    /// </summary>
    [MarshalAs(UnmanagedType.U2)]
    public ushort taxRate;
  }

  public struct ST_DATE {
    public byte day;
    public byte month;
    public ushort year;
  }
  
  public struct ST_FUNCTION_PARAMETERS_PASSWORD {
#pragma warning disable 169
    public string supervisor;
    public string cashier;
  }
    
  public struct ST_FUNCTION_PARAMETERS_POINT {
    public UInt32 ZNo;
    public UInt32 FNo;
    public ST_DATE date;
    public ST_TIME time;
  }

  /// <summary>
  /// start and finish mark the two ends of a range by Z number, F number, date and time; the EKU
  /// number and the passwords are carried alongside them.
  /// </summary>
  public struct ST_FUNCTION_PARAMETERS {
    public UInt32 EKUNo;
    public ST_FUNCTION_PARAMETERS_PASSWORD Password;
    public ST_FUNCTION_PARAMETERS_POINT start;
    public ST_FUNCTION_PARAMETERS_POINT finish;
  }

  /// <summary>
  /// Like InvoiceType below, codes begin at 1, so a zero-initialized field holds no named scenario.
  /// </summary>
  public enum ScenarioCode
  {
    TicariFatura = 1,
    TemelFatura = 2,
    YolcuBeraberi = 3,
    Ihracat = 4,
    OzelFatura = 5,
    EArsiv = 6,
    TemelIrsaliye = 7,
    GiderMakbuzu = 8,
  }

  public enum InvoiceType
  {
    Satis = 1,
    Iade = 2,
    Tevkifat = 3,
    Istisna = 4,
    OzelMatrah = 5,
    IhracKayitli = 6,
    Sgk = 7,
    Sevk = 8
  }
  
  public enum ETypeOfMatrahsiz : int
  {
      /// <summary>
      /// Only the first member is explicit; the rest follow as 2 to 5.
      /// </summary>
      MATRAHSIZ_TYPE_ILAC                = 1,
      MATRAHSIZ_TYPE_MUAYANE,
      MATRAHSIZ_TYPE_MUAYANE_RECETE,
      MATRAHSIZ_TYPE_INVOICE_COLLECTION,
      MATRAHSIZ_TYPE_DIGER,
  }
  
#pragma warning restore 649
}
