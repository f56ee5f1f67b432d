/*
 * Placeholder records for EKU / device info and a last-receipt payment; they carry no fields yet.
 */
namespace GmpSampleSim
{
    public struct EKU_INFO_t
    {
    }

    public struct DEVICE_INFO_t
    {
    }

    public class ST_LAST_TRANS_PAYMENT
    {
    }
}
