// Stand-in for the client of the acquisition web service: its clients read and change the in-process
// acquisition server instead of calling the service at the given address.
namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    /// <summary>
    /// Makes the clients of the acquisition web service.
    /// </summary>
    public class ServiceClientHelper
    {
        public ServiceClientHelper(string serviceUri)
        {
        }

        public ISystemMonitorClient GetSystemMonitorClient()
        {
            return new SystemMonitorClient();
        }

        public ISequenceDataClient GetSequenceDataClient()
        {
            return new SequenceDataClient();
        }

        public IExperimentClient GetExperimentClient()
        {
            return new ExperimentClient();
        }
    }
}
