// Stand-in for the acquisition web service's experiment client interface.
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;

namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    public interface IExperimentClient
    {
        Task<bool> StartRunExperimentAcqService();

        Task<bool> StopRunExperimentAcqService();

        bool PauseExperimentAcqService();

        bool ResumeExperimentAcqService();

        bool IsPausedExperimentAcqService();

        RunStateModelInfo GetExperimentAcqRunStateInfo();
    }
}
