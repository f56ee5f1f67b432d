/*
 * Declares two small value structs, one for a file entry and one for a time of day, plus the
 * ordinal codes that identify device functions inside this assembly.
 */
namespace GmpSampleSim
{
  public struct ST_FILE
  {
    public string fileName;
    /// <summary>
    /// fileSize is a signed int, so it can hold negative values and stops at int.MaxValue.
    /// </summary>
    public int fileSize;
  }

  /// <summary>
  /// Each part is a byte, so any value from 0 to 255 fits; nothing here checks that hour stays
  /// below 24 or that minute and second stay below 60.
  /// </summary>
  public struct ST_TIME
  {
    public byte hour;
    public byte minute;
    public byte second;
  }

  /// <summary>
  /// Although some names contain BIT, the members are the consecutive ordinals 1 to 42, not masks:
  /// 3 | 1 is 3, so OR-ing two codes gives another code instead of a set. Because the enum is
  /// internal, only this assembly can see it.
  /// </summary>
  internal enum FunctionFlags : int
  {
    GMP_EXT_DEVICE_FUNC_BIT_PARAM_YUKLE = 1,
    GMP_EXT_DEVICE_FUNC_BIT_Z_RAPOR = 2,
    GMP_EXT_DEVICE_FUNC_BIT_X_RAPOR = 3,
    GMP_EXT_DEVICE_FUNC_BIT_MALI_RAPOR = 4,
    GMP_EXT_DEVICE_FUNC_BIT_EKU_RAPOR = 5,
    GMP_EXT_DEVICE_FUNC_BIT_MALI_KUMULATIF = 6,
    GMP_EXT_DEVICE_FUNC_BIT_Z_RAPOR_GONDER = 7,
    GMP_EXT_DEVICE_FUNC_BIT_KASIYER_SEC = 8,
    GMP_EXT_DEVICE_FUNC_BIT_KASIYER_LOGOUT = 9,
    GMP_EXT_DEVICE_FUNC_BIT_AVANS = 10,
    GMP_EXT_DEVICE_FUNC_BIT_ODEME = 11,
    GMP_EXT_DEVICE_FUNC_BIT_CEKMECE_ACMA = 12,
    GMP_EXT_DEVICE_FUNC_READ_CARD = 13,
    GMP_EXT_DEVICE_FUNC_GET_CARD_PUAN = 14,
    GMP_EXT_DEVICE_FUNC_BIT_BANKA_GUN_SONU = 15,
    GMP_EXT_DEVICE_FUNC_BIT_BANKA_PARAM_YUKLE = 16,
    GMP_EXT_DEVICE_FUNC_BANKA_IADE = 17,
    GMP_EXT_DEVICE_FUNC_GET_UNIQUE_ID_LIST = 18,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_SON_FIS_KOPYA = 19,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_SON_KOPYA = 20,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_IKI_Z_ARASI = 21,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_IKI_TARIH_ARASI = 22,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_FISTEN_FISE = 23,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_Z_KOPYA = 24,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_DETAIL = 25,
    GMP_EXT_DEVICE_FUNC_EKU_RAPOR_SUMMARY = 26,
    GMP_EXT_DEVICE_FUNC_CHANGE_RECEIPT_HEADER = 27,
    GMP_EXT_DEVICE_FUNC_BANKA_IPTAL = 28,
    GMP_EXT_DEVICE_FUNC_KASIYER_TANIMLA = 29,
    GMP_EXT_DEVICE_FUNC_TRANS_INQUERY = 30,
    GMP_EXT_DEVICE_FUNC_TRANS_STATUS = 31,
    GMP_EXT_DEVICE_FUNC_CREATE_UNIQUE_ID = 32,
    GMP_EXT_DEVICE_FUNC_LOAD_BACKGROUND_TO_FRONT = 33,
    GMP_EXT_DEVICE_FUNC_LOYALTY_IDENTIFICATION = 34,
    GMP_EXT_DEVICE_FUNC_GET_INVOICE_INFO = 35,
    GMP_EXT_DEVICE_FUNC_PAYMENT_VAS_IPTAL = 36,
    GMP_EXT_DEVICE_FUNC_CHECK_PAYMENT_STATUS = 37,
    GMP_EXT_DEVICE_FUNC_BIT_AYLIK_RAPOR_GONDER = 38,
    GMP_EXT_DEVICE_FUNC_NTP_CHECK = 39,
    GMP_EXT_DEVICE_FUNC_PAPER_EJECT = 40,
    GMP_EXT_DEVICE_FUNC_BIT_Z_RAPOR_GONDER_P16 = 41,
    GMP_EXT_DEVICE_FUNC_CUSTOMER_INQUIRY = 42,
  }
}
