// Stand-in for the instrument platform's bracket type of a sequence.
namespace BrimerelFisher.Foundation.Acquisition
{
    public enum BracketType
    {
        None,
        Open
    }
}
