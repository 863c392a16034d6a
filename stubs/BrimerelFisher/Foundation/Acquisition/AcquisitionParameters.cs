// Stand-in for the instrument platform's acquisition parameters of a sequence; it keeps what is set on it.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// How a sequence is acquired.
    /// </summary>
    public class AcquisitionParameters
    {
        public AcquisitionParameters(string userName, bool startWhenReady, DeviceOperatingMode postAcquisitionMode, string[] devices,
            int instrumentConfigurationIndex, string trayName, string userLabel)
        {
        }

        public string OriginalSequenceFileName { get; set; }

        public Program PreAcquisitionProgram { get; set; }

        public Program PostAcquisitionProgram { get; set; }

        public string FinalDestinationFolder { get; set; }
    }
}
