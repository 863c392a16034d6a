using BrimerelFisher.Foundation.Acquisition;

namespace BrimerelFisher.Xcalibur.Sequence.Data
{
    /// <summary>
    /// Header of a sequence.
    /// </summary>
    public class SequenceInfo
    {
        public string UserLabel { get; set; }

        public BracketType Bracket { get; set; }
    }
}
