/*
 * Activity codes in 32 slots, all null until filled; NaceCount starts at zero.
 */
namespace GmpSampleSim
{
    public class ST_NACE_INFO
    {
        public byte NaceCount;
        public string[] NaceList;

        public ST_NACE_INFO()
        {
            NaceList = new string[32];
        }
    }
}
