/*
 * Allowed VAT rates in eight fixed slots; KdvCount starts at zero, set separately.
 */
namespace GmpSampleSim
{
    public class ST_ALLOWED_KDV_INFO
    {
        public byte KdvCount;
        public ushort[] KdvList;

        public ST_ALLOWED_KDV_INFO()
        {
            KdvList = new ushort[8];
        }
    }
}
