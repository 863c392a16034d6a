using System;

namespace Brimerel.Xcalibur.Common.Models
{
    /// <summary>
    /// Run state of the acquisition service and the sequence it runs.
    /// </summary>
    public class RunStateModelInfo
    {
        public string RunState { get; set; }

        public Guid SequenceId { get; set; }
    }
}
