// Stand-in for the acquisition web service's sequence data client, over the in-process acquisition server.
using System;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.SequenceData.Models;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Xcalibur.Service.Contract.DataModel;

namespace Brimerel.Xcalibur.Service.Contracts.Common.Client
{
    /// <summary>
    /// The sequence queue of the acquisition server.
    /// </summary>
    internal class SequenceDataClient : ISequenceDataClient
    {
        public Task<Guid[]> GetSequenceQueue()
        {
            lock (AcquisitionServer.Queue)
            {
                return Task.FromResult(AcquisitionServer.Queue.Select(sequence => sequence.Id).ToArray());
            }
        }

        public AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId)
        {
            lock (AcquisitionServer.Queue)
            {
                var sequence = Find(sequenceId);
                return sequence == null ? null : new AcquisitionSequenceInfo
                {
                    SequenceId = sequence.Id,
                    SequenceName = sequence.Name,
                    SampleIds = sequence.Samples.Select(sample => sample.Id).ToArray()
                };
            }
        }

        public Task<SampleInformationModel> GetSample(Guid sequenceId, Guid sampleId)
        {
            lock (AcquisitionServer.Queue)
            {
                var sample = Find(sequenceId)?.Samples.FirstOrDefault(s => s.Id == sampleId);
                return Task.FromResult(sample == null ? null : new SampleInformationModel
                {
                    Id = sample.Id,
                    RawFileName = sample.RawFileName,
                    InstrumentMethod = sample.InstrumentMethod,
                    Position = sample.Position
                });
            }
        }

        public bool RemoveSequence(Guid sequenceId)
        {
            lock (AcquisitionServer.Queue)
            {
                return AcquisitionServer.Queue.RemoveAll(sequence => sequence.Id == sequenceId) > 0;
            }
        }

        /// <summary>
        /// Guid.Empty removes the running sample: the first of the first queued sequence.
        /// </summary>
        public void RemoveSample(Guid sequenceId, Guid sampleId)
        {
            lock (AcquisitionServer.Queue)
            {
                if (sampleId == Guid.Empty)
                {
                    var running = AcquisitionServer.Queue.FirstOrDefault();
                    if (running != null && running.Samples.Count > 0)
                    {
                        running.Samples.RemoveAt(0);
                    }

                    return;
                }

                Find(sequenceId)?.Samples.RemoveAll(sample => sample.Id == sampleId);
            }
        }

        public void RemoveSamples(Guid sequenceId, Guid[] sampleIds)
        {
            lock (AcquisitionServer.Queue)
            {
                Find(sequenceId)?.Samples.RemoveAll(sample => sampleIds.Contains(sample.Id));
            }
        }

        private static AcquisitionSequence Find(Guid sequenceId)
        {
            return AcquisitionServer.Queue.FirstOrDefault(sequence => sequence.Id == sequenceId);
        }
    }
}
