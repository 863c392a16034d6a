// Stand-in for the instrument platform's acquisition server: its instruments, devices, sequence queue and
// run state are kept in memory; the example and the tests set the instruments and the devices.
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.DeviceSystem.Models;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// The in-process acquisition server.
    /// </summary>
    public class AcquisitionServer : IAcquisition
    {
        public const string Idle = "Idle";
        public const string Running = "Running";
        public const string Paused = "Paused";

        internal static readonly AcquisitionServer Instance = new AcquisitionServer();

        /// <summary>
        /// Names of the configured instruments.
        /// </summary>
        public static readonly List<string> Instruments = new List<string>();

        /// <summary>
        /// The devices of the instrument and their states.
        /// </summary>
        public static readonly List<DeviceDetailStatus> Devices = new List<DeviceDetailStatus>();

        /// <summary>
        /// The submitted sequences, the running one first.
        /// </summary>
        public static readonly List<AcquisitionSequence> Queue = new List<AcquisitionSequence>();

        public static string RunState { get; set; } = Idle;

        public bool SubmitSequence(string instrumentConfiguration, AcquisitionSequence sequence, AcquisitionPriority priority, bool isReprocess, CfrAuditData cfrAuditData)
        {
            lock (Queue)
            {
                Queue.Add(sequence);
            }

            return true;
        }
    }
}
