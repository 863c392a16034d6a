// Stand-in for the instrument platform's acquisition sequence.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// A sequence submitted to the acquisition service.
    /// </summary>
    public class AcquisitionSequence
    {
        public AcquisitionSequence(string name, AcquisitionSampleCollection samples, AcquisitionParameters parameters)
        {
            Name = name;
            Samples = samples;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; }

        public AcquisitionSampleCollection Samples { get; }

        public string ApplicationName { get; set; }

        public BracketType BracketType { get; set; }

        public string SequencePrivateMetadataJson { get; set; }
    }
}
