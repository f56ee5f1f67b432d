/*
 * One database column value with a type code; typeOfData starts 0 and data null.
 */
namespace GmpSampleSim
{
    public class ST_DATABASE_COLOMN
    {
        public int typeOfData;
        public string data;
    }
}
