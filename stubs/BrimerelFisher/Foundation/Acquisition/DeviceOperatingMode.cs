// Stand-in for the instrument platform's device operating mode.
namespace BrimerelFisher.Foundation.Acquisition
{
    public enum DeviceOperatingMode
    {
        On,
        StandBy,
        Off
    }
}
