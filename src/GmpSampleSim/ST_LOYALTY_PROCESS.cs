/*
 * Carries one loyalty request; the constructor starts it with an empty customer id and a
 * zero-filled 512-byte LoyaltyData buffer.
 */
using System;
namespace GmpSampleSim
{
	public class ST_LOYALTY_PROCESS
	{
		public ushort AppId;
        public ushort ServiceId;
        public string CustomerId;
        public ushort Command;
        public ushort Version;
        public byte[] LoyaltyData;
        public ushort LoyaltyDataLen;

        public ST_LOYALTY_PROCESS()
        {
            CustomerId = "";
            LoyaltyData = new byte[512];
        }
	}
}
