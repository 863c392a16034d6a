namespace BrimerelFisher.Xcalibur.Service.Contract.DataModel
{
    /// <summary>
    /// Settings of a submission that the acquisition service keeps with the sequence.
    /// </summary>
    public class OtherSubmitSequenceData
    {
        public int StartSequenceRowNumber { get; set; }

        public int EndSequenceRowNumber { get; set; }

        public bool QualitativeProcess { get; set; }

        public bool QuantitativeProcess { get; set; }

        public bool Reports { get; set; }

        public bool Programs { get; set; }

        public bool QuantitativeSummary { get; set; }

        public bool IsAcquireXSubmission { get; set; }
    }
}
