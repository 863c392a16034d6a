// Stand-in for the acquisition web service's experiment client, over the in-process acquisition server.
using System;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    /// <summary>
    /// Run control of the acquisition server: Idle, Running and Paused.
    /// </summary>
    internal class ExperimentClient : IExperimentClient
    {
        public Task<bool> StartRunExperimentAcqService()
        {
            lock (AcquisitionServer.Queue)
            {
                if (AcquisitionServer.Queue.Count == 0)
                {
                    return Task.FromResult(false);
                }

                AcquisitionServer.RunState = AcquisitionServer.Running;
                return Task.FromResult(true);
            }
        }

        public Task<bool> StopRunExperimentAcqService()
        {
            AcquisitionServer.RunState = AcquisitionServer.Idle;
            return Task.FromResult(true);
        }

        public bool PauseExperimentAcqService()
        {
            return ChangeRunState(AcquisitionServer.Running, AcquisitionServer.Paused);
        }

        public bool ResumeExperimentAcqService()
        {
            return ChangeRunState(AcquisitionServer.Paused, AcquisitionServer.Running);
        }

        public bool IsPausedExperimentAcqService()
        {
            return AcquisitionServer.RunState == AcquisitionServer.Paused;
        }

        public RunStateModelInfo GetExperimentAcqRunStateInfo()
        {
            lock (AcquisitionServer.Queue)
            {
                var running = AcquisitionServer.RunState == AcquisitionServer.Idle ? null : AcquisitionServer.Queue.FirstOrDefault();
                return new RunStateModelInfo { RunState = AcquisitionServer.RunState, SequenceId = running?.Id ?? Guid.Empty };
            }
        }

        private static bool ChangeRunState(string from, string to)
        {
            lock (AcquisitionServer.Queue)
            {
                if (AcquisitionServer.RunState != from)
                {
                    return false;
                }

                AcquisitionServer.RunState = to;
                return true;
            }
        }
    }
}
