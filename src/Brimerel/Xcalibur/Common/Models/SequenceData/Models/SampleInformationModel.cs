using System;

namespace Brimerel.Xcalibur.Common.Models.SequenceData.Models
{
    /// <summary>
    /// A sample of a queued sequence.
    /// </summary>
    public class SampleInformationModel
    {
        public Guid Id { get; set; }

        public string RawFileName { get; set; }

        public string InstrumentMethod { get; set; }

        public string Position { get; set; }
    }
}
