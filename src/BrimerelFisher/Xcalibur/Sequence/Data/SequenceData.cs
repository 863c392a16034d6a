using System.Collections.Generic;

namespace BrimerelFisher.Xcalibur.Sequence.Data
{
    /// <summary>
    /// A sequence that the application fills.
    /// </summary>
    public class SequenceData : ISequenceData
    {
        public string SequenceFileName { get; set; }

        public SequenceInfo Info { get; set; } = new SequenceInfo();

        public IList<SequenceSample> Samples { get; set; } = new List<SequenceSample>();
    }
}
