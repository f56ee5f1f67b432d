/*
 * Holds electronic journal usage figures and module info; ST_EKU_MODULE_INFO creates Device up
 * front but leaves Eku at its type's default.
 */
namespace GmpSampleSim
{
    public class ST_MODULE_USAGE_INFO
    {
        public uint MapFreeArea;
        public uint MapUsedArea;
        public uint DataFreeArea;
        public uint DataUsedArea;
        public string szHardwareReference = "";
        public string szHardwareSerial = "";
    }

    public class ST_EKU_MODULE_INFO
    {
        public EKU_INFO_t Eku;
        public DEVICE_INFO_t Device = new DEVICE_INFO_t();
    }
}
