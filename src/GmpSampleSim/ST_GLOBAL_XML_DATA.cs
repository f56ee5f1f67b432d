/*
 * Holds three global settings; with no constructor, LogPath starts null and numbers zero.
 */
namespace GmpSampleSim
{
    public class ST_GLOBAL_XML_DATA
    {
        public byte IsCheckStructVersion;
		public int LogFileSize;
		public string LogPath;
    }
}
