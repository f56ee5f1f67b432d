/*
 * Lists the codes for requesting device information records, plus two plain value structs for
 * memory and integrity results that have no behaviour of their own.
 */
namespace GmpSampleSim {
   public enum EInfo : int {
     TLV_FUNC_INFO_DEVICE = 61200,
     TLV_FUNC_INFO_FISCAL = 61201,
     TLV_FUNC_INFO_FRAM = 61202,
     TLV_FUNC_INFO_DB = 61203,
     TLV_FUNC_INFO_DAILY = 61204,
     TLV_FUNC_INFO_EVENT = 61205,
     TLV_FUNC_INFO_EKU = 61206,
   }

   public struct MEMORY_INFO_t
#pragma warning restore 649
   {
     /// <summary>
     /// ID is an array, which is a reference type, so a copy of the struct shares the same byte
     /// array.
     /// </summary>
     public byte[] ID;
     public ushort Size;
   }

   public struct FISCAL_INTEGRITY_t
#pragma warning restore 649
   {
     public byte Fiscal;
     public byte Event;
     public byte Daily;
     public byte RFU;
   }
}
