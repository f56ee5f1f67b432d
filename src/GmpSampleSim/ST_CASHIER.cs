/*
 * Describes one cashier by index, flags and name; name starts empty, not null.
 */
namespace GmpSampleSim
{
	public class ST_CASHIER
    {
        public ushort index;
        public uint flags;
        public string name;

        public ST_CASHIER()
        {
            name = "";
        }
    }
}
