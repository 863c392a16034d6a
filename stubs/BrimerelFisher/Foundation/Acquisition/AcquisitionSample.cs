// Stand-in for the instrument platform's acquisition sample.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// A sample that the acquisition service acquires.
    /// </summary>
    public class AcquisitionSample
    {
        public AcquisitionSample(string instrumentMethod)
        {
            InstrumentMethod = instrumentMethod;
        }

        public AcquisitionSample(AcquisitionSample sample)
        {
            Id = sample.Id;
            InstrumentMethod = sample.InstrumentMethod;
            Path = sample.Path;
            Comment = sample.Comment;
            RawFileName = sample.RawFileName;
            Position = sample.Position;
            InjectionVolume = sample.InjectionVolume;
            RowNumber = sample.RowNumber;
            IsStartUpMethod = sample.IsStartUpMethod;
            IsShutDownMethod = sample.IsShutDownMethod;
        }

        public Guid Id { get; set; }

        public string InstrumentMethod { get; }

        public string Path { get; set; }

        public string Comment { get; set; }

        public string RawFileName { get; set; }

        public string Position { get; set; }

        public double InjectionVolume { get; set; }

        public int RowNumber { get; set; }

        public bool IsStartUpMethod { get; set; }

        public bool IsShutDownMethod { get; set; }
    }
}
