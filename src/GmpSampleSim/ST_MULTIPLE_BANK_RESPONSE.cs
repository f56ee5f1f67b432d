/*
 * Pairs a bank id with a response code, both signed 16-bit values.
 */
using System;

namespace GmpSampleSim
{
    public class ST_MULTIPLE_BANK_RESPONSE
    {
        public Int16 bkmId;
        public Int16 rescode;
    };
}
