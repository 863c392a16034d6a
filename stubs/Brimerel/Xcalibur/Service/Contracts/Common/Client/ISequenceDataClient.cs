// Stand-in for the acquisition web service's sequence data client interface.
using System;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.SequenceData.Models;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    public interface ISequenceDataClient
    {
        Task<Guid[]> GetSequenceQueue();

        AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId);

        Task<SampleInformationModel> GetSample(Guid sequenceId, Guid sampleId);

        bool RemoveSequence(Guid sequenceId);

        void RemoveSample(Guid sequenceId, Guid sampleId);

        void RemoveSamples(Guid sequenceId, Guid[] sampleIds);
    }
}
