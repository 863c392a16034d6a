using System;

namespace BrimerelFisher.Xcalibur.Service.Contract.DataModel
{
    /// <summary>
    /// A sequence in the queue of the acquisition service.
    /// </summary>
    public class AcquisitionSequenceInfo
    {
        public Guid SequenceId { get; set; }

        public string SequenceName { get; set; }

        public Guid[] SampleIds { get; set; }
    }
}
