/*
 * Holds a user message with flag and length; message starts empty, and len is not computed from
 * it.
 */
using System;
namespace GmpSampleSim
{
    public class ST_USER_MESSAGE
    {
        public uint flag;
        public ushort len;
        public String message;

        public ST_USER_MESSAGE()
        {
            message = "";
        }
    }
}
