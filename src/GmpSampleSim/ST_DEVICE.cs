/*
 * Device-level records: echo, pairing request and answer, department, payment application and the
 * interface (link) settings. Strings start empty and name buffers are allocated up front.
 */
namespace GmpSampleSim
{
    public class ST_ECHO
    {
        public ushort ZNo;
        public ushort FisNo;
        public ulong Handle;
        public ST_CASHIER activeCashier;

        public ST_ECHO()
        {
            activeCashier = new ST_CASHIER();
        }
    }

    public class ST_GMP_PAIR
    {
        public string szExternalDeviceBrand;
        public string szExternalDeviceModel;
        public string szExternalDeviceSerialNumber;
        public string szEcrSerialNumber;
        public string szProcOrderNumber;
        public string szProcDate;
        public string szProcTime;

        public ST_GMP_PAIR()
        {
            szExternalDeviceBrand = "";
            szExternalDeviceModel = "";
            szExternalDeviceSerialNumber = "";
            szEcrSerialNumber = "";
            szProcOrderNumber = "";
            szProcDate = "";
            szProcTime = "";
        }
    }

    public class ST_GMP_PAIR_RESP
    {
        public string szEcrSerialNumber;
        public string szEcrBrand;
        public string szEcrModel;
        public string szVersionNumber;
        public string szHashExpireDate;

        public ST_GMP_PAIR_RESP()
        {
            szEcrSerialNumber = "";
            szEcrBrand = "";
            szEcrModel = "";
            szVersionNumber = "";
            szHashExpireDate = "";
        }
    }

    public class ST_DEPARTMENT
    {
        public string szDeptName;
        public byte u8TaxIndex;
        public byte bLuchVoucher;

        public ST_DEPARTMENT()
        {
            szDeptName = "";
        }
    }

    public class ST_PAYMENT_APPLICATION_INFO
    {
        public byte[] name;
        public ushort u16BKMId;
        public ushort u16AppId;
        public byte Priority;
        public byte Status;

        public ST_PAYMENT_APPLICATION_INFO()
        {
            name = new byte[24];
        }
    }

    public class ST_INTERFACE_XML_DATA
    {
        public int RetryCounter;
        public int IpRetryCount;
        public int AckTimeOut;
        public int CommTimeOut;
        public int InterCharacterTimeOut;
        public string PortName;
        public int BaudRate;
        public byte ByteSize;
        public byte fParity;
        public byte Parity;
        public byte StopBit;
        public byte IsTcpConnection;
        public string IP;
        public int Port;
        public byte IsTcpKeepAlive;
    }
}
