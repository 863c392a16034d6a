// Stand-in for the instrument platform's sequence priority.
namespace BrimerelFisher.Foundation.Acquisition
{
    public enum AcquisitionPriority
    {
        Normal,
        High
    }
}
