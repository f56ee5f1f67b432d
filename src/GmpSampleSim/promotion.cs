/*
 * Describes one promotion; ticketMsg starts empty rather than null.
 */
namespace GmpSampleSim
{
	public class promotion
	{
		public byte type;
		public int amount;
		public string ticketMsg;

        public promotion()
        {
            ticketMsg = "";
        }
	}
}
