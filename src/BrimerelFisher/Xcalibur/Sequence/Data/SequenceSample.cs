namespace BrimerelFisher.Xcalibur.Sequence.Data
{
    /// <summary>
    /// A sample row of a sequence. A null Path marks an empty vial position.
    /// </summary>
    public class SequenceSample
    {
        public string Path { get; set; }

        public string RawFileName { get; set; }

        public string InstrumentMethod { get; set; }

        public string Position { get; set; }

        public double InjectionVolume { get; set; }
    }
}
