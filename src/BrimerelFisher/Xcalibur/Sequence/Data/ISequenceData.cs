using System.Collections.Generic;

namespace BrimerelFisher.Xcalibur.Sequence.Data
{
    /// <summary>
    /// A sequence file: its header and its sample rows.
    /// </summary>
    public interface ISequenceData
    {
        string SequenceFileName { get; }

        SequenceInfo Info { get; }

        IList<SequenceSample> Samples { get; }
    }
}
