// Stand-in for the instrument platform's audit data of a submission.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// Who submitted a sequence, where and from which application.
    /// </summary>
    public class CfrAuditData
    {
        public CfrAuditData(string accountName, string userName, string machineName, string applicationName, string datasetName, string comment)
        {
        }
    }
}
