/*
 * Declares an empty public class ImplAcquisitionSink with no members.
 */
namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition
{
    public class ImplAcquisitionSink
    {
    }
}
