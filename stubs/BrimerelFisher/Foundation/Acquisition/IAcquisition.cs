// Stand-in for the instrument platform's acquisition server interface.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// The acquisition server.
    /// </summary>
    public interface IAcquisition
    {
        bool SubmitSequence(string instrumentConfiguration, AcquisitionSequence sequence, AcquisitionPriority priority, bool isReprocess, CfrAuditData cfrAuditData);
    }
}
